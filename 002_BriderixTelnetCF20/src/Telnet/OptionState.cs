namespace Briderix.Telnet
{
	/// <summary>
	/// Provides the state of a TELNET option.
	/// </summary>
	public enum OptionState : int
	{
		/// <summary>
		/// The option is off.
		/// </summary>
		Off = 0,

		/// <summary>
		/// The option is on.
		/// </summary>
		On = 1,

		/// <summary>
		/// The option is requested to be turned on.
		/// </summary>
		RequestOn = 2,

		/// <summary>
		/// The option is requested to be turned off.
		/// </summary>
		RequestOff = 3,

		/// <summary>
		/// The option is turned on when the other party asks for it.
		/// </summary>
		Allow = 4,

		/// <summary>
		/// A request was sent and the reply is awaited.
		/// </summary>
		Waiting = 5
	}
}
