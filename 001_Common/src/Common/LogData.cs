/*
 * Data subtype for log payloads; its constructor implicitly chains to Data(), so it starts empty
 * with ASCII encoding.
 */
namespace Briderix.Common
{
  public class LogData : Data
  {
    public LogData()
    {
    }
  }
}
