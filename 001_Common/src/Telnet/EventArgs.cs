/*
 * Event arguments for Telnet traffic: a received command with its option code and sub-option
 * bytes, and an option whose state changed. Each property returns its backing field.
 */
using System;
using Briderix.Common;

namespace Briderix.Telnet
{
  public partial class CommandEventArgs : EventArgs
  {
    public Command Command
    {
      get
      {
        return command;
      }
    }

    public OptionCode OptionCode
    {
      get
      {
        return optionCode;
      }
    }

    public byte[] SubOption
    {
      get
      {
        return subOption;
      }
    }
  }

  public partial class OptionEventArgs : EventArgs
  {
    public Option Option
    {
      get
      {
        return option;
      }
    }
  }
}
