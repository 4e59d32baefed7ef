/*
 * Option holds one Telnet option's code, optional sub-negotiation payload and negotiation state.
 * It also keeps the state the option was originally requested in, so Reset can restore it. The
 * State setter accepts only request values, while the stream sets the internal state field
 * directly for Waiting, On and Off.
 */
using System;

namespace Briderix.Telnet
{
	public class Option
	{
		private OptionCode _code;
		internal OptionState state;
		private OptionState _originalState;
		private byte[] _subOption;		
		
		#region Constructors
		public Option()
		{
			this._code = OptionCode.None;
			state = _originalState = OptionState.Off;
		}
		
		public Option(OptionCode code)
		{
			_code = code;
			this.State = OptionState.RequestOn;
		}
		
		/// <summary>
		/// Stores any state as given, bypassing the setter's checks.
		/// </summary>
		public Option(OptionCode code, OptionState state)
		{
			_code = code;
			_originalState = this.state = state;
		}
		
		public Option(OptionCode code, byte[] subOption)
		{
			_code = code;
			_subOption = subOption;
			this.State = OptionState.RequestOn;
		}
		
		public Option(OptionCode code, byte[] subOption, OptionState state)
		{
			_code = code;
			_subOption = subOption;
			this.State = state;
		}

		/// <summary>
		/// Parses a received command: the byte at offset is the command and the next byte is the
		/// option code. For SB, the remaining count-2 bytes become the payload; other commands
		/// leave the code at its default.
		/// </summary>
		public Option(byte[] buffer, int offset, int count)
		{
			Command command = (Command)buffer[offset];
			switch (command)
			{
				case Command.Will:
				case Command.Wont:
				case Command.Do:
				case Command.Dont:
					_code = (OptionCode)buffer[offset+1];
					break;					
				case Command.SB:
					_code = (OptionCode)buffer[offset+1];
					_subOption = new byte[count-2];
					Array.Copy(buffer, offset+2, _subOption, 0, count-2);
					break;
			}
		}				
		#endregion

		#region Public Methods
		/// <summary>
		/// An original RequestOff turns into Off for good, so after a reset the option is simply
		/// off rather than requested off again.
		/// </summary>
		public void Reset()
		{
			if (_originalState == OptionState.RequestOff)
			{
				_originalState = OptionState.Off;
			}
			state = _originalState;
		}
		#endregion
		
		#region Public Properties
		public OptionCode Code
		{
			get { return _code; }
			set { _code = value; }
		}
		
		public byte[] SubOption
		{
			get { return _subOption; }
			set { _subOption = value; }
		}
		
		public OptionState State
		{
			get { return state; }
			set
			{
				// Requesting on or allowing an option that is already On, or requesting off one
				// that is already Off, changes nothing, not even the original state.
				if (((this.state == OptionState.On) && 
					((value == OptionState.RequestOn) || 
					(value == OptionState.Allow))) ||
					((state == OptionState.Off) && 
					(value == OptionState.RequestOff)))
				{
					return;
				}
				if ((value == OptionState.RequestOn) ||
					(value == OptionState.RequestOff) ||
					(value == OptionState.Allow))
				{
					_originalState = state = value;
					return;
				}
				throw new InvalidOperationException("Option.State can only be set to OptionState.RequestOn and OptionState.RequestOff.");
			}
		}
		
		internal OptionState OriginalState
		{
			get { return _originalState; }
		}
		#endregion
	}
}
