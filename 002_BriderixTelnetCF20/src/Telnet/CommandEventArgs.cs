namespace Briderix.Telnet
{
	using System;

	public class CommandEventArgs : EventArgs
	{
		#region Private Members
		private Command _Command;
		private OptionCode _OptionCode;
		private byte[] _SubOption;
		#endregion

		#region Constructors
		internal CommandEventArgs(Command command, OptionCode optionCode, byte[] subOption)
		{
			this._Command = command;
			this._OptionCode = optionCode;
			// The array is kept as passed, so later changes by the caller show through SubOption.
			this._SubOption = subOption;
		}
		#endregion

		#region Public Properties
		/// <summary>
		///		Gets the Command that raised the event.
		/// </summary>
		public Command Command
		{
			get {return this._Command;}
		}

		/// <summary>
		///		Gets the OptionCode that raised the event.
		/// </summary>
		public OptionCode OptionCode
		{
			get {return _OptionCode;}
		}

		/// <summary>
		///		Gets the SubOptions that raised the event.
		/// </summary>
		public byte[] SubOption
		{
			get {return _SubOption;}
		}
		#endregion

		#region Public Methods
		/// <summary>
		///		Return a text representation of the CommandEventArgs instance.
		/// </summary>
		public override string ToString()
		{
			string result = "Command: " + Command.ToString() + " --- Option: " + OptionCode.ToString();
			// Sub-option bytes are listed in decimal with a trailing space; {24, 1} gives "... ---
			// SubOption: 24 1 ". A null array omits the section.
			if (this.SubOption != null)
			{
				result += " --- SubOption: ";
				foreach (byte chr in this.SubOption)
				{
					result += chr.ToString() + " ";
				}
			}

			return result;
		}
		#endregion
	}
}
