using Briderix.Common;
using Briderix.Telnet;

namespace Briderix.Common
{
	/// <summary>
	/// Called whenever a component fires the ComponentError event.<p/>
    /// This event may be triggered by a change in connection status, with a message indicating the new state of the connection.
    /// Errors may also cause this event to fire, with the SocketErrorCode property indicating the details of the error.
	/// </summary>
    public delegate void ComponentErrorEventHandler(object sender, ComponentErrorEventArgs e);
}
