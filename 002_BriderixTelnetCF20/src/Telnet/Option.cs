namespace Briderix.Telnet
{
	using System;

	/// <summary>
	/// A Telnet option: its code, its negotiated state and any sub-option bytes. currentState
	/// follows the negotiation, and _OriginalState is the state that Reset restores.
	/// </summary>
	public class Option
	{
		#region Private Members
		private OptionCode _Code;
		internal OptionState currentState;
		private OptionState _OriginalState;
		private byte[] _SubOption;
		#endregion

		#region Constructors
		public Option()
		{
			this._Code = OptionCode.None;
			this._OriginalState = this.currentState = OptionState.Off;
		}

		public Option(OptionCode code)
		{
			this._Code = code;
			this.State = OptionState.RequestOn;
		}
		
		/// <summary>
		///		Creates a new instance of Option.
		/// </summary>
		public Option(OptionCode code, OptionState state)
		{
			this._Code = code;
			this._OriginalState = this.currentState = state;
		}

		public Option(OptionCode code, byte[] subOption)
		{
			this._Code = code;
			this._SubOption = subOption;
			this.State = OptionState.RequestOn;
		}

		public Option(OptionCode code, byte[] subOption, OptionState state)
		{
			this._Code = code;
			this._SubOption = subOption;
			this.State = state;
		}

		/// <summary>
		/// Parses a sequence that starts after IAC. buffer[offset] is the command and
		/// buffer[offset+1] is the option code. For SB, the remaining count-2 bytes become the
		/// sub-option, so count must be at least 2. Any other command leaves Code at its default
		/// value of 0.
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
					this._Code = (OptionCode)buffer[offset+1];
					break;
				case Command.SB:
					this._Code = (OptionCode)buffer[offset+1];
					this._SubOption = new byte[count-2];
					Array.Copy(buffer,offset+2,this._SubOption,0,count-2);
					break;
			}
		}
		#endregion

		#region Public Methods
		/// <summary>
		///		Reset the TelnetClient option in pre-connected state after their physical counterparts have been reestablished.					
		/// </summary>
		/// 
		/// <example>
		///		foreach (Option option in this.ClientOptions)
		///			option.Reset(); 
		/// </example>
		public void Reset()
		{
			// A pending RequestOff turns into Off, so the next connection starts with the option
			// off instead of asking for it again.
			if (this._OriginalState == OptionState.RequestOff)
			{
				this._OriginalState = OptionState.Off;
			}
			this.currentState = this._OriginalState;
		}
		#endregion

		#region Public Properties
		/// <summary>
		///		Gets/Sets the OptionCode for the Option instance.
		/// </summary>
		public OptionCode Code
		{
			get {return this._Code;}
			set {this._Code = value;}
		}

		/// <summary>
		///		Gets/Sets the SubOptions for the Option instance.
		/// </summary>
		public byte[] SubOption
		{
			get {return this._SubOption;}
			set {this._SubOption = value;}
		}

		/// <summary>
		///		Gets/Sets the Option state.
		/// </summary>
		public OptionState State
		{
			get { return this.currentState; }			
			set {
				// An option that is already on ignores further requests to turn it on.
				if (this.currentState == OptionState.On)
				{
					if (value == OptionState.RequestOn || value == OptionState.Allow)
					{
						return;
					}
				}
				if (this.currentState == OptionState.Off && value == OptionState.RequestOff)
				{
					return;
				}

				// Only request states can be set here, and they also become the original state.
				// On, Off and Waiting throw. The (code, state) constructor writes the fields
				// directly and skips this check.
				if (value == OptionState.RequestOn || value == OptionState.RequestOff || value == OptionState.Allow)
				{
					this._OriginalState = this.currentState = value;
					return;
				}

				throw new System.InvalidOperationException("Option.State can only be set to OptionState.RequestOn and OptionState.RequestOff.");
			}
			
		}

		/// <summary>
		///		Gets the original Option state.
		/// </summary>
		internal OptionState OriginalState
		{
			get {return _OriginalState;}
		}
		#endregion
	}
}
