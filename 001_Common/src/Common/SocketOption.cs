/*
 * Holds socket tuning settings (local port range, buffer sizes and send timeout) as write-only
 * properties that store into backing fields. Designer attributes give each setting a reset
 * default, and the converter lets the property grid expand the object. Nothing here applies the
 * values to a socket.
 */
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Briderix.Common
{
  [TypeConverter(@"
      System.ComponentModel.ExpandableObjectConverter, System
    ")]
  public partial class SocketOption
  {
    /// <summary>
    /// Stored as a single int; nothing here interprets it as a lower and upper bound.
    /// </summary>
    [DefaultValue(typeof(int), "0"),
    Description("Gets or sets the local port range desired.")]
    public int LocalPortRange
    {
      set
      {
        localPortRange = value;
      }
    }

    [DefaultValue(typeof(int), "32768"),
    Description("The system buffer size cannot be changed on devices.")]
    public int ReceiveBufferSize
    {
      set
      {
        receiveBufferSize = value;
      }
    }

    [DefaultValue(typeof(int), "8192"),
    Description("The Write() method will not timeout on devices.")]
    public int SendBufferSize
    {
      set
      {
        sendBufferSize = value;
      }
    }

    [DefaultValue(typeof(int), "0"),
    Description("Devices will not timeout for sending operations.")]
    public int SendTimeout
    {
      set
      {
        sendTimeout = value;
      }
    }
  }
}
