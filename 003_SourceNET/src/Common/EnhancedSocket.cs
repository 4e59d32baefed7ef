/*
 * Provides a socket type and a NetworkStream that adds a read timeout: when a positive ReadTimeout
 * is set, each Read first polls the socket and throws an IOException if nothing arrives in time.
 */
using System.Net.Sockets;
using System.IO;

namespace Briderix.Common
{
	public class EnhancedSocket : Socket
	{
		public int ReceiveTimeout;

		public EnhancedSocket( AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType ) : base( addressFamily, socketType, protocolType )
		{
		}
	}


	public class NetworkStream : System.Net.Sockets.NetworkStream
	{
		private Socket _socket;
		private int _timeout;

		internal NetworkStream() : base( null )
		{
		}

		public NetworkStream( Socket socket ) : base( socket )
		{
			_socket = socket;
			ReadTimeout = -1;
		}
		
		public override int Read( byte[] buffer, int offset, int count )
		{
			// ReadTimeout is in milliseconds and Poll takes microseconds, hence the multiplication
			// by 1000; zero or less, such as the -1 set by the constructor, skips polling and the
			// read blocks.
			if ( ReadTimeout > 0 && _socket != null && ! _socket.Poll( ReadTimeout * 1000, SelectMode.SelectRead ) ) throw new System.IO.IOException( "Timeout reading socket", new SocketException( 10060 ) );
			return base.Read( buffer, offset, count );
		}

		public override int ReadTimeout
		{
			get { return _timeout; }
			set { _timeout = value; }
		}

		public override void Close()
		{
			base.Close();
			_socket = null;
		}
	}
}
