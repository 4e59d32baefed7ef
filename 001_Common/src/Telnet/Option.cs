/*
 * Represents one Telnet option: its code, its negotiation state and optional sub-option bytes. It
 * can be built from parts or parsed from a received byte sequence whose first byte is a
 * negotiation command and whose second is the option code. Reset returns the state to None.
 */
using System.ComponentModel;

namespace Briderix.Telnet
{
  public partial class Option
  {
    public Option()
    {
    }

    public Option(OptionCode code)
    {
    }

    public Option(OptionCode code, OptionState state)
    {
    }

    public Option(OptionCode code, byte[] subOption)
    {
    }

    public Option(OptionCode code, byte[] subOption, OptionState state)
    {
    }

    /// <summary>
    /// Reads buffer[offset] and buffer[offset + 1] without consulting count, so at least two bytes
    /// must exist from offset or an IndexOutOfRangeException results.
    /// </summary>
    public Option(byte[] buffer, int offset, int count)
    {
      // For example, the bytes WILL then Echo give state WILL and code Echo; a first byte other
      // than DO, DONT, WILL or WONT matches no case and leaves state unchanged.
      switch(buffer[offset])
      {
        case (byte)Command.DO: state = OptionState.DO; break;
        case (byte)Command.DONT: state = OptionState.DONT; break;
        case (byte)Command.WILL: state = OptionState.WILL; break;
        case (byte)Command.WONT: state = OptionState.WONT; break;
      }

      // An option byte outside the eleven listed codes leaves code unchanged instead of storing
      // the raw value.
      switch(buffer[offset + 1])
      {
        case (byte)OptionCode.Binary: code = OptionCode.Binary; break;
        case (byte)OptionCode.Echo: code = OptionCode.Echo; break;
        case (byte)OptionCode.Gmcp: code = OptionCode.Gmcp; break;
        case (byte)OptionCode.NewEnv: code = OptionCode.NewEnv; break;
        case (byte)OptionCode.Status: code = OptionCode.Status; break;
        case (byte)OptionCode.TerminalType: code = OptionCode.TerminalType; break;
        case (byte)OptionCode.TerminalLocationNumber: code = OptionCode.TerminalLocationNumber; break;
        case (byte)OptionCode.TerminalSpeed: code = OptionCode.TerminalSpeed; break;
        case (byte)OptionCode.TimingMark: code = OptionCode.TimingMark; break;
        case (byte)OptionCode.TransmitBinary: code = OptionCode.TransmitBinary; break;
        case (byte)OptionCode.WindowSize: code = OptionCode.WindowSize; break;
      }
    }

    public OptionCode Code
    {
      set
      {
        code = value;
      }
    }

    [DefaultValue(typeof(byte[]), "null")]
    public byte[] SubOption
    {
      set
      {
        subOption = value;
      }
    }

    public OptionState State
    {
      set
      {
        state = value;
      }
    }

    /// <summary>
    /// Only the state is cleared; the code and sub-option keep their values.
    /// </summary>
    public void Reset()
    {
      state = OptionState.None;
    }
  }
}
