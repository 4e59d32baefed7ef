/*
 * Declares a callback that is handed an accepted Socket and returns a bool.
 */
using System.Net.Sockets;

namespace Briderix.Common
{
	public delegate	bool	AccpetCallback(Socket socket);
}
