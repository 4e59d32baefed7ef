/*
 * Wraps the framework NetworkStream to add a read timeout in milliseconds. Before each read, if
 * the timeout is positive, the socket is polled, and an IOException wrapping a TimedOut
 * SocketException is thrown when no data arrives in time.
 */
namespace Briderix.Common
{
	using System.Net.Sockets;
	using System.IO;

	public class NetworkStream : System.Net.Sockets.NetworkStream
	{
		private Socket socket = null;
		private int readTimeout = 0;

		internal NetworkStream() : base(null)
		{
		}

		public NetworkStream(Socket socket) : base(socket)
		{
			this.socket = socket;
			this.ReadTimeout = -1;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (this.ReadTimeout > 0 && this.socket != null)
			{
				// Poll takes microseconds, so the millisecond timeout is multiplied by 1000; for
				// example, 5000 ms becomes 5,000,000 µs.
				if (!this.socket.Poll(this.ReadTimeout * 1000, SelectMode.SelectRead))
					throw new System.IO.IOException("Timeout reading socket", new SocketException((int)SocketError.TimedOut));
			}

			return base.Read(buffer, offset, count);
		}

		public override int ReadTimeout
		{
			get { return this.readTimeout; }
			set { this.readTimeout = value; }
		}

		public override void Close()
		{
			base.Close();
			this.socket = null;
		}
	}
}
