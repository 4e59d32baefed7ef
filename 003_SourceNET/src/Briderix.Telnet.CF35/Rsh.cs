/*
 * Remote shell client over TcpBase. Connect sets a local end point when the caller has set none.
 * Execute sends the rsh request as NUL-separated fields and reads one status byte. A status of 1
 * throws IOException with the rest of the reply as its text. Start runs user code on a thread pool
 * thread with this instance.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;

namespace Briderix.Telnet
{
    public class Rsh : Briderix.Common.TcpBase
    {
        public Rsh() : this(null) { }
        public Rsh(System.ComponentModel.IContainer container)
        {
            if (container != null)
            {
                container.Add(this);
            }
            // Port 514 is the standard rsh port.
            ServerPort = 514;
        }

        public int ServerPort
        {
            get { return port; }
            set { port = value; }
        }


        public override void Connect(string hostNameOrAddress)
        {
            if (SocketOption.LocalEndPoint == null)
            {
                SocketOption.LocalEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Any,512);
                SocketOption.LocalPortRange=511;
            }
            base.Connect(hostNameOrAddress);
        }

        public void Execute(string username, string command)
        {
            Execute(username, command, username);
        }

        /// <summary>
        /// The first NUL is the empty stderr-port field. Client user, server user and command
        /// follow, each ending in NUL. Example in ASCII: 'bob', 'bob' and 'ls' need 4+3+3+2 = 12
        /// bytes.
        /// </summary>
        public void Execute(string username, string command, string clientUsername)
        {
            int offset = 0;
            byte[] rshInit = new byte[4 +
            Encoding.GetByteCount(clientUsername) + Encoding.GetByteCount(username) + Encoding.GetByteCount(command)];
            rshInit[offset++] = 0;
            offset += Encoding.GetBytes(clientUsername, 0, clientUsername.Length, rshInit, offset);
            rshInit[offset++] = 0;
            offset += Encoding.GetBytes(username, 0, username.Length, rshInit, offset);
            rshInit[offset++] = 0;
            offset += Encoding.GetBytes(command, 0, command.Length, rshInit, offset);
            rshInit[offset++] = 0;

            Write(rshInit);

            // The status byte is read straight from the stream into the reused request buffer, and
            // a result of zero means the connection closed.
            int length = GetStream().Read(rshInit, 0, 1);
            if (length == 0)
            {
                throw new IOException("Connection dropped by server with no error code");

            }
            // A first byte of 1 marks an error, and the server's message is read to the end and
            // thrown. Any other byte lets Execute return normally.
            if (rshInit[0] == 1)
            {
                throw new IOException(ReadToEnd().ToString());
            }
        }

        public void Start(RshThreadStart worker, object state)
        {
            ThreadPool.QueueUserWorkItem(RunWorkItem, new WorkItem(worker, new Object[] { state }));
        }

        /// <summary>
        /// The callback is cast back to RshThreadStart, and Arguments[0] is the state that Start
        /// packed.
        /// </summary>
        internal override void InvokeThreadStart(WorkItem e)
        {
            (e.Callback as RshThreadStart).Invoke(this, e.Arguments[0]);
        }
    }
}
