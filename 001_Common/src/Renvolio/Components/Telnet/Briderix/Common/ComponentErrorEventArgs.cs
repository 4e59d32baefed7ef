/*
 * Error-event argument built from an exception; unlike the other argument types here, it has no
 * EventArgs base.
 */
using System;

namespace Briderix.Common
{
  public class ComponentErrorEventArgs
  {
    public ComponentErrorEventArgs(Exception exception)
    {
    }
  }
}
