/*
 * Rlogin terminal client built on PtyBase, so it inherits the text-box terminal property. It adds
 * a server port, a terminal type and speed string, its own host-name Connect, and Login with
 * either one name or separate local and remote names.
 */
using System.ComponentModel;
using Briderix.Common;

namespace Briderix.Telnet
{
  [Microsoft.CompactFramework.Design.DesktopCompatible(true)]
  public partial class Rlogin : PtyBase
  {
    public Rlogin() : base()
    {
    }

    public Rlogin(IContainer container) : base()
    {
    }

    [Description("Gets or sets the remote rlogin port to connect to."),
    DefaultValue(typeof(int), "513")]
    public int ServerPort
    {
      set
      {
        serverPort = value;
      }
    }

    /// <summary>
    /// The default shows the format: a terminal type, a slash, then a speed, so "vt320/19200" means
    /// type vt320 at speed 19200.
    /// </summary>
    [Description("TerminalType and Speed that will be sent to the host during login."),
    DefaultValue(typeof(string), "vt320/19200")]
    public string TerminalTypeSpeed
    {
      set
      {
        terminalTypeSpeed = value;
      }
    }

    /// <summary>
    /// Replaces only the string overload; connecting by endpoint or address array still uses
    /// TcpBase's methods.
    /// </summary>
    public override void Connect(string hostNameOrAddress)
    {
    }

    public void Login(string username)
    {
    }

    /// <summary>
    /// Unlike Login(username), this overload takes the local and remote account names separately.
    /// </summary>
    public void Login(string localUsername, string remoteUsername)
    {
    }

    public void Start(RloginThreadStart start, object state)
    {
    }
  }
}
