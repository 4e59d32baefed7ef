/*
 * A Socket subclass that adds only a public ReceiveTimeout field; its constructor just forwards to
 * Socket.
 */
namespace Briderix.Common
{
	using System.Net.Sockets;

	public class EnhancedSocket : Socket
	{
		public int ReceiveTimeout;

		public EnhancedSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType) 
			: base (addressFamily, socketType, protocolType)
		{
		}
	}
}
