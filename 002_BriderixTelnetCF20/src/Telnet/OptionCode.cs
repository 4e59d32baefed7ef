namespace Briderix.Telnet
{
	/// <summary>
	/// Provides the TELNET option codes.
	/// </summary>
	public enum OptionCode : int
	{
		/// <summary>
		/// No option.
		/// </summary>
		None = -1,

		/// <summary>
		/// Binary Transmission (RFC 856).
		/// </summary>
		TransmitBinary = 0,

		/// <summary>
		/// Echo (RFC 857).
		/// </summary>
		Echo = 1,

		/// <summary>
		/// Suppress Go Ahead (RFC 858).
		/// </summary>
		SuppressGoAheads = 3,

		/// <summary>
		/// Terminal Type (RFC 1091).
		/// </summary>
		TerminalType = 24,

		/// <summary>
		/// Negotiate About Window Size (RFC 1073).
		/// </summary>
		WindowSize = 31
	}
}
