namespace Briderix.Telnet
{
	/// <summary>
	/// Provides the TELNET sub-option codes.
	/// </summary>
	public enum StateCode : byte
	{
		/// <summary>
		/// The sub-option holds the value (TERMINAL-TYPE IS, RFC 1091).
		/// </summary>
		Is = 0
	}
}
