using Briderix.Telnet;

namespace Briderix.Common
{
	/// <summary>
	/// Called whenever data is available for reading from the socket.
	/// </summary>
    public delegate void DataEventHandler(object sender, DataEventArgs e);
}
