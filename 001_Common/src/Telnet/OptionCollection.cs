/*
 * A list of Telnet options with its own Add, which AddRange calls once per element in array order.
 */
using System.Collections.Generic;

namespace Briderix.Telnet
{
  public class OptionCollection : List<Option>
  {
    public bool TransmitBinary
    {
      get;
    }

    /// <summary>
    /// Hides List&lt;Option&gt;.Add, so calls made through a List&lt;Option&gt; reference bypass
    /// this method.
    /// </summary>
    public void Add(Option option)
    {
    }

    public void AddRange(Option[] options)
    {
      // Calls this class's Add for each element; a null array throws when Length is read.
      for(int i=0; i<options.Length; ++i)
        this.Add(options[i]);
    }
  }
}
