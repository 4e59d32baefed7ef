namespace Briderix.Common
{
	/// <summary>
	/// Provides TELNET connection state.
	/// </summary>
	/// <seealso cref="P:Telnet.ConnectionState">Telnet.ConnectionState Property</seealso>
	public enum ConnectionState : int
	{
		/// <summary>
		/// Indicates that the component is not connected to a TELNET Server.
		/// </summary>
		Closed = 0,

		/// <summary>
		/// Indicates that the component is connected to a TELNET Server.
		/// </summary>
		Connected = 1,

		/// <summary>
		/// Not-used.
		/// </summary>
		ConnectedAndSecure = 2
	}
}
