/*
 * Rsh client on the TCP base. It has a server port, its own host-name Connect, and Execute taking
 * either one username or separate local and remote usernames plus the command.
 */
using System.ComponentModel;
using Briderix.Common;

namespace Briderix.Telnet
{
  [Microsoft.CompactFramework.Design.DesktopCompatible(true)]
  public partial class Rsh : TcpBase
  {
    public Rsh() : base()
    {
    }

    public Rsh(IContainer container) : base()
    {
    }

    [Description("Gets or sets the remote rsh port to connect to."),
    DefaultValue(typeof(int), "514")]
    public int ServerPort
    {
      set
      {
        serverPort = value;
      }
    }

    /// <summary>
    /// Overrides only the virtual string overload; the endpoint and address-array Connect calls go
    /// through TcpBase's non-virtual methods.
    /// </summary>
    public override void Connect(string hostNameOrAddress)
    {
    }

    public void Execute(string username, string command)
    {
    }

    /// <summary>
    /// Separate local and remote names, where Execute(username, command) takes a single name.
    /// </summary>
    public void Execute(string localUsername, string remoteUsername, string command)
    {
    }

    public void Start(RshThreadStart start, object state)
    {
    }
  }
}
