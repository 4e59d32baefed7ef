using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Briderix.Common;

namespace Briderix.Telnet
{
	/// <summary>
	/// Berkeley authentication support.
	/// </summary>
	public class Rsh : TcpBase
	{
		/// <summary>
		/// Initializes an instance of the Rsh class.
		/// </summary>
		public Rsh() : this(null) {}

		/// <summary>
		/// Initializes an instance of the Rsh class.
		/// </summary>
		/// <param name="container">The container for this component.</param>
		public Rsh(IContainer container)
		{
			if (container != null)
				container.Add(this);
			ServerPort = 514;
		}

		/// <summary>
		/// The Rsh server port.
		/// </summary>
		public int ServerPort
		{
			get { return port; }
			set	{ port = value; }
		}

		/// <summary>
		/// Connects to a Rsh server.
		/// </summary>
		/// <param name="hostNameOrAddress">The host name or IP address of the server to connect to.</param>
		public override void Connect(string hostNameOrAddress)
		{
			// Berkeley r-services check the client's source port, so a local end point starting at
			// 512 is set unless the caller already chose one.
			if (SocketOption.LocalEndPoint == null)
			{
				SocketOption.LocalEndPoint = new IPEndPoint(IPAddress.Any,512);
				SocketOption.LocalPortRange = 511;
			}
			base.Connect(hostNameOrAddress);
		}

		/// <summary>
		/// Executes the specified command on a Rsh server.
		/// </summary>
		/// <param name="username">The client's server login and username.</param>
		/// <param name="command">The command to run on the server.</param>
		public void Execute(string username,string command)
		{
			Execute(username,command,username);
		}

		/// <summary>
		/// Executes the specified command on a Rsh server.
		/// </summary>
		/// <param name="username">The client's server login and remote username.</param>
		/// <param name="command">The command to run on the server.</param>
		/// <param name="clientUsername">The client's username.</param>
		public void Execute(string username,string command,string clientUsername)
		{
			// Layout: NUL, client user, NUL, server user, NUL, command, NUL. The leading NUL is an
			// empty stderr port field, so the server opens no second connection for errors. For
			// example "joe", "joe" and "ls" give 4+3+3+2 = 12 bytes.
			int i = 0;
			byte[] buffer = new byte[4 + Encoding.GetByteCount(clientUsername) + Encoding.GetByteCount(username) + Encoding.GetByteCount(command)];
			buffer[i++] = 0;
			i += Encoding.GetBytes(clientUsername,0,clientUsername.Length,buffer,i);
			buffer[i++] = 0;
			i += Encoding.GetBytes(username,0,username.Length,buffer,i);
			buffer[i++] = 0;
			i += Encoding.GetBytes(command,0,command.Length,buffer,i);
			buffer[i++] = 0;
			Write(buffer);

			// Reads one status byte into the request buffer directly from the stream.
			int length = GetStream().Read(buffer,0,1);

			// Zero bytes means the server closed the connection. The value 1 means error text
			// follows and becomes the exception message. Any other byte counts as success.
			if (length == 0) throw new IOException("Connection dropped by server with no error code");
			if (buffer[0] == 1) throw new IOException(ReadToEnd().ToString());
		}

		#region ---- Worker methods ----
		/// <summary>
		/// Used to run a <see cref="RshThreadStart">RshThreadStart</see> delegate on a pool thread.
		/// </summary>
		/// <param name="worker">The RshThreadStart delegate to run.</param>
		/// <param name="state">A object passed to the delegate when it is invoked.</param>
		public void Start(RshThreadStart worker,object state)
		{
			// The state object is wrapped as the only argument, and RunWorkItem passes it to the
			// worker.
			ThreadPool.QueueUserWorkItem(new WaitCallback(this.ProcessWorkItem),new ComponentBase.WorkItem(worker,new object[]{state}));
		}
		
		internal override void RunWorkItem(ComponentBase.WorkItem work)
		{
			(work.Callback as RshThreadStart)(this,work.Arguments[0]);
		}
		#endregion
	}
}
