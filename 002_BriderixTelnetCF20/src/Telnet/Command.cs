namespace Briderix.Telnet
{
	/// <summary>
	/// Provides the TELNET commands (RFC 854).
	/// </summary>
	public enum Command : byte
	{
		/// <summary>
		/// End of sub-negotiation parameters.
		/// </summary>
		SE = 240,

		/// <summary>
		/// No operation.
		/// </summary>
		Nop = 241,

		/// <summary>
		/// The data stream portion of a Synch.
		/// </summary>
		DataMark = 242,

		/// <summary>
		/// NVT character BRK.
		/// </summary>
		Break = 243,

		/// <summary>
		/// Interrupt Process.
		/// </summary>
		InterruptProcess = 244,

		/// <summary>
		/// Abort output.
		/// </summary>
		AbortOutput = 245,

		/// <summary>
		/// Are You There.
		/// </summary>
		AreYouThere = 246,

		/// <summary>
		/// Erase character.
		/// </summary>
		EraseCharacter = 247,

		/// <summary>
		/// Erase Line.
		/// </summary>
		EraseLine = 248,

		/// <summary>
		/// Go ahead.
		/// </summary>
		GoAhead = 249,

		/// <summary>
		/// Begin of sub-negotiation of the indicated option.
		/// </summary>
		SB = 250,

		/// <summary>
		/// Indicates the desire to begin performing, or confirmation that you are now performing, the indicated option.
		/// </summary>
		Will = 251,

		/// <summary>
		/// Indicates the refusal to perform, or continue performing, the indicated option.
		/// </summary>
		Wont = 252,

		/// <summary>
		/// Indicates the request that the other party perform, or confirmation that you are expecting the other party to perform, the indicated option.
		/// </summary>
		Do = 253,

		/// <summary>
		/// Indicates the demand that the other party stop performing, or confirmation that you are no longer expecting the other party to perform, the indicated option.
		/// </summary>
		Dont = 254,

		/// <summary>
		/// Interpret as command.
		/// </summary>
		IAC = 255
	}
}
