using System.ComponentModel;
using System.IO;
using System.Threading;
using Briderix.Common;

namespace Briderix.Telnet
{
	/// <summary>
	/// Represents a Remote Execution Protocol (REXEC) client.
	/// </summary>
	public class Rexec: TcpBase
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Rexec"/> class.
		/// </summary>
		public Rexec(): this(null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Rexec"/> class.
		/// </summary>
		/// <param name="container">The <see cref="IContainer"/> to which the component should be added.</param>
		public Rexec(IContainer container)
		{
			if (container != null)
			{
				container.Add(this);
			}
			// 512 is the standard rexec port.
			this.ServerPort = 512;
		}

		/// <summary>
		/// Gets or sets the port number on the remote host to which you intend to connect.
		/// </summary>
		public int ServerPort
		{
			get
			{
				return base.port;
			}
			set
			{
				base.port = value;
			}
		}

		/// <summary>
		/// Executes a command.
		/// </summary>
		/// <param name="username"></param>
		/// <param name="password"></param>
		/// <param name="command"></param>
		public void Execute(string username, string password, string command)
		{
			int index = 0;
			// Four extra bytes hold the leading zero and the zero after username, password and
			// command. For example, "a", "b", "ls" in a single-byte encoding need 4+1+1+2 = 8
			// bytes.
			byte[] buffer = new byte[4 + this.Encoding.GetByteCount(username) + this.Encoding.GetByteCount(password) + this.Encoding.GetByteCount(command)];
			buffer[index++] = 0;
			index += this.Encoding.GetBytes(username, 0, username.Length, buffer, index);
			buffer[index++] = 0;
			index += this.Encoding.GetBytes(password, 0, password.Length, buffer, index);
			buffer[index++] = 0;
			index += this.Encoding.GetBytes(command, 0, command.Length, buffer, index);
			buffer[index++] = 0;
			this.Write(buffer);
			// A read of zero bytes means the server closed the connection. A first byte of 1 means
			// the rest of the stream is an error message. Any other byte counts as success.
			int length = this.GetStream().Read(buffer, 0, 1);
			if (length == 0)
			{
				throw new IOException("Connection dropped by server with no error code");
			}
			else if (buffer[0] == 1)
			{
				throw new IOException(this.ReadToEnd().ToString());
			}
		}

		public void Start(RexecThreadStart worker, object state)
		{
			// The worker runs on a thread-pool thread, and exceptions it throws are raised through
			// the Error event.
			ThreadPool.QueueUserWorkItem(new WaitCallback(this.ProcessWorkItem), new ComponentBase.WorkItem(worker, new object[] { state }));
		}

		internal override void RunWorkItem(ComponentBase.WorkItem workItem)
		{
			(workItem.Callback as RexecThreadStart).Invoke(this, workItem.Arguments[0]);
		}
	}
}
