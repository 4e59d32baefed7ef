namespace Briderix.Common
{
	/// <summary>
	/// Provides the direction of data flow.
	/// </summary>
	public enum DataDirection : int
	{
		/// <summary>
		/// Incoming data.
		/// </summary>
		In = 0,

		/// <summary>
		/// Outgoing data.
		/// </summary>
		Out = 1
	}
}
