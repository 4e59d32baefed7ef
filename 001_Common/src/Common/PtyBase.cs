/*
 * Adds a text-box property for terminal use on top of the TCP component and overrides its data and
 * state-change hooks.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Briderix.Common
{
  public partial class PtyBase : TcpBase
  {
    [DefaultValue(typeof(object), "null"),
    Description("Provides automatic terminal support to and from the control provided.")]
    public TextBoxBase Pty
    {
      set
      {
        pty = value;
      }
    }

    /// <summary>
    /// Telnet.OnStateChanged calls OnData(null), so any body here must accept a null argument.
    /// </summary>
    protected override void OnData(DataEventArgs e)
    {
    }

    protected override void OnStateChanged(EventArgs e)
    {
    }
  }
}
