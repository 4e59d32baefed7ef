/*
 * Rlogin client component over PtyBase. Connect first sets a local end point when the caller has
 * set none. Login sends the rlogin handshake of NUL, client user, NUL, server user, NUL,
 * terminal/speed, NUL, and then reads one status byte. Start runs user code on a thread pool
 * thread with this instance.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using Briderix.Common;

namespace Briderix.Telnet
{
    public class Rlogin : Briderix.Common.PtyBase
    {
        public Rlogin() : this(null) { }
        public Rlogin(System.ComponentModel.IContainer container)
        {
            if (container != null)
            {
                container.Add(this);
            }
            // Port 513 is the standard rlogin port.
            ServerPort = 513;
        }

        public int ServerPort
        {
            get { return port; }
            set { port = value; }
        }

        /// <summary>
        /// Sent as the terminal field of the handshake, in the rlogin form type/speed.
        /// </summary>
        string terminalTypeSpeed = "vt320/19200";
        public string TerminalTypeSpeed
        {
            get { return terminalTypeSpeed; }
            set { terminalTypeSpeed = value; }
        }

        public override void Connect(string hostNameOrAddress)
        {
            // The end point and port range are applied only when the caller has not already set a
            // local end point.
            if (SocketOption.LocalEndPoint == null)
            {
                SocketOption.LocalEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 512);
                SocketOption.LocalPortRange = 511;
            }
            base.Connect(hostNameOrAddress);
        }

        public void Login(string username)
        {
            Login(username, username);
        }
        public void Login(string username, string clientUsername)
        {
            int offset = 0;
            // The buffer holds four NUL separators plus the three encoded strings. Example in
            // ASCII: 'bob', 'bob' and 'vt320/19200' need 4+3+3+11 = 21 bytes.
            byte[] rshInit = new byte[4 +Encoding.GetByteCount(clientUsername) + Encoding.GetByteCount(username) + Encoding.GetByteCount(terminalTypeSpeed)];
            rshInit[offset++] = 0;
            // GetBytes returns the number of bytes written, which advances offset past each string
            // to its NUL slot.
            offset += Encoding.GetBytes(clientUsername, 0, clientUsername.Length, rshInit, offset);
            rshInit[offset++] = 0;
            offset += Encoding.GetBytes(username, 0, username.Length, rshInit, offset);
            rshInit[offset++] = 0;
            offset += Encoding.GetBytes(terminalTypeSpeed, 0, terminalTypeSpeed.Length, rshInit, offset);
            rshInit[offset++] = 0;

            Write(rshInit, 0, rshInit.Length);

            // The handshake buffer is reused to receive the single status byte. Zero bytes read
            // means the server closed the connection.
            Data data = Read(rshInit, 0, 1);
            if (data.Count == 0)
            {
                throw new IOException("Connection dropped by server with no error code");

            }
            // A status of 1 means rejection, and the rest of the stream holds the server's
            // message, which becomes the IOException text.
            if (rshInit[0] == 1)
            {
                throw new IOException(ReadToEnd().ToString());
            }
        }


        public void Start(RloginThreadStart worker, Object state)
        {
            ThreadPool.QueueUserWorkItem(RunWorkItem, new WorkItem(worker, new Object[] { state }));
        }
        internal override void InvokeThreadStart(WorkItem e)
        {
            (e.Callback as RloginThreadStart).Invoke(this, e.Arguments[0]);
        }
    }
}
