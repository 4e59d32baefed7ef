namespace Briderix.Telnet
{
	using System;

	/// <summary>
	/// Carries the Option given by the raiser, unchanged.
	/// </summary>
	public class OptionEventArgs : EventArgs
	{
		#region Private Members
		private Option _Option;
		#endregion

		#region Constructors
		internal OptionEventArgs(Option option)
		{
			this._Option = option;
		}
		#endregion

		#region Public Properties
		/// <summary>
		///		Gets the Option that raised the event.
		/// </summary>
		public Option Option
		{
			get {return this._Option;}
		}
		#endregion
	}
}
