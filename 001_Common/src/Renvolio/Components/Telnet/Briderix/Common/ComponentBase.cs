/*
 * Base component for routing errors and arbitrary user state to listeners, with a Windows Forms
 * control kept as the target for moving notifications onto the UI thread. Marshal(Exception) pairs
 * with the Error event and OnError, and Marshal(object) pairs with UserState and OnUserState, as
 * their attributes describe. SocketBase derives from it, and through it so do TcpBase, PtyBase,
 * Rexec, Rsh, Rlogin and Telnet, so every connection class shares these events.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Windows.Forms;

namespace Briderix.Common
{
  public partial class ComponentBase : Component
  {
    /// <summary>
    /// The designer default is null; the setter stores whatever control it is given.
    /// </summary>
    [Category("Marshaling Data"),
    DefaultValue(typeof(object), "null"),
    Description("The object used to marshal data to the UI thread.")]
    public Control SynchronizingObject
    {
      set
      {
        synchronizingObject = value;
      }
    }

    /// <summary>
    /// Virtual so a subclass can handle errors before, or instead of, the Error event.
    /// </summary>
    [Category("Marshaling Data"),
    Description("Raised when an unhandled Exception is thrown or Marshal(Exception) is called.")]
    protected virtual void OnError(ComponentErrorEventArgs e)
    {
    }

    [Category("Marshaling Data"),
    Description("Raised when an unhandled Exception is thrown or Marshal(Exception) is called.")]
    public event ComponentErrorEventHandler Error
    {
      [Category("Marshaling Data"),
      Description("Raised when an unhandled Exception is thrown or Marshal(Exception) is called.")]
      add
      {
      }
      [Category("Marshaling Data"),
      Description("Raised when an unhandled Exception is thrown or Marshal(Exception) is called.")]
      remove
      {
      }
    }

    /// <summary>
    /// Virtual so a subclass can intercept user-state notifications.
    /// </summary>
    [Category("Marshaling Data"),
    Description("Raised when the Marshal method has been used to marshal user data or state information to the UI thread.")]
    protected virtual void OnUserState(UserStateEventArgs e)
    {
    }

    [Category("Marshaling Data"),
    Description("Raised when the Marshal method has been used to marshal user data or state information to the UI thread.")]
    public event UserStateEventHandler UserState
    {
      [Category("Marshaling Data"),
      Description("Raised when the Marshal method has been used to marshal user data or state information to the UI thread.")]
      add
      {
      }
      [Category("Marshaling Data"),
      Description("Raised when the Marshal method has been used to marshal user data or state information to the UI thread.")]
      remove
      {
      }
    }

    /// <summary>
    /// The exception passed here is what ComponentErrorEventArgs is constructed from.
    /// </summary>
    public void Marshal(Exception exception)
    {
    }

    /// <summary>
    /// Accepts any object, including null, as the state to hand to UserState listeners.
    /// </summary>
    public void Marshal(object userState)
    {
    }
  }
}
