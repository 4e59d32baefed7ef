/*
 * Rexec client on the TCP base: it sets the server port, executes a command given a username and
 * password, and offers a Start that takes a delegate typed for this client plus a state object.
 */
using System.ComponentModel;
using Briderix.Common;

namespace Briderix.Telnet
{
  [Microsoft.CompactFramework.Design.DesktopCompatible(true)]
  public partial class Rexec : TcpBase
  {
    public Rexec() : base()
    {
    }

    public Rexec(IContainer container) : base()
    {
    }

    /// <summary>
    /// The designer default is 512; the setter stores any int.
    /// </summary>
    [Description("Gets or sets the remote rexec port to connect to."),
    DefaultValue(typeof(int), "512")]
    public int ServerPort
    {
      set
      {
        serverPort = value;
      }
    }

    public void Execute(string username, string password, string command)
    {
    }

    public void Start(RexecThreadStart start, object state)
    {
    }
  }
}
