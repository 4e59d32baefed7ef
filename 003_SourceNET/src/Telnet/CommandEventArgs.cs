/*
 * CommandEventArgs carries one received Telnet command, its option code and any sub-negotiation
 * bytes to event handlers.
 */
using System;

namespace Briderix.Telnet
{
	public class CommandEventArgs : EventArgs
	{				
		private Command _command;
		private OptionCode _optionCode;
		private byte[] _subOption;
		
		internal CommandEventArgs(Command command, OptionCode optionCode, byte[] subOption) : base()
		{
			_command = command;
			_optionCode = optionCode;
			_subOption = subOption;
		}
		
		public Command Command
		{
			get { return _command; }
		}
		
		public OptionCode OptionCode
		{
			get { return _optionCode; }
		}
		
		public byte[] SubOption
		{
			get { return _subOption; }
		}		
		
		/// <summary>
		/// Sub-option bytes are listed in decimal, each followed by a space; for example, {24, 1}
		/// gives " --- SubOption: 24 1 ".
		/// </summary>
		public override string ToString()
		{
			string Result;
			
			Result = "Command: " + this.Command + " --- " +
				"Option: " + this.OptionCode;
			if (this.SubOption != null)
			{
				Result += " --- SubOption: ";
				foreach (byte num in this.SubOption)
				{
					Result += num + " ";
				}
			}
			
			return Result;
		}
	}
}
