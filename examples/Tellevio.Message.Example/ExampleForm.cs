/*
 * A Windows Forms window that exchanges text messages with one peer application through
 * TellevioMessage. Main takes this application's name and the peer's name from the command line.
 * The form implements ITellevioMessage by handing over those names, AddLine as the message
 * callback and itself as the window. On Load it creates the TellevioMessage. The Send button
 * passes the text box contents to it, and closing the form stops it before the window goes away.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Tellevio.Message.Example
{
    public class ExampleForm : Form, ITellevioMessage
    {
        private ListBox listBox_Messages = new ListBox();
        private TextBox textBox_Message = new TextBox();
        private Button button_Send = new Button();
        private TellevioMessage Message;

        public string ApplicationName { get; private set; }
        public string TargateApplicationName { get; private set; }
        public Delegate_MessageCallback ApplicationMessageCallback { get { return AddLine; } }
        public Form ApplicationForm { get { return this; } }
        /// <summary>
        /// No WPF window is supplied; the Windows Forms window is returned from ApplicationForm
        /// instead.
        /// </summary>
        public System.Windows.Window ApplicationWPF { get { return null; } }

        [STAThread]
        static void Main(string[] args)
        {
            // Both arguments are required: with fewer than two, the array index throws before any
            // window is created.
            Application.Run(new ExampleForm(args[0], args[1]));
        }

        public ExampleForm(string Name, string TargetName)
        {
            ApplicationName = Name;
            TargateApplicationName = TargetName;
            Text = ApplicationName + " - " + TargateApplicationName;
            listBox_Messages.Dock = DockStyle.Fill;
            textBox_Message.Dock = DockStyle.Bottom;
            button_Send.Dock = DockStyle.Bottom;
            button_Send.Text = "Send";
            button_Send.Click += new EventHandler(this.button_Send_Click);
            Controls.Add(listBox_Messages);
            Controls.Add(textBox_Message);
            Controls.Add(button_Send);
            Load += new EventHandler(this.ExampleForm_Load);
            FormClosing += new FormClosingEventHandler(this.ExampleForm_FormClosing);
        }

        private void AddLine(string text)
        {
            listBox_Messages.Items.Add(text);
        }

        private void ExampleForm_Load(object sender, EventArgs e)
        {
            // Created in Load rather than the constructor, so Message stays null until the form
            // has loaded, while the click and closing handlers use it without a check.
            Message = new TellevioMessage(this);
            Message.Connected += new TellevioMessage.OnConnectedEventHandler(this.Message_Connected);
        }

        private void Message_Connected()
        {
            // Invoke runs AddLine on the thread that owns the form's handle and blocks until it
            // returns, so the list box is touched only from that thread, whatever thread raises
            // Connected.
            Invoke(new Delegate_MessageCallback(AddLine), "Connected to " + TargateApplicationName);
        }

        private void button_Send_Click(object sender, EventArgs e)
        {
            Message.SendMessage(textBox_Message.Text);
            textBox_Message.Clear();
        }

        private void ExampleForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            Message.Stop();
            // Stop() hands "Close" to the server worker; wait (at most 2 s) until it has gone to the peer.
            for (int i = 0; i < 100 && Message.IsConnected == true; i++)
            {
                // The loop ends early as soon as IsConnected is no longer true; meanwhile the UI
                // thread is blocked.
                Thread.Sleep(20);
            }
        }
    }
}
