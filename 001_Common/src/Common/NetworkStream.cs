/*
 * Wraps a socket in a stream subtype that keeps a read timeout in its own field and closes through
 * the base stream.
 */
using System.Net.Sockets;

namespace Briderix.Common
{ 
  public partial class NetworkStream : System.Net.Sockets.NetworkStream
  {
    internal NetworkStream(Socket socket) : base(socket)
    {
    }

    public override int ReadTimeout
    {
      set
      {
        // Only stores the value; this setter does not pass it on to the base stream's ReadTimeout.
        readTimeout = value;
      }
    }

    public override void Close()
    {
      base.Close();
    }
  }
}
