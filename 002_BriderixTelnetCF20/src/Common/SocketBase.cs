/*
 * Holds the socket shared with derived classes and turns a host name or address plus a port into
 * an endpoint of a requested address family.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Briderix.Common
{
	/// <summary>
	/// Base class for the Socket components.
	/// </summary>
	public class SocketBase: ComponentBase
	{
		internal System.Net.Sockets.Socket socket;

		internal SocketBase()
		{
		}

		internal IPEndPoint ResolveEndPoint(String nameOrAddress, Int32 port, AddressFamily family)
		{
			// A null or empty name gives the wildcard address: IPAddress.Any for InterNetwork,
			// IPv6Any for any other family.
			if (String.IsNullOrEmpty(nameOrAddress))
			{
				if (family == AddressFamily.InterNetwork)
				{
					return new IPEndPoint(IPAddress.Any, port);
				}
				return new IPEndPoint(IPAddress.IPv6Any, port);
			}
			try
			{
				IPAddress address = IPAddress.Parse(nameOrAddress);

				return new IPEndPoint(address, port);
			}
			catch
			{
				IPHostEntry hostInfo = Dns.GetHostEntry(nameOrAddress);
				foreach (IPAddress address in hostInfo.AddressList)
				{
					if (address.AddressFamily == family)
					{
						return new IPEndPoint(address, port);
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Gets the internal <see cref="Socket"/>.
		/// </summary>
		public Socket Socket
		{
			get
			{
				return this.socket;
			}
		}
	}
}
