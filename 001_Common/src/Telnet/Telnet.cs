/*
 * Telnet terminal client built on PtyBase. It keeps separate collections of client-side and
 * server-side options, designer settings for binary mode, echo, terminal type, window size and
 * port, and events for received commands and confirmed option changes. A Data object over
 * escapedData is locked and checked whenever the connection becomes Connected; a nonzero PCount
 * triggers OnData(null) before StateChanged is raised. On disconnect, both option collections are
 * cleared, so a later connection starts with empty collections.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using Briderix.Common;

namespace Briderix.Telnet
{
  [Microsoft.CompactFramework.Design.DesktopCompatible(true)]
  public partial class Telnet : PtyBase
  {
    /// <summary>
    /// Unlike the container constructor, this one does not assign data, and OnStateChanged locks on
    /// data, which must be non-null at that point.
    /// </summary>
    public Telnet() : base()
    {
    }

    public Telnet(IContainer container) : base()
    {
      // Built with offset 0 and count 0 over escapedData; OnStateChanged uses this object as its
      // lock and reads its PCount.
      data = new Data(escapedData, 0, 0);
    }

    [Description("Indicates that the 'Transmit-Binary' option should be negotiated for all data sent/received."),
    Category("Telnet Options")]
    public OptionState Binary
    {
      set
      {
      }
    }

    /// <summary>
    /// Options on the client side (WILL/WONT, per ClientOptionChanged); OnStateChanged empties this
    /// collection on disconnect.
    /// </summary>
    [Browsable(false)]
    public OptionCollection ClientOptions
    {
      get
      {
        return clientOptions;
      }
    }

    [Description("Indicates that the remote host should echo all Telnet data it receives back to the client."),
    Category("Telnet Options")]
    public OptionState Echo
    {
      set
      {
      }
    }

    /// <summary>
    /// Options on the server side (DO/DONT, per ServerOptionChanged); OnStateChanged also empties
    /// this collection on disconnect.
    /// </summary>
    [Browsable(false)]
    public OptionCollection ServerOptions
    {
      get
      {
        return serverOptions;
      }
    }

    [Description("Gets or sets the remote Telnet port to connect to."),
    DefaultValue(typeof(int), "23")]
    public int ServerPort
    {
      set
      {
        serverPort = value;
      }
    }

    [Description("Specifies the desired terminal type for server emulation purposes."),
    Category("Telnet Options"),
    DefaultValue(typeof(string), "tty")]
    public string TerminalType
    {
      set
      {
        terminalType = value;
      }
    }

    /// <summary>
    /// The Size default "80, 24" means width 80 and height 24.
    /// </summary>
    [Description("Specifies the desired window-size for the Telnet WindowSize option (normally 80x24)."),
    Category("Telnet Options"),
    DefaultValue(typeof(Size), "80, 24")]
    public Size WindowSize
    {
      set
      {
        windowSize = value;
      }
    }

    [Category("Telnet"),
    Description("Raised when a Telnet command is received.")]
    protected virtual void OnCommandReceived(CommandEventArgs e)
    {
    }

    [Category("Telnet"),
    Description("Raised when a Telnet command is received.")]
    public event CommandEventHandler CommandReceived
    {
      [Category("Telnet"),
      Description("Raised when a Telnet command is received.")]
      add
      {
      }
      [Category("Telnet"),
      Description("Raised when a Telnet command is received.")]
      remove
      {
      }
    }

    [Category("Telnet"),
    Description("Raised when a client Telnet option has changed state (WILL or WONT confirmed).")]
    protected virtual void OnClientOptionChanged(OptionEventArgs e)
    {
    }

    [Category("Telnet"),
    Description("Raised when a client Telnet option has changed state (WILL or WONT confirmed).")]
    public event OptionEventHandler ClientOptionChanged
    {
      [Category("Telnet"),
      Description("Raised when a client Telnet option has changed state (WILL or WONT confirmed).")]
      add
      {
      }
      [Category("Telnet"),
      Description("Raised when a client Telnet option has changed state (WILL or WONT confirmed).")]
      remove
      {
      }
    }

    [Category("Telnet"),
    Description("Raised when a server Telnet option has changed state (DO or DONT confirmed).")]
    protected virtual void OnServerOptionChanged(OptionEventArgs e)
    {
    }

    [Category("Telnet"),
    Description("Raised when a server Telnet option has changed state (DO or DONT confirmed).")]
    public event OptionEventHandler ServerOptionChanged
    {
      [Category("Telnet"),
      Description("Raised when a server Telnet option has changed state (DO or DONT confirmed).")]
      add
      {
      }
      [Category("Telnet"),
      Description("Raised when a server Telnet option has changed state (DO or DONT confirmed).")]
      remove
      {
      }
    }

    /// <summary>
    /// Only Connected and Disconnected reach base.OnStateChanged; any other state returns without
    /// raising StateChanged.
    /// </summary>
    protected override void OnStateChanged(EventArgs e)
    {
      if(state == ConnectionState.Connected)
      {
        // Locking a null data throws ArgumentNullException, so data must already exist; the lock
        // keeps PCount and the OnData call together under one lock.
        lock(data)
        {
          // OnData receives null rather than DataEventArgs, so every override in the chain must
          // handle a null argument.
          if(data.PCount > 0)
            OnData(null);
        }

        // Runs after the pending-data check, so StateChanged listeners are notified only after
        // OnData has been called for any pending bytes.
        base.OnStateChanged(e);
      }
      else if(state == ConnectionState.Disconnected)
      {
        // Cleared before base.OnStateChanged, so Disconnected listeners already see empty option
        // collections.
        clientOptions.Clear();
        serverOptions.Clear();
        base.OnStateChanged(e);
      }
    }

    public void Refresh()
    {
    }

    /// <summary>
    /// Starts a new thread for this client whose start method
    /// has been defined in the calling thread as 'start'. A parameter
    /// 'state' may optionally be passed to this new thread.
    /// </summary>   
    public void Start(TelnetThreadStart start, object state)
    {
    }
  }
}
