using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Briderix.Common;
using Briderix.Telnet;

namespace Briderix.Telnet
{
	/// <summary>
	/// The remote execution client allows the user to execute processes on another 
	/// computer providing that the computer supports rexec demon.  For this client 
	/// to work correctly on a UNIX system, you must have a correctly configured rexec
	/// demon running.
	/// </summary>
	public class Rexec : TcpBase
	{
		public Rexec() : this(null)
		{
		}

		/// <summary>
		/// Default port 512. Set ServerPort before connecting by name or address list, since those
		/// use it.
		/// </summary>
		public Rexec(IContainer container)
		{
			if(container != null)
			{
				container.Add(this);
			}

			this.ServerPort = 512;
		}

		public int ServerPort
		{
			get
			{
				return this.port;
			}
			set
			{
				this.port = value;
			}
		}

		/// <summary>
		/// Username, password and command each end in a zero after a leading zero. Example: "a",
		/// "b", "ls" gives 4 + 1 + 1 + 2 = 8 bytes.
		/// </summary>
		public void Execute(string username, string password, string command)
		{
			int index = 0;
			byte[] request = new byte[4 + this.Encoding.GetByteCount(username) + this.Encoding.GetByteCount(password) + this.Encoding.GetByteCount(command)];

			//send leading zero byte
			request[index++] = 0;

			//send username
			index += this.Encoding.GetBytes(username, 0, username.Length, request, index);
			
			//send null
			request[index++] = 0;
			
			//send password
			index += this.Encoding.GetBytes(password, 0, password.Length, request, index);
			
			//send null
			request[index++] = 0;

			//send command
			index += this.Encoding.GetBytes(command, 0, command.Length, request, index);
			
			//send null
			request[index++] = 0;

			//send request to server.
			this.Write(request);

			//read response from the server.  anything other than zero is an error.
			int bytesRead = this.GetStream().Read(request, 0, 1);

			// Reply byte 0 means success. Byte 1 means the rest of the stream is error text, read
			// until the server closes. Other values are not checked.
			if(bytesRead == 0) throw new IOException("Connection dropped by server with no error code");
			if(request[0] == 1)
				throw new IOException(this.ReadToEnd().ToString());
		}

		/// <summary>
		/// Runs worker on a pool thread. Its exceptions are raised as the Error event.
		/// </summary>
		public void Start(RexecThreadStart worker, object state)
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(this.RunWorkItem), new ComponentBase.WorkItem(worker, new object[]{state}));
		}

		/// <summary>
		/// Arguments[0] is the state passed to Start.
		/// </summary>
		internal	override	void ExecuteWorkItem(Common.ComponentBase.WorkItem data)
		{
			(data.Callback as RexecThreadStart)(this, data.Arguments[0]);
		}

	}
}
