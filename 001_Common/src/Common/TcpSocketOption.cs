/*
 * Extends the general socket settings with TCP flags (exclusive port use, disabling Nagle's
 * algorithm, inline urgent data) and a receive timeout, each a write-only property that stores
 * into a backing field. The expandable converter lets a designer edit these beneath the owning
 * component's SocketOption property.
 */
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Briderix.Common
{
  [TypeConverter(@"
      System.ComponentModel.ExpandableObjectConverter, System
    ")]
  public partial class TcpSocketOption : SocketOption
  {
    [DefaultValue(typeof(bool), "true"),
    Description("Gets or Sets a value that restricts the use of local ports to only one socket each.")]
    public bool ExclusiveAddressUse
    {
      set
      {
        exclusiveAddressUse = value;
      }
    }

    [DefaultValue(typeof(bool), "false"),
    Description("Gets or sets a value the disables the use of Nagle's algorithm so that data is sent immediately.")]
    public bool NoDelay
    {
      set
      {
        noDelay = value;
      }
    }

    [DefaultValue(typeof(bool), "false"),
    Description("Gets or sets a value that indicates whether out-of-band (urgent) data will be read as normal in-line data.")]
    public bool OutOfBandInline
    {
      set
      {
        outOfBandInline = value;
      }
    }

    /// <summary>
    /// Unlike the other settings here, it has no DefaultValue or Description attribute.
    /// </summary>
    public int ReceiveTimeout
    {
      set
      {
        receiveTimeout = value;
      }
    }
  }
}
