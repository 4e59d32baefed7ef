/*
 * TelnetProtocolStream sits between a Telnet client and its transport, decoding input and handling
 * option negotiation inline. Read sends the initial requests on first use, then strips NUL after
 * CR and unescapes doubled 0xff. It passes each command sequence to OptionProcessor, which
 * notifies the owning Telnet object and replies according to the option's state. Write escapes
 * outgoing data the opposite way. Incomplete command sequences wait in _inBuffer, and decoded
 * bytes not yet returned wait in _outBuffer.
 */
using System;
using System.IO;
using Briderix.Telnet;

namespace Briderix.Telnet.Internal
{
	/// <summary>
	/// Network Virtual Terminal
	/// </summary>
	internal class TelnetProtocolStream : Briderix.Support.FilterStream
	{
		#region Private Fields
		/// <summary>
		/// These are the sub-option payloads for the WindowSize and TerminalType client options,
		/// sent when those options are negotiated.
		/// </summary>
		private static byte[] connectionResetNegotiation = { 0, 80, 0, 24 };
		private static byte[] connectionResetTerminal = { 0, 116, 116, 121 };
		
		/// <summary>
		/// Stays false until the first Read after construction or ResetNegotiation has sent the
		/// initial requests.
		/// </summary>
		private bool _connectionReset;
		private bool _noSubNegotiation;
		private byte[] _inBuffer, _outBuffer;
		private int _inCount, _outCount;
		private bool _prevCR;
		private Briderix.Telnet.Telnet _telnet;
		
		/// <summary>
		/// Client options are what this side does and answer DO/DONT; server options are what the
		/// peer does and answer WILL/WONT.
		/// </summary>
		private OptionCollection _clientOptions = new OptionCollection();
		private OptionCollection _serverOptions = new OptionCollection();
		#endregion

		#region Constructors
		internal TelnetProtocolStream(Briderix.Telnet.Telnet telnet)
		{
			Initialize(telnet);
		}
		#endregion
		
		#region Private Methods
		private void Initialize(Briderix.Telnet.Telnet telnet)
		{			
			_inBuffer = new byte[1024];
			_outBuffer = new byte[1024];

			_clientOptions.Add(new Option(OptionCode.SuppressGoAheads));
			_clientOptions.Add(new Option(OptionCode.WindowSize, connectionResetNegotiation));
			_clientOptions.Add(new Option(OptionCode.TerminalType, connectionResetTerminal));
			_serverOptions.Add(new Option(OptionCode.SuppressGoAheads));
			_serverOptions.Add(new Option(OptionCode.Echo));

			_telnet = telnet;
		}
		#endregion
		
		#region Public Methods
		public override void Close()
		{
			base.Close ();
		}

		public OptionCollection ClientOptions
		{
			get { return _clientOptions; }
		}
		
		public OptionCollection ServerOptions
		{
			get { return _serverOptions; }
		}
		
		public override int Read(byte[] buffer, int offset, int count)
		{
			int num2;
			int num = -1;
			
			if (!_connectionReset)
			{
				_connectionReset = true;
				SendInitialRequests();
			}

			while (_outCount == 0)
			{
				// New bytes are appended after any incomplete command kept from the previous pass;
				// a zero-byte read returns 0 even when such a command is pending.
				int read = base.Read(_inBuffer, _inCount, _inBuffer.Length - _inCount);
				_inCount += read;
				if (read == 0)
				{
					return 0;
				}
				
				int index = -1;
				// Unless the server transmits binary, a NUL right after CR is dropped by
				// compacting the buffer in place, so 'a' CR NUL 'b' becomes 'a' CR 'b'. _prevCR
				// carries across reads.
				if (!this.ServerOptions.TransmitBinary)
				{
					for (int i = 0; i < _inCount; i++)
					{
						if ((!_prevCR) || (_inBuffer[i] != 0))
						{
							if (++index != i)
							{
								_inBuffer[index] = _inBuffer[i];
							}
						}
						_prevCR = (_inBuffer[i] == 13);
					}
					_inCount = index + 1;
				}					
				// num is the index of the 0xff that began the command being collected, or -1 while
				// plain data is copied to _outBuffer.
				for (int j = 0; j < _inCount; j++)
				{
					if (num != -1)
					{
						if (j == num + 1)
						{
							if (_inBuffer[j] == 0xff)
							{
								_outBuffer[_outCount++] = 0xff;
								num = -1;
							}
							else
							{
								// Bytes 241 to 249 are two-byte commands with no option code and
								// are handled at once.
								if ((_inBuffer[j] > 240) && (_inBuffer[j] < 250))
								{
									OptionProcessor(_inBuffer, num + 1, 1);
									num = -1;
								}
								else
								{
									// A byte of 240 or less after 0xff is kept as data; bytes 250
									// to 254 leave num set so the rest can be collected.
									if (_inBuffer[j] <= 240)
									{
										_outBuffer[_outCount++] = _inBuffer[j];
										num = -1;
									}
								}
							}						
						}
						else
						{
							// The byte after WILL, WONT, DO or DONT (251 to 254) completes a
							// three-byte negotiation; for example, 0xff 253 24 is handled as DO
							// for option code 24.
							if ((j == num + 2) && (_inBuffer[j-1] > 250) && (_inBuffer[j-1] < 255))							
							{
								OptionProcessor(_inBuffer, num + 1, 2);
								num = -1;
							}
							else
							{
								// Otherwise bytes are collected until 0xff 240 ends a
								// sub-negotiation, which is then processed as a whole starting at
								// the SB byte.
								if (_inBuffer[j] == 240 && _inBuffer[j-1] == 0xff)
								{
									OptionProcessor(_inBuffer, num + 1, (j - num) + 1);
									num = -1;
									if (_telnet.socket == null)
									{
										return 0;
									}
								}
							}
						}
					}
					else
					{
						if (_inBuffer[j] == 0xff)
						{
							num = j;
						}
						else
						{
							_outBuffer[_outCount++] = _inBuffer[j];
						}
					}
				}
				
				// A sequence still open at the end of the chunk moves to the buffer start for the
				// next read. For example, with _inCount 10 and 0xff at 8, two bytes are kept and
				// _inCount becomes 2.
				if (num != -1)
				{
					if (num != 0)
					{
						_inCount -= num;
						Array.Copy(_inBuffer, num, _inBuffer, 0, _inCount);
						num = 0;
					}
				}
				else
				{
					_inCount = 0;
				}
			}
			
			// At most count bytes are handed out, and the rest shifts to the front for the next
			// call. For example, with 10 decoded bytes and count 4, the call returns 4 and keeps
			// 6.
			if (_outCount > count)
			{
				Array.Copy(_outBuffer, 0, buffer, offset, count);
				_outCount -= count;
				Array.Copy(_outBuffer, count, _outBuffer, 0, _outCount);
				num2 = count;
			}
			else
			{
				Array.Copy(_outBuffer, 0, buffer, offset, _outCount);
				num2 = _outCount;
				_outCount = 0;
			}
			
			return num2;
		}
		
		/// <summary>
		/// Clears both buffers and every option state, so the next Read starts negotiation over
		/// with fresh initial requests.
		/// </summary>
		public void ResetNegotiation()
		{
			_outCount = 0;
			_inBuffer = new byte[1024];
			_inCount = 0;
			_prevCR = false;
			
			_connectionReset = false;
			
			foreach (Option option in this.ClientOptions)
			{
				option.Reset();
			}
			foreach (Option option in this.ServerOptions)
			{
				option.Reset();
			}
		}
	
		/// <summary>
		/// Each option still requested moves to Waiting and is announced: client options with WILL
		/// or WONT, server options with DO or DONT. The field is set directly because the State
		/// setter rejects Waiting.
		/// </summary>
		public void SendInitialRequests()
		{
			foreach (Option option in this.ClientOptions)
			{	
				if (option.Code != OptionCode.None)
				{
					if (option.State == OptionState.RequestOn)
					{
						option.state = OptionState.Waiting;
						SendOptionCommand(Command.Will, option.Code);
					}
					else
					{
						if (option.State == OptionState.RequestOff)
						{
							option.state = OptionState.Waiting;
							SendOptionCommand(Command.Wont, option.Code);
						}
					}
				}
			}
			foreach (Option option in this.ServerOptions)
			{
				if (option.Code != OptionCode.None)
				{
					if (option.State == OptionState.RequestOn)
					{
						option.state = OptionState.Waiting;
						SendOptionCommand(Command.Do, option.Code);
					}
					else
					{
						if (option.State == OptionState.RequestOff)
						{
							option.state = OptionState.Waiting;
							SendOptionCommand(Command.Dont, option.Code);
						}
					}
				}
			}
		}				
		#endregion
		
		#region Private Methods		
		private void OptionProcessor(byte[] buffer, int offset, int length)
		{
			Option currentServerOption, currentClientOption;
			
			currentServerOption = currentClientOption = null;
			
			Command command = (Command)buffer[offset];
			OptionCode optionCode;			
			byte[] subOption = null;
			
			int optionLength;
			
			// DO, DONT and SB look up the client options, and WILL and WONT look up the server
			// options; any other command has no option code.
			switch (command)
			{
				case Command.Do:
					optionCode = (OptionCode)buffer[offset+1];
					currentClientOption = this.ClientOptions.Find(optionCode);										
					break;
				case Command.Will:
					optionCode = (OptionCode)buffer[offset+1];
					currentServerOption = this.ServerOptions.Find(optionCode);										
					break;
				case Command.Dont:
					optionCode = (OptionCode)buffer[offset+1];
					currentClientOption = this.ClientOptions.Find(optionCode);										
					break;
				case Command.Wont:
					optionCode = (OptionCode)buffer[offset+1];
					currentServerOption = this.ServerOptions.Find(optionCode);										
					break;
				case Command.SB:
					optionCode = (OptionCode)buffer[offset+1];
					currentClientOption = this.ClientOptions.Find(optionCode);										
					
					// The payload runs from after the option code up to the first 0xff; for
					// example, 0xff 250 24 1 0xff 240 yields the payload {1}.
					optionLength = offset + 2;											
					while (buffer[optionLength] != 0xff)
					{
						optionLength++;
					}
					
					subOption = new byte[optionLength-offset-2];					
					
					Array.Copy(buffer, offset+2, subOption, 0, optionLength-offset-2);
					
					break;
				default:
					optionCode = OptionCode.None;
					break;
			}																			

			// The Telnet object sees every command first. If its handler sends any option command
			// or sub-option, _noSubNegotiation becomes true and the default reply below is
			// skipped.
			_noSubNegotiation = false;
			_telnet.HandleCommand(new CommandEventArgs(command, optionCode, subOption));
			
			if ((_noSubNegotiation) || (optionCode == OptionCode.None))
			{
				return;
			}

			Option registry;			
			if (currentClientOption != null)
			{
				registry = currentClientOption;
			}
			else
			{
				registry = currentServerOption;
			}	
			
			// Unknown or disabled options are refused, with WONT for DO and DONT for WILL; DONT,
			// WONT and SB get no answer.
			if ((registry == null) || (registry.State == OptionState.Off))
			{			
				if (command == Command.Do)
				{
					SendOptionCommand(Command.Wont, optionCode);
				}
				else
				{
					if (command == Command.Will)
					{
						SendOptionCommand(Command.Dont, optionCode);
					}
				}
			}
			else
			{
				// A disable request is acknowledged if the option was on or had been requested on.
				// An event is raised if it was on or had been requested off, and in every case the
				// option ends Off.
				if ((command == Command.Dont) || (command == Command.Wont))
				{
					if ((registry.State == OptionState.On) ||
						(registry.OriginalState == OptionState.RequestOn))
					{					
						if (command == Command.Dont)
						{
							SendOptionCommand(Command.Wont, optionCode);
						}
						else
						{
							if (command == Command.Wont)
							{							
								SendOptionCommand(Command.Dont, optionCode);
							}
						}
					}
					if ((registry.state == OptionState.On) ||
						(registry.OriginalState == OptionState.RequestOff))
					{
						registry.state = OptionState.Off;
						if (command == Command.Dont)
						{
							_telnet.HandleClientOption(new OptionEventArgs(registry));
						}
						else
						{
							if (command == Command.Wont)
							{
								_telnet.HandleServerOption(new OptionEventArgs(registry));
							}
						}
					}
					registry.state = OptionState.Off;
				}
				else
				{
					// A reply to our own request switches the option on without answering; a
					// WindowSize option then sends its payload immediately.
					if (registry.State == OptionState.Waiting)
					{
						registry.state = OptionState.On;
						if (command == Command.Do)
						{
							_telnet.HandleClientOption(new OptionEventArgs(registry));
						}
						else
						{
							_telnet.HandleServerOption(new OptionEventArgs(registry));
						}
						if ((registry.Code == OptionCode.WindowSize) &&
							(registry.SubOption != null))
						{
							SendSubOption(registry.Code, registry.SubOption);
						}
					}
					else
					{
						// An option we allow but did not request is agreed to with WILL or DO and
						// then reported.
						if (registry.state == OptionState.Allow)
						{
							registry.state = OptionState.On;
							if (command == Command.Do)
							{							
								SendOptionCommand(Command.Will, optionCode);
							}
							else
							{
								if (command == Command.Will)
								{								
									SendOptionCommand(Command.Do, optionCode);
								}
							}						
							if (command == Command.Do)
							{
								_telnet.HandleClientOption(new OptionEventArgs(registry));
							}
							else
							{
								_telnet.HandleServerOption(new OptionEventArgs(registry));
							}
						}
						else
						{
							if ((registry.State == OptionState.On) && (command == Command.SB))
							{								
								if (registry.SubOption != null)
								{
									SendSubOption(registry.Code, registry.SubOption);
								}
							}
							else
							{
								// A repeated DO or WILL for an option that is already on is
								// ignored; any other combination is a protocol violation.
								if ((registry.State != OptionState.On) || ((command != Command.Do) && (command != Command.Will)))
								{
									throw new System.Net.ProtocolViolationException("Unexpected Option (" + registry.Code + ") and Command (" + command + ") received");
								}
							}
						}
					}
				}
			}
		}
		#endregion
		
		#region Public Methods
		/// <summary>
		/// Frames the data as 0xff 250, the code, the payload, then 0xff 240, which is five bytes
		/// more than the payload. It writes through base.Write rather than the Write below, so the
		/// framing 0xff bytes are not doubled.
		/// </summary>
		public byte[] SendSubOption(OptionCode Option, byte[] Negotiation)
		{
			_noSubNegotiation = true;
			
			byte[] Buffer = new byte[Negotiation.Length + 5];
			Buffer[0] = 0xff;
			Buffer[1] = 0xfa;
			Buffer[2] = (byte)Option;
			Array.Copy(Negotiation, 0, Buffer, 3, Negotiation.Length);
			Buffer[Negotiation.Length + 3] = 0xff;
			Buffer[Negotiation.Length + 4] = 0xf0;
			base.Write(Buffer, 0, Buffer.Length);
			return Buffer;
		}
		
		public byte[] SendOptionCommand(Command Cmd, OptionCode Option)
		{
			_noSubNegotiation = true;
			
			byte[] Buffer = new byte[3];
			Buffer[0] = 0xff;
			Buffer[1] = (byte)Cmd;
			Buffer[2] = (byte)Option;
			base.Write(Buffer, 0, 3);
			return Buffer;
		}
		
		public byte[] SendCommand(Command Cmd)
		{
			byte[] Buffer = new byte[2];
			Buffer[0] = 0xff;
			Buffer[1] = (byte)Cmd;
			base.Write(Buffer, 0, 2);
			return Buffer;
		}		
		
		/// <summary>
		/// Doubles every 0xff and, unless the client transmits binary, puts a NUL after any CR not
		/// followed by LF. For example, 'a' CR 'b' 0xff goes out as 'a' CR NUL 'b' 0xff 0xff, while
		/// CR LF passes unchanged.
		/// </summary>
		public override void Write(byte[] buffer, int offset, int count)
		{
			bool CheckPrevious = false;
			
			MemoryStream Outgoing = new MemoryStream();
			for (int i = offset; i < (offset + count); i++)
			{
				if (CheckPrevious)
				{
					if (buffer[i] != 10)
					{
						Outgoing.WriteByte(0);
					}
					CheckPrevious = false;
				}

				Outgoing.WriteByte(buffer[i]);
				if (buffer[i] == 0xff)
				{
					Outgoing.WriteByte(buffer[i]);
				}
				else
				{
					if ((!this.ClientOptions.TransmitBinary) && (buffer[i] == 13))
					{
						CheckPrevious = true;
					}
				}
			}
			
			// A CR that ends the buffer gets its NUL here, because the next buffer is never seen.
			if (CheckPrevious)
			{
				Outgoing.WriteByte(0);
			}

			_outStream.Write(Outgoing.GetBuffer(), 0, (int)Outgoing.Position);
		}
		#endregion
	}
}
