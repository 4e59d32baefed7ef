/*
 * Carries an optional user-state object; the parameterless constructor leaves it null.
 */
using System;

namespace Briderix.Common
{
  public partial class UserStateEventArgs : EventArgs
  {
    public UserStateEventArgs()
    {
      this.userState = null;
    }

    public UserStateEventArgs(object userState)
    {
      this.userState = userState;
    }
  }
}
