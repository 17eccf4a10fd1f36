/*
 * Tests TellevioMessage by pairing two PeerForm applications and checking connection, sending both
 * ways, the callback's thread, stop and reconnect, sends made before a peer exists, and stopping
 * without a peer. Every test body runs on one shared STA thread: OnUiThread queues it there and
 * blocks the caller until it finishes. Wait polls a condition while pumping that thread's window
 * messages. Each test uses its own pair of application names.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tellevio.Message.Tests
{
    // An application as the library's callers write one: a form that implements ITellevioMessage.
    public class PeerForm : Form, ITellevioMessage
    {
        /// <summary>
        /// Lines and LineThreads are parallel lists: entry i of each comes from the same AddLine
        /// call. Both are guarded by the lock on Lines.
        /// </summary>
        public readonly List<string> Lines = new List<string>();
        public readonly List<int> LineThreads = new List<int>();

        public PeerForm(string Name, string TargetName)
        {
            ApplicationName = Name;
            TargateApplicationName = TargetName;
        }

        public string ApplicationName { get; private set; }
        public string TargateApplicationName { get; private set; }
        public Delegate_MessageCallback ApplicationMessageCallback { get { return AddLine; } }
        public Form ApplicationForm { get { return this; } }
        public System.Windows.Window ApplicationWPF { get { return null; } }

        private void AddLine(string text)
        {
            // The lock keeps both lists in step and lets the test thread read them through Got
            // while a callback is adding to them.
            lock (Lines)
            {
                Lines.Add(text);
                LineThreads.Add(Thread.CurrentThread.ManagedThreadId);
            }
        }

        public bool Got(string text)
        {
            lock (Lines)
            {
                // Matches a whole line exactly, with case-sensitive string equality; a substring
                // does not count.
                return Lines.Contains(text);
            }
        }
    }

    public class TellevioMessageTests
    {
        // Under Mono, the workers' RunWorkerCompleted came only to the first thread that made a form,
        // so every test runs on this one UI thread, which Wait() pumps.
        private static readonly BlockingCollection<Action> UiThreadWork = StartUiThread();

        /// <summary>
        /// Runs once, from the static field initializer. The thread is STA, as Windows Forms
        /// requires, and is a background thread so it does not keep the test process alive.
        /// GetConsumingEnumerable blocks while the queue is empty, and because CompleteAdding is
        /// never called, the loop waits for work forever.
        /// </summary>
        private static BlockingCollection<Action> StartUiThread()
        {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            Thread thread = new Thread(() =>
            {
                foreach (Action test in work.GetConsumingEnumerable())
                {
                    test();
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        private static void OnUiThread(Action test)
        {
            // Written on the UI thread and read here only after done.Wait returns, so the event
            // orders the write before the read.
            ExceptionDispatchInfo failure = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            UiThreadWork.Add(() =>
            {
                try
                {
                    test();
                }
                catch (Exception ex)
                {
                    // ExceptionDispatchInfo keeps the original stack trace when the exception is
                    // rethrown on the caller's thread.
                    failure = ExceptionDispatchInfo.Capture(ex);
                }
                // Set after the catch, so the caller is released whether the test passes or
                // throws.
                done.Set();
            });
            done.Wait();
            if (failure != null)
            {
                failure.Throw();
            }
        }

        // Pumps the UI thread's messages until the condition holds, for ten seconds at most.
        private static bool Wait(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (condition() == false && DateTime.Now < end)
            {
                // DoEvents processes the pending window messages of the shared UI thread, so work
                // posted to the forms' thread still runs while a test is inside Wait.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // The condition is evaluated once more, so one that becomes true right at the deadline
            // still counts.
            return condition();
        }

        private static bool Closed(PeerForm form)
        {
            // Both lines carry the form's own name, so a peer's close messages do not satisfy it.
            return form.Got(form.ApplicationName + " Message Server Closed!") && form.Got(form.ApplicationName + " Message Client Closed!");
        }

        [Fact]
        public void ConnectsAndSendsBothWays()
        {
            OnUiThread(() =>
            {
                PeerForm formA = new PeerForm("ConnectA", "ConnectB");
                PeerForm formB = new PeerForm("ConnectB", "ConnectA");
                int connected = 0;
                TellevioMessage a = new TellevioMessage(formA);
                // Interlocked keeps the shared counter correct whichever thread raises each
                // handler.
                a.Connected += () => Interlocked.Increment(ref connected);
                // The first application waits longer than one 500 ms round of its server before its peer comes.
                Assert.True(Wait(() => formA.Got("ConnectA Message Server wait for conection")));
                // Thread.Sleep blocks without calling DoEvents, so no window messages are
                // processed during this pause.
                Thread.Sleep(1000);
                TellevioMessage b = new TellevioMessage(formB);
                b.Connected += () => Interlocked.Increment(ref connected);
                // The count must reach exactly 2, one Connected event from each side.
                Assert.True(Wait(() => connected == 2 && a.IsConnected == true && b.IsConnected == true));
                a.SendMessage("hello");
                Assert.True(Wait(() => formB.Got("hello")));
                // Two sends in a row: the second must not overwrite the first before it is written.
                a.SendMessage("one");
                a.SendMessage("two");
                Assert.True(Wait(() => formB.Got("one") && formB.Got("two")));
                b.SendMessage("hello A");
                Assert.True(Wait(() => formA.Got("hello A")));
                a.Stop();
                b.Stop();
            });
        }

        [Fact]
        public void CallbackRunsOnTheFormsUiThread()
        {
            OnUiThread(() =>
            {
                PeerForm formA = new PeerForm("UiA", "UiB");
                PeerForm formB = new PeerForm("UiB", "UiA");
                // Reading Handle creates formA's window handle on this thread before the
                // TellevioMessage is built; formB is never given a handle here.
                IntPtr handle = formA.Handle;
                TellevioMessage a = new TellevioMessage(formA);
                TellevioMessage b = new TellevioMessage(formB);
                Assert.True(Wait(() => b.IsConnected == true));
                b.SendMessage("hello");
                Assert.True(Wait(() => formA.Got("hello")));
                a.Stop();
                Assert.True(Wait(() => Closed(formA)));
                b.Stop();
                lock (formA.Lines)
                {
                    // Every recorded callback, including the close messages, must have run on this
                    // single UI thread.
                    Assert.All(formA.LineThreads, id => Assert.Equal(Thread.CurrentThread.ManagedThreadId, id));
                }
                formA.Dispose();
            });
        }

        [Fact]
        public void StopClosesBothSidesAndThePeerReconnects()
        {
            OnUiThread(() =>
            {
                PeerForm formA = new PeerForm("StopA", "StopB");
                PeerForm formB = new PeerForm("StopB", "StopA");
                TellevioMessage a = new TellevioMessage(formA);
                TellevioMessage b = new TellevioMessage(formB);
                Assert.True(Wait(() => a.IsConnected == true && b.IsConnected == true));
                b.SendMessage("bye");
                b.Stop();
                // Stop on b must drop a's connection and log both of formB's close lines, while
                // "bye", sent just before Stop, must still reach formA.
                Assert.True(Wait(() => a.IsConnected == false && Closed(formB) && formA.Got("bye")));
                // A new TellevioMessage for the same form must reconnect to the a that is still
                // running.
                b = new TellevioMessage(formB);
                Assert.True(Wait(() => a.IsConnected == true && b.IsConnected == true));
                a.SendMessage("again");
                Assert.True(Wait(() => formB.Got("again")));
                a.Stop();
                b.Stop();
            });
        }

        [Fact]
        public void SendWhileNotConnectedDeliversNothing()
        {
            OnUiThread(() =>
            {
                PeerForm formA = new PeerForm("EarlyA", "EarlyB");
                PeerForm formB = new PeerForm("EarlyB", "EarlyA");
                TellevioMessage a = new TellevioMessage(formA);
                // Sent while no peer exists yet; the check below runs only after "hello" has
                // arrived, so a delayed delivery of "early" would already have happened.
                a.SendMessage("early");
                TellevioMessage b = new TellevioMessage(formB);
                Assert.True(Wait(() => a.IsConnected == true && b.IsConnected == true));
                a.SendMessage("hello");
                Assert.True(Wait(() => formB.Got("hello")));
                Assert.False(formB.Got("early"));
                a.Stop();
                b.Stop();
            });
        }

        [Fact]
        public void StopWithoutPeerEndsBothWorkers()
        {
            OnUiThread(() =>
            {
                PeerForm form = new PeerForm("LoneA", "LoneB");
                TellevioMessage message = new TellevioMessage(form);
                // Stop is called only after the client has logged that it is waiting, so both
                // workers are running.
                Assert.True(Wait(() => form.Got("LoneA Message Client wait for conection")));
                message.Stop();
                Assert.True(Wait(() => Closed(form)));
            });
        }
    }
}
