/*
 * Declares command and option event signatures, plus one thread-start signature per client type
 * that receives the client instance and a caller-supplied state object.
 */
using Briderix.Common;

namespace Briderix.Telnet
{
  public delegate void CommandEventHandler(object sender, CommandEventArgs e);
  public delegate void OptionEventHandler(object sender, OptionEventArgs e);
  public delegate void RexecThreadStart(Rexec client, object state);
  public delegate void RloginThreadStart(Rlogin client, object state);
  public delegate void RshThreadStart(Rsh client, object state);
  public delegate void TelnetThreadStart(Telnet client, object state);
}
