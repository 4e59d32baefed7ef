/*
 * Implements the Telnet layer over a stream. Read drops NUL after CR in non-binary mode, turns
 * doubled IAC bytes back into one, and extracts IAC command sequences, handing each to
 * IACSequenceComplete. That method raises the command event and answers option negotiation using
 * the client and server option lists. Write doubles IAC and adds NUL after a bare CR. The first
 * Read sends the initial option requests, and ResetState returns buffers, flags and options to the
 * pre-connected state.
 */
namespace TelnetProtocol
{
	using System;
	using System.Net;
	using Briderix.Telnet;
	using Licensing;

	internal class TelnetStream : StreamWrapper
	{
		#region Private Members
		/// <summary>
		/// Payloads attached to the client's WindowSize and TerminalType options. The WindowSize
		/// payload is sent once the server agrees to that option; the TerminalType payload is sent
		/// when the server asks with a sub-negotiation.
		/// </summary>
		private static readonly byte[] WindowSize = new byte[] {0,80,0,24};
		private static readonly byte[] TerminalType = new byte[] {0,116,116,121};
		private static readonly byte[] IAC = new byte[]{255};
		private static readonly byte[] IACIAC = new byte[]{255,255};

		//Control Characters
		private static readonly byte[] CR = new byte[]{13};
		private static readonly byte[] CRNUL = new byte[]{13,0};
		private static readonly byte[] CRLF = new byte[]{13,10};

		/// <summary>
		/// Makes the first Read send the initial option requests exactly once; ResetState clears it
		/// so a new connection negotiates again.
		/// </summary>
		private bool _BasicNegotiationSent = false;
		/// <summary>
		/// Cleared before the command event is raised and set by SendCommand(command, code) or
		/// SendSubOption. If an event handler sends a reply, IACSequenceComplete skips its own.
		/// </summary>
		private bool _SendingOption = false;
		/// <summary>
		/// _Buffer holds decoded data waiting for the caller; _SocketBuffer holds raw bytes,
		/// including the start of a command split across socket reads.
		/// </summary>
		private byte[] _Buffer;
		private int _BufferSize = 0;
		private byte[] _SocketBuffer;
		private int _SocketBufferSize = 0;
		/// <summary>
		/// Remembers across reads whether the last raw byte was CR, so a NUL arriving first in the
		/// next read is still dropped.
		/// </summary>
		private bool _prevCR = false;
		
		private OptionCollection _ClientOptions = new OptionCollection();
		private OptionCollection _ServerOptions = new OptionCollection();

		private Telnet _Telnet;
		#endregion

		#region Constructors
		internal TelnetStream(Telnet telnet)
		{
			Initialize(telnet);
		}

		private void Initialize(Telnet telnet)
		{
			this._SocketBuffer = new byte[1024];
			this._Buffer = new byte[1024];

			this._ClientOptions.Add(new Option(OptionCode.SuppressGoAheads));
			this._ClientOptions.Add(new Option(OptionCode.WindowSize, WindowSize));
			this._ClientOptions.Add(new Option(OptionCode.TerminalType, TerminalType));

			this._ServerOptions.Add(new Option(OptionCode.SuppressGoAheads));
			this._ServerOptions.Add(new Option(OptionCode.Echo));

			this._Telnet = telnet;
		}
		#endregion

		#region Public Methods

		public override void Close()
		{
			base.Close ();
		}
		#endregion

		#region Public Properties		
		public OptionCollection ClientOptions
		{
			get { return this._ClientOptions; }
		}

		public OptionCollection ServerOptions
		{
			get { return _ServerOptions;}
		}
		#endregion

		#region Read/Write Methods
		public override int Read(byte[] buffer, int offset, int count)
		{
			int returnCount = 0;
			int iacLocation = -1;


			if (!this._BasicNegotiationSent)
			{
				this._BasicNegotiationSent = true;
				this.SendInitialRequests();
			}

			// Loops until decoded data exists, because a read holding only commands yields nothing
			// for the caller. A zero-byte socket read returns 0 as end of stream.
			while (this._BufferSize == 0)
			{				
				// New bytes are appended after any unfinished command kept from the previous pass.
				int bytesRead = base.Read(this._SocketBuffer,this._SocketBufferSize,this._SocketBuffer.Length-this._SocketBufferSize);
				this._SocketBufferSize += bytesRead;
				if (bytesRead == 0)
				{
					return 0;
				}				

				int bufferIndex = -1;
				// In non-binary mode, a NUL after CR is removed by compacting the array in place;
				// for example, 'a' CR NUL 'b' becomes 'a' CR 'b'.
				if (!this.ServerOptions.TransmitBinary)
				{
					for (int x=0;x<this._SocketBufferSize;x++)
					{
						if ((!this._prevCR) || (this._SocketBuffer[x] != 0))
						{
							if (++bufferIndex != x)
								this._SocketBuffer[bufferIndex] = this._SocketBuffer[x];
						}

						this._prevCR = (this._SocketBuffer[x] == 13);
					}

					this._SocketBufferSize = bufferIndex + 1;
				}

				/*
				 * IACs are escaped by double IACs in the socket stream (IAC IAC)
				 * When an IAC is detected, write everything up to it into the output buffer,
				 * then go into IAC processing mode until the command is completed.
				 * Then continue adding to the output buffer.
				 */				 				
				for (int x=0;x<this._SocketBufferSize;x++)
				{
					// iacLocation marks an IAC whose command is still open, and the following
					// bytes decide its length. IAC IAC is a literal 255. A byte between SE and SB
					// is a two-byte command. WILL, WONT, DO and DONT take an option byte, making
					// three bytes. SB runs until IAC SE.
					if (iacLocation != -1)
					{
						if (x == iacLocation+1)
						{
							if (this._SocketBuffer[x] == (byte)Command.IAC)
							{
								this._Buffer[this._BufferSize++] = (byte)Command.IAC;
								iacLocation = -1;
							}
							else if ((this._SocketBuffer[x] > (byte)Command.SE) && (this._SocketBuffer[x] < (byte)Command.SB))
							{
								this.IACSequenceComplete(this._SocketBuffer,iacLocation+1,1);
								iacLocation = -1;
							}
							else if (this._SocketBuffer[x] <= (byte)Command.SE)
							{
								// IAC followed by a byte up to SE is not a command, so the IAC is
								// dropped and the byte is kept as data.
								this._Buffer[this._BufferSize++] = this._SocketBuffer[x];
								iacLocation = -1;
							}
						}
						else if ((x == iacLocation + 2) && (this._SocketBuffer[x-1] > (byte)Command.SB) && (this._SocketBuffer[x-1] < (byte)Command.IAC))
						{
							this.IACSequenceComplete(this._SocketBuffer,iacLocation+1,2);
							iacLocation = -1;
						}
						else if (this._SocketBuffer[x] == (byte)Command.SE && this._SocketBuffer[x-1] == (byte)Command.IAC)
						{
							IACSequenceComplete(this._SocketBuffer,iacLocation+1,(x-iacLocation)+1);
							iacLocation = -1;
				
							// If the owner's socket is null after the sub-negotiation is handled,
							// Read returns 0 at once.
							if (this._Telnet.socket == null)
							{
								return 0;
							}
						}
					}				
					else if (this._SocketBuffer[x] == (byte)Command.IAC)
					{
						iacLocation = x;
					}
					else
					{
						this._Buffer[this._BufferSize++] = this._SocketBuffer[x];
					}
				}

				// An unfinished command is moved to the front of _SocketBuffer so the next socket
				// read can complete it. For example, 10 bytes with IAC at index 8 leave 2 bytes at
				// indexes 0 and 1. iacLocation persists into the next loop pass because it is
				// declared outside the loop.
				if (iacLocation != -1)
				{
					if (iacLocation != 0)
					{
						this._SocketBufferSize -= iacLocation;
						Array.Copy(this._SocketBuffer,iacLocation,this._SocketBuffer,0,this._SocketBufferSize);
						iacLocation = 0;
					}
				}
				else
					this._SocketBufferSize = 0;
			}
		
			// Decoded bytes beyond count stay in _Buffer, shifted to the front for the next Read;
			// for example, 100 decoded bytes with count 40 returns 40 and keeps 60.
			if (this._BufferSize > count)
			{
				Array.Copy(this._Buffer,0,buffer,offset,count);
				this._BufferSize -= count;
				Array.Copy(this._Buffer,count,this._Buffer,0,this._BufferSize);
				returnCount = count;
			}
			else
			{
				Array.Copy(this._Buffer,0,buffer,offset,this._BufferSize);
				returnCount = this._BufferSize;
				this._BufferSize = 0;
			}

			return returnCount;			
		}

		/// <summary>
		///		Reset the TelnetClient connection in pre-connected state after their physical counterparts have been reestablished.					
		/// </summary>
		public void ResetState()
		{
			// Decoded data is discarded and the next Read sends the initial requests again.
			// Option.Reset returns each option to its original request, with an original
			// RequestOff becoming Off.
			this._BufferSize = 0;
			this._SocketBuffer = new byte[1024];
			this._SocketBufferSize = 0;
			this._prevCR = false;
			this._BasicNegotiationSent = false;

			foreach (Option option in this.ClientOptions)
				option.Reset();

			foreach (Option option in this.ServerOptions)
				option.Reset();
		}

		/// <summary>
		/// Client options are offered with WILL or WONT, and server options are requested with DO
		/// or DONT. Each option sent is marked Waiting, so IACSequenceComplete treats the server's
		/// answer as a reply rather than a new request. Options in other states, such as Allow,
		/// send nothing.
		/// </summary>
		public void SendInitialRequests()
		{
			foreach (Option option in this.ClientOptions)
			{
				if (option.Code != OptionCode.None)
				{
					if (option.State == OptionState.RequestOn)
					{
						option.currentState = OptionState.Waiting;
						SendCommand(Command.Will,option.Code);
					}
					else if (option.State == OptionState.RequestOff)
					{
						option.currentState = OptionState.Waiting;
						SendCommand(Command.Wont,option.Code);
					}
				}
			}

			foreach (Option option in this.ServerOptions)
			{
				if (option.Code != OptionCode.None)
				{
					if (option.State == OptionState.RequestOn)
					{
						option.currentState = OptionState.Waiting;
						SendCommand(Command.Do,option.Code);
					}
					else if (option.State == OptionState.RequestOff)
					{
						option.currentState = OptionState.Waiting;
						SendCommand(Command.Dont,option.Code);
					}				
				}
			}
		}

		/// <summary>
		/// buffer[offset] is the command byte after IAC, and for option commands buffer[offset+1]
		/// is the option. DO and DONT are looked up in ClientOptions; WILL and WONT are looked up
		/// in ServerOptions.
		/// </summary>
		private void IACSequenceComplete(byte[] buffer, int offset, int count)
		{
			Option option = null;
			byte[] subOptions = null;
			OptionCode code;
			Command command = (Command)buffer[offset];
			
			switch (command)
			{
				case Command.Do:
					code = (OptionCode) buffer[offset+1];
					option = this.ClientOptions.Find(code);
					break;
				case Command.Will:
					code = (OptionCode) buffer[offset+1];
					option = this.ServerOptions.Find(code);
					break;
				case Command.Dont:
					code = (OptionCode) buffer[offset+1];
					option = this.ClientOptions.Find(code);
					break;
				case Command.Wont:
					code = (OptionCode) buffer[offset+1];
					option = this.ServerOptions.Find(code);
					break;
				case Command.SB:
					code = (OptionCode) buffer[offset+1];					
					option = this.ClientOptions.Find(code);
					// The payload is the bytes between the option code and the next IAC; for
					// example, SB TerminalType 1 IAC SE gives a one-byte payload.
					int end = offset+2;
					while (buffer[end] != (byte)Command.IAC)
					{
						end++;
					}
					subOptions = new byte[end-offset-2];
					Array.Copy(buffer,offset+2,subOptions,0,end-offset-2);
					break;
				default:
					// Commands without an option still raise the event but get no reply.
					code = OptionCode.None;
					break;
			}

			this._SendingOption = false;
			this._Telnet.RaiseCommandReceived(new CommandEventArgs(command, code, subOptions));
			
			if (this._SendingOption || code == OptionCode.None)
			{
				return;
			}

			// Unknown or Off options are refused: DO is answered with WONT, and WILL with DONT.
			// DONT, WONT and SB for such options get no answer.
			if (option == null || (option.State == OptionState.Off))
			{
				if (command == Command.Do)
				{
					SendCommand(Command.Wont,code);
				}
				else if (command == Command.Will)
				{
					SendCommand(Command.Dont,code);
				}
			}
			else
			{
				// A negative reply is sent only if the option was On or originally requested on.
				// The change event fires only if it was On or originally RequestOff, and the
				// option always ends Off.
				if (command  == Command.Dont || command == Command.Wont)
				{
					if (option.State == OptionState.On || option.OriginalState == OptionState.RequestOn)
					{
						if (command == Command.Dont)
						{
							SendCommand(Command.Wont,code);
						}
						else if (command == Command.Wont)
						{
							SendCommand(Command.Dont,code);
						}
					}

					if (option.currentState == OptionState.On || option.OriginalState == OptionState.RequestOff)
					{
						option.currentState = OptionState.Off;
						if (command == Command.Dont)
						{
							this._Telnet.RaiseClientOptionChanged(new OptionEventArgs(option));
						}
						else if (command == Command.Wont)
						{
							this._Telnet.RaiseServerOptionChanged(new OptionEventArgs(option));
						}
					}

					option.currentState = OptionState.Off;
					return;
				}

				// Waiting means this is the answer to our own request, so no reply is sent;
				// replying would echo back and forth. For WindowSize, the size payload follows at
				// once.
				if (option.State == OptionState.Waiting)
				{
					option.currentState = OptionState.On;

					if (command == Command.Do)
					{
						this._Telnet.RaiseClientOptionChanged(new OptionEventArgs(option));
					}
					else
					{
						this._Telnet.RaiseServerOptionChanged(new OptionEventArgs(option));
					}
					if (option.Code == OptionCode.WindowSize)
					{
						if (option.SubOption != null)
						{
							this.SendSubOption(option.Code,option.SubOption);
						}
					}
					return;
				}
				
				// Allow means the server may turn the option on, so the request is accepted with
				// the matching positive reply and the option becomes On.
				if (option.currentState == OptionState.Allow)
				{
					option.currentState = OptionState.On;
					if (command == Command.Do)
					{
						SendCommand(Command.Will,code);
					}
					else if (command == Command.Will)
					{
						SendCommand(Command.Do,code);
					}

					if (command == Command.Do)
					{
						this._Telnet.RaiseClientOptionChanged(new OptionEventArgs(option));
					}
					else
					{
						this._Telnet.RaiseServerOptionChanged(new OptionEventArgs(option));
					}

					return;
				}
				
				// A sub-negotiation for an On option is answered with that option's stored
				// payload; the payload received is not inspected.
				if (option.State == OptionState.On && command == Command.SB)
				{
					if (option.SubOption != null)
					{
						this.SendSubOption(option.Code,option.SubOption);
					}
					return;
				}
				else if (option.State == OptionState.On)
				{
					// A repeated DO or WILL for an option already On is ignored. Any other state
					// reaching the throw, such as an option still in RequestOn, raises
					// ProtocolViolationException.
					if (command == Command.Do || command == Command.Will)
					{
						return;
					}
				}

				throw new System.Net.ProtocolViolationException("Unexpected Option (" + option.Code.ToString() + ") and Command (" + command.ToString() + ") received");
			}


		}

		/// <summary>
		/// Frames the payload as IAC SB code payload IAC SE, making the buffer 5 bytes longer; for
		/// example, the 4-byte WindowSize payload gives 9 bytes. It writes through base.Write so
		/// this class's Write does not double the framing IACs.
		/// </summary>
		public byte[] SendSubOption(OptionCode code,byte[] options)
		{
			this._SendingOption = true;

			byte[] buffer = new byte[options.Length+5];
			buffer[0] = (byte)Command.IAC;
			buffer[1] = (byte)Command.SB;
			buffer[2] = (byte)code;
			Array.Copy(options,0,buffer,3,options.Length);
			buffer[options.Length+3] = (byte)Command.IAC;
			buffer[options.Length+4] = (byte)Command.SE;

			base.Write(buffer,0,buffer.Length);

			return buffer;
		}

		/// <summary>
		/// Sets _SendingOption so that a call made from a CommandReceived handler suppresses the
		/// automatic reply; the two-byte overload below does not set it.
		/// </summary>
		public byte[] SendCommand(Command command,OptionCode code)
		{
			this._SendingOption = true;

			byte[] buffer = new byte[3];
			buffer[0] = (byte)Command.IAC;
			buffer[1] = (byte)command;
			buffer[2] = (byte)code;

			base.Write(buffer,0,3);
			
			return buffer;
		}

		public byte[] SendCommand(Command command)
		{
			byte[] buffer = new byte[2];
			buffer[0] = (byte)Command.IAC;
			buffer[1] = (byte)command;
			base.Write(buffer,0,2);
			return buffer;
		}

		/// <summary>
		/// Doubles each IAC and, in non-binary mode, puts a NUL after any CR not followed by LF,
		/// including a CR at the end of the data. For example, 'a' CR 'b' 255 becomes 'a' CR NUL
		/// 'b' 255 255. The CR state starts fresh on each call.
		/// </summary>
		public override void Write(byte[] buffer, int offset, int count)
		{
			bool prevCR = false;
			System.IO.MemoryStream ms = new System.IO.MemoryStream();

			for (int x=offset;x<offset+count;x++)
			{
				if (prevCR)
				{
					if (buffer[x] != 10)
					{
						ms.WriteByte(0);
					}
					prevCR = false;
				}

				ms.WriteByte(buffer[x]);
				if (buffer[x] == (byte)Command.IAC)
				{
					ms.WriteByte(buffer[x]);
				}
				else if ((!this.ClientOptions.TransmitBinary) && (buffer[x] == 13))
				{
					prevCR = true;
				}
			}

			if (prevCR)
				ms.WriteByte(0);

			// GetBuffer returns the whole internal array, so only Position bytes are written.
			this.InnerStream.Write(ms.GetBuffer(),0,(int)ms.Position);
		}
		#endregion
	}
}
