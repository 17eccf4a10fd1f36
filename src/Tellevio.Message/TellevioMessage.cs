/*
 * Links two applications by a pair of one-way named pipes: each instance serves outgoing lines on
 * "TellevioMessage_" plus its own name, and reads incoming lines as a client of "TellevioMessage_"
 * plus the target's name. Two BackgroundWorker loops run the pipes and share plain boolean flags.
 * SendMessage and Stop hand one line at a time to the server loop through MessageString and
 * MessageToSend, and the server polls that pair and clears the flag after writing. The client loop
 * passes each received line to ParseMessage, which either delivers it to the host callback on its
 * UI thread or, for "Close", makes the server drop and recreate its pipe.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;
using System.IO.Pipes;
using System.IO;

namespace Tellevio.Message
{
    /// <summary>
    /// Signature of the host's callback, which CallbackMessage also passes to Control.Invoke or
    /// Dispatcher.Invoke to run it on the window's thread.
    /// </summary>
    public delegate void Delegate_MessageCallback(string Msg);
    public class TellevioMessage
    {
        /// <summary>
        /// True only while this side's server has a client and this side's client has reached the
        /// peer's server, so both directions are open.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (ServerConnected == true && ClientConnected == true)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        private string ApplicationName;
        private string TargateApplicationName;
        /// <summary>
        /// The constructor appends the own name here and the target's name to ClientPipeName, so A
        /// targeting B serves on TellevioMessage_A and reads TellevioMessage_B.
        /// </summary>
        private string ServerPipeName = "TellevioMessage_";
        private string ClientPipeName = "TellevioMessage_";
        private Form Application_Form = null;
        private Window Application_WPF = null;
        private Delegate_MessageCallback Callback;
        private BackgroundWorker bg_Worker_Server;
        public delegate void OnConnectedEventHandler();
        public event OnConnectedEventHandler Connected = null;
        /// <summary>
        /// Single-slot outbox read by the server worker; its content counts only while
        /// MessageToSend is true.
        /// </summary>
        string MessageString = "";
        private NamedPipeServerStream pipeServer;
        private BackgroundWorker bg_Worker_Client;

        /// <summary>
        /// These flags are shared by the caller's thread and both worker threads without locking:
        /// ClosePipe ends both loops, MessageToSend marks MessageString as pending until the server
        /// clears it, and ReconnectServer makes the server discard its current pipe and wait anew.
        /// </summary>
        bool ClosePipe = false;
        bool MessageToSend = false;
        bool ReconnectServer = false;
        bool ServerConnected = false;
        bool ClientConnected = false;
        /// <summary>
        /// Serialises SendMessage and Stop so a pending line is not overwritten by the next one.
        /// </summary>
        object MessageLock = new object();
         /// <summary>
         /// Reads the host's settings, builds both pipe names and starts both workers right away,
         /// so the instance is live until Stop is called.
         /// </summary>
         public TellevioMessage(ITellevioMessage Message)
        {
            Application_Form = Message.ApplicationForm;
            Application_WPF = Message.ApplicationWPF;
            ApplicationName = Message.ApplicationName;
            ServerPipeName += ApplicationName;
            TargateApplicationName = Message.TargateApplicationName;
            ClientPipeName += TargateApplicationName;
            Callback = Message.ApplicationMessageCallback;
            bg_Worker_Server = new BackgroundWorker();
            bg_Worker_Server.WorkerSupportsCancellation = true;
            bg_Worker_Server.DoWork += new DoWorkEventHandler(this.bg_Worker_Server_DoWork);
            bg_Worker_Server.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.bg_Worker_Server_RunWorkerCompleted);
            bg_Worker_Client = new BackgroundWorker();
            bg_Worker_Client.WorkerSupportsCancellation = true;
            bg_Worker_Client.DoWork += new DoWorkEventHandler(this.bg_Worker_Client_DoWork);
            bg_Worker_Client.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.bg_Worker_Client_RunWorkerCompleted);
            bg_Worker_Server.RunWorkerAsync();
            // The client retries about twice a second until the peer's server appears, so the two
            // applications need not start in any particular order.
            Thread.Sleep(100);
            bg_Worker_Client.RunWorkerAsync();
        }

        /// <summary>
        /// When the outgoing pipe is up, "Close" is queued; the server writes it and then leaves
        /// its loop because ClosePipe is set, and the peer reacts by recreating its own server.
        /// With no outgoing connection, both workers are cancelled instead and stop when they next
        /// check CancellationPending.
        /// </summary>
        public void Stop()
        {
            try
            {
                lock (MessageLock)
                {
                    WaitForMessageWritten();
                    ClosePipe = true;
                    if (ServerConnected == true)
                    {
                        MessageString = "Close";
                        MessageToSend = true;
                    }
                    else
                    {
                        bg_Worker_Server.CancelAsync();
                        bg_Worker_Client.CancelAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                CallbackMessage("Stop failed");
                CallbackMessage(ex.ToString());
            }
        }

        /// <summary>
        /// Prefixes the text with the target's name, which the receiver strips off, and drops the
        /// text silently unless both directions are connected; for example, A targeting B sends
        /// "hello" as the line "B hello".
        /// </summary>
        public void SendMessage(string Text)
        {
            lock (MessageLock)
            {
                WaitForMessageWritten();
                if (IsConnected == true)
                {
                    MessageString = TargateApplicationName + " " + Text;
                    MessageToSend = true;
                }
            }
        }

        /// <summary>
        /// Spins in 10 ms steps; when the server is not connected it returns at once, since no
        /// writer would clear the flag.
        /// </summary>
        private void WaitForMessageWritten()
        {
            // a message still waiting for the server worker goes out before the next one, or "Close", is set
            while (MessageToSend == true && ServerConnected == true)
            {
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Raised on whichever worker thread completes the second connection, not on the UI thread,
        /// so handlers that touch the UI must marshal themselves.
        /// </summary>
        void OnConnected()
        {
            if (ServerConnected == true && ClientConnected == true)
            {
                if (Connected != null)
                {
                    Connected();
                }

            }
        }
        /// <summary>
        /// Invoke blocks the calling worker until the callback returns; if neither a form nor a WPF
        /// window was supplied, the text is not delivered at all.
        /// </summary>
        private void CallbackMessage(string text)
        {
            if (Application_Form != null)
            {
                if (Application_Form.InvokeRequired == true)
                {
                    Application_Form.Invoke(Callback, text);
                }
                else
                {
                    Callback(text);
                }

            }
            else if (Application_WPF != null)
            {
                if (Application_WPF.Dispatcher.CheckAccess() == false)
                {
                    Application_WPF.Dispatcher.Invoke(Callback, System.Windows.Threading.DispatcherPriority.Normal, new object[] { text });
                }
                else
                {
                    Callback(text);
                }
            }
        }
        /// <summary>
        /// "Close" from the peer tells this side's server to drop its pipe: ReconnectServer ends
        /// the write loop, and setting MessageToSend with an empty MessageString also wakes the
        /// server's wait, while the receiving client ignores any empty line. Other lines count only
        /// if they begin with this application's name.
        /// </summary>
        private void ParseMessage(string temp)
        {

            if (temp == "Close")
            {
                MessageString = "";
                MessageToSend = true;
                ReconnectServer = true;
            }
            else
            {
                if (temp.StartsWith(ApplicationName) == true)
                {
                    // Example: B receiving "B hello" removes "B", then trims the separating space,
                    // and delivers "hello".
                    temp = temp.Remove(0, ApplicationName.Length);
                    temp = temp.Trim();
                    CallbackMessage(temp);
                }
            }
        }

        private void bg_Worker_Client_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            CallbackMessage(ApplicationName + " Message Client Closed!");
            // Cleared so IsConnected reports false once the client worker has ended.
            ClientConnected = false;
        }

        /// <summary>
        /// Keeps a read-only connection to the peer's server and reconnects after each disconnect
        /// or exception until Stop sets ClosePipe or the worker is cancelled.
        /// </summary>
        private void bg_Worker_Client_DoWork(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                try
                {
                    CallbackMessage("Starting " + ApplicationName + " Message Client");
                    NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", ClientPipeName, PipeDirection.In);
                    CallbackMessage(ApplicationName + " Message Client wait for conection");
                    do
                    {
                        try
                        {
                            // A 1 ms timeout followed by a 499 ms pause on failure polls for the
                            // peer's server about twice a second while still checking for
                            // cancellation.
                            pipeClient.Connect(1);
                        }
                        catch
                        {
                            Thread.Sleep(499);
                        }
                        if (bg_Worker_Client.CancellationPending == true)
                        {
                            return;
                        }

                    }
                    while (pipeClient.IsConnected == false && ClosePipe == false);
                    if (pipeClient.IsConnected == true)
                    {
                        CallbackMessage(ApplicationName + " Message Client conected to Sever");
                        
                        ClientConnected = true;
                        OnConnected();
                        using (StreamReader sr = new StreamReader(pipeClient))
                        {
                            while (ClosePipe == false && pipeClient.IsConnected == true)
                            {
                                string temp;
                                // Blocks until the peer writes a line or closes its end, so
                                // ClosePipe is only checked between lines; null means the peer's
                                // pipe is gone, and the outer loop then reconnects.
                                temp = sr.ReadLine();
                                if (temp == null)
                                {
                                    break;
                                }
                                if (temp != null && temp != "")
                                {
                                    ParseMessage(temp);
                                }
                                Thread.Sleep(10);
                            }
                        }
                        ClientConnected = false;
                    }


                }
                catch (Exception ex)
                {
                    ClientConnected = false;
                    CallbackMessage("Client Main Loop failed");
                    CallbackMessage(ex.ToString());
                }
                // Checked after every pass, so a failure or disconnect leads to a fresh pipe
                // unless shutdown was requested.
                if (bg_Worker_Client.CancellationPending == true)
                {
                    break;
                }
                if (ClosePipe == true)
                {
                    break;
                }
            }

        }

        /// <summary>
        /// Clears the server flag so IsConnected turns false, then reports the stop through the
        /// callback.
        /// </summary>
        private void bg_Worker_Server_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ServerConnected = false;
            CallbackMessage(ApplicationName + " Message Server Closed!");
        }

        /// <summary>
        /// Creates a write-only server pipe, waits for the peer's client, then writes each pending
        /// MessageString as one line until ClosePipe or ReconnectServer ends the session;
        /// afterwards a new pipe is created unless closing.
        /// </summary>
        private void bg_Worker_Server_DoWork(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                try
                {
                    CallbackMessage("Starting " + ApplicationName + " Meassge Sever");
                    // Only one server instance per pipe name is allowed.
                    pipeServer = new NamedPipeServerStream(ServerPipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    // Cleared only after the new pipe exists, so a reconnect request applies to
                    // the session just dropped.
                    ReconnectServer = false;
                    CallbackMessage(ApplicationName + " Message Server wait for conection");
                    IAsyncResult pIAsyncResult = pipeServer.BeginWaitForConnection(new AsyncCallback(PipeConnected), this);
                    do
                    {
                        // Waiting in 500 ms slices lets the loop notice cancellation while no
                        // client has connected; the wait handle alone signals the connection.
                        if (pIAsyncResult.AsyncWaitHandle.WaitOne(500) == true)
                        {
                            pipeServer.EndWaitForConnection(pIAsyncResult);
                            CallbackMessage(ApplicationName + " Message Server conected to Client");
                            ServerConnected = true;
                            OnConnected();
                            using (StreamWriter sw = new StreamWriter(pipeServer))
                            {
                                // AutoFlush sends each line to the peer as soon as it is written.
                                sw.AutoFlush = true;
                                while (ClosePipe == false && ReconnectServer == false)
                                {
                                    // Polls every 20 ms for SendMessage, Stop or ParseMessage to
                                    // fill the slot.
                                    while (MessageToSend == false && ReconnectServer == false)
                                    {
                                        Thread.Sleep(20);
                                    }
                                    if (ReconnectServer == false)
                                    {
                                        sw.WriteLine(MessageString);
                                    }
                                    // Clearing the flag releases a sender waiting in
                                    // WaitForMessageWritten.
                                    MessageToSend = false;
                                }
                            }
                        }
                        if (bg_Worker_Server.CancellationPending == true)
                        {
                            return;
                        }
                    }
                    while (ServerConnected == false && ClosePipe == false);
                    // The session is over, so the outer loop builds a new pipe unless closing.
                    ServerConnected = false;

                }
                catch (Exception ex)
                {
                    ServerConnected = false;
                    CallbackMessage(ApplicationName + " Message Server Main Loop failed");
                    CallbackMessage(ex.ToString());
                }
                if (bg_Worker_Server.CancellationPending == true)
                {
                    break;
                }
                if (ClosePipe == true)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Empty completion callback; EndWaitForConnection is called from the worker loop instead.
        /// </summary>
        private void PipeConnected(IAsyncResult e)
        {

        }
    }
}
