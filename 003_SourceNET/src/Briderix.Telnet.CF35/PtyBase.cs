/*
 * Joins a TCP connection to a text box used as a terminal. Keys typed in the Pty box are written
 * to the socket, and received data is appended to it. On Connected, a thread pool loop starts
 * reading continuously and passes each result to Marshal. Setting Pty also makes the box the
 * SynchronizingObject when none has been set.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Briderix.Common
{
    public class PtyBase : TcpBase
    {
        private TextBoxBase pty;
        private KeyPressEventHandler keyPressHandler;

        internal PtyBase() { }

        public TextBoxBase Pty
        {
            get { return pty; }
            set
            {
                if (value != null)
                {
                    if (SynchronizingObject == null)
                    {
                        SynchronizingObject = value;
                    }
                    // The box is forced to multiline because received output is appended with line
                    // breaks.
                    value.Multiline = true;
                }
                pty = value;
            }
        }

        private void OnPtyKeyPress(object sender, KeyPressEventArgs e)
        {
            // Marking the key handled stops the box from inserting it itself. The text shown is
            // only what OnData appends.
            e.Handled = true;
            byte[] buffer = Encoding.GetBytes(e.KeyChar.ToString());
            try
            {
                Write(buffer);
            }
            catch (Exception ex)
            {
                // Write failures are reported inside the box instead of propagating out of the key
                // handler.
                pty.Text = pty.Text + "\r\n" + ex.ToString();
            }
        }

        protected override void OnData(DataEventArgs e)
        {
            if (pty != null)
            {
                pty.Text = pty.Text + e.Data.ToString();
                // SelectionStart is set to MaxLength, which is normally beyond the text length, so
                // the caret lands at the end and ScrollToCaret shows the newest output.
                pty.SelectionStart = pty.MaxLength;
                pty.ScrollToCaret();
            }
            base.OnData(e);
        }

        protected override void OnStateChanged(EventArgs e)
        {
            if (pty != null)
            {
                if (State == ConnectionState.Connected)
                {
                    // The handler instance is kept so that the same delegate can be detached when
                    // the state becomes Closed.
                    keyPressHandler = new KeyPressEventHandler(OnPtyKeyPress);
                    pty.KeyPress += keyPressHandler;
                    ThreadPool.QueueUserWorkItem(new WaitCallback(ReadLoop), null);
                    pty.Focus();
                }
                else if (State == ConnectionState.Closed)
                {
                    pty.KeyPress -= keyPressHandler;
                }
            }
            base.OnStateChanged(e);
        }

        private void ReadLoop(object state)
        {
            try
            {
                byte[] buffer = new byte[1024];
                // Loops until Socket becomes null, passing each Read result to Marshal. The first
                // exception, including the one raised when the connection ends, goes to Marshal
                // once and stops the loop.
                while (Socket != null)
                {
                    Marshal(Read(buffer, 0, buffer.Length), null);
                }
            }
            catch (Exception ex)
            {
                Marshal(ex);
            }
        }
    }
}
