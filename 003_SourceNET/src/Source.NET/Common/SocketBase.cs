/*
 * Base for socket components: holds the underlying Socket and turns a host name or address into an
 * IPEndPoint.
 */
using System.Net;
using System.Net.Sockets;

namespace Briderix.Common
{
	public class SocketBase : ComponentBase
	{
		#region *** Fields ***

		internal Socket	socket;

		#endregion

		#region *** Constructor ***

		internal SocketBase()
		{
		}
		#endregion

		#region *** Create IPEndPoint ***

		/// <summary>
		/// An empty name gives the wildcard address (IPv4 Any for InterNetwork, IPv6Any otherwise).
		/// A literal IP is used whatever its family. Any other name goes to DNS, and the first
		/// address of the requested family wins; null is returned if none matches.
		/// </summary>
		internal IPEndPoint ResolveEndPoint(string name, int port, AddressFamily family)
		{
			if(string.IsNullOrEmpty(name))
			{
				if(family == AddressFamily.InterNetwork)
				{
					return new IPEndPoint(IPAddress.Any, port);
				}
				else
				{
					return new IPEndPoint(IPAddress.IPv6Any, port);
				}
			}
			else
			{
				IPAddress ip;

				// IPAddress.Parse throws on a name that is not a literal address, which sends
				// control to the DNS lookup.
				try
				{
					ip = IPAddress.Parse(name);					
				}
				catch
				{
					IPHostEntry entry = Dns.GetHostEntry(name);
					foreach(IPAddress candidate in entry.AddressList)
					{
						if(candidate.AddressFamily == family)
						{
							return new IPEndPoint(candidate, port);
						}
					}

					return null;
				}

				return new IPEndPoint(ip, port);
			}
		}
	
		#endregion

		#region *** Properties ***

		public Socket Socket
		{
			get
			{
				return this.socket;
			}
		}
		#endregion

	}
}
