/*
 * Adds the underlying socket to the base component as a read-only property hidden from the
 * designer, for the TCP classes built on it.
 */
using System.ComponentModel;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Windows.Forms;

namespace Briderix.Common
{
  public partial class SocketBase : Briderix.Common.ComponentBase
  {
    [Browsable(false), ReadOnly(true)]
    public Socket Socket
    {
      get
      {
        return socket;
      }
    }
  }
}
