/*
 * Holds a byte buffer with an encoding, offset and length, plus an event-argument type built from
 * such a buffer and a caller's user-state object.
 */
using System.Text;

namespace Briderix.Common
{
  public class DataEventArgs : UserStateEventArgs
  {
    public DataEventArgs(Data data, object userState)
    {
    }
  }

  public partial class Data
  {
    /// <summary>
    /// Defaults to ASCII encoding.
    /// </summary>
    public Data()
    {
      // An empty array rather than null, so a new Data has a real zero-length buffer, with length
      // and offset both zero.
      data = new byte[0];
      encoding = Encoding.ASCII;
      length = 0;
      offset = 0;
    }

    public Data(byte[] buffer, int offset, int count)
    {
    }

    public Data(byte[] buffer, int offset, int count, Encoding encoding)
    {
    }
  }
}
