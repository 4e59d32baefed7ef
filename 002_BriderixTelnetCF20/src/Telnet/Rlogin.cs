using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Briderix.Common;
using System.Windows.Forms;

namespace Briderix.Telnet
{
	/// <summary>
	/// Berkeley authentication support.
	/// </summary>
	public class Rlogin : PtyBase
	{
		/// <summary>
		/// Initializes an instance of the Rlogin class.
		/// </summary>
		public Rlogin() : this(null) {}

		/// <summary>
		/// Sent as the last handshake field, in the form terminal/speed.
		/// </summary>
		private string terminalTypeSpeed = "vt320/19200";

		/// <summary>
		/// Initializes an instance of the Rlogin class.
		/// </summary>
		/// <param name="container">The container for this component.</param>
		public Rlogin(IContainer container)
		{
			if (container != null)
				container.Add(this);
			ServerPort = 513;
		}

		/// <summary>
		/// The Rlogin server port.
		/// </summary>
		public int ServerPort
		{
			get { return port; }
			set	{ port = value; }
		}

		/// <summary>
		/// Tells the Rlogin object the type and speed of terminal being emulated.
		/// </summary>
		public string TerminalTypeSpeed
		{
			get { return terminalTypeSpeed; }
			set	{ terminalTypeSpeed = value; }
		}

		/// <summary>
		/// Connects to a Rlogin server.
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
		/// Login in to a Rlogin server.
		/// </summary>
		/// <param name="username">The username to login with.</param>
		public void Login(string username)
		{
			Login(username,username);
		}

		/// <summary>
		/// Login in to a Rlogin server.
		/// </summary>
		/// <param name="username">The server username.</param>
		/// <param name="clientUsername">The client's username.</param>
		public void Login(string username,string clientUsername)
		{
			// Handshake layout: NUL, client user, NUL, server user, NUL, terminal/speed, NUL. For
			// example "joe", "joe" and "vt320/19200" give 4+3+3+11 = 21 bytes.
			int i = 0;
			byte[] buffer = new byte[4 + Encoding.GetByteCount(clientUsername) + Encoding.GetByteCount(username) + Encoding.GetByteCount(terminalTypeSpeed)];
			buffer[i++] = 0;
			i += Encoding.GetBytes(clientUsername,0,clientUsername.Length,buffer,i);
			buffer[i++] = 0;
			i += Encoding.GetBytes(username,0,username.Length,buffer,i);
			buffer[i++] = 0;
			i += Encoding.GetBytes(terminalTypeSpeed,0,terminalTypeSpeed.Length,buffer,i);
			buffer[i++] = 0;
			Write(buffer,0,buffer.Length);
			// The request buffer is reused to read the one-byte reply. Zero bytes means the server
			// closed the connection. The value 1 means error text follows, and that text becomes
			// the exception message. Any other byte counts as success.
			Data data = Read(buffer,0,1);
			if (data.Count == 0) throw new IOException("Connection dropped by server with no error code");
			if (buffer[0] == 1) throw new IOException(ReadToEnd().ToString());
		}

		#region ---- Worker methods ----
		/// <summary>
		/// Used to run a <see cref="RloginThreadStart">RloginThreadStart</see> delegate on a pool thread.
		/// </summary>
		/// <param name="worker">The delegate to run.</param>
		/// <param name="state">A object passed to the delegate when it is invoked.</param>
		public void Start(RloginThreadStart worker,object state)
		{
			// The state object is wrapped as the only argument, and RunWorkItem passes it to the
			// worker.
			ThreadPool.QueueUserWorkItem(new WaitCallback(this.ProcessWorkItem),new ComponentBase.WorkItem(worker,new object[]{state}));
		}
		
		internal override void RunWorkItem(ComponentBase.WorkItem workItem)
		{
			(workItem.Callback as RloginThreadStart)(this,workItem.Arguments[0]);
		}
		#endregion
	}
}
