/*
 * Event argument types: UserStateEventArgs carries an optional caller-supplied state object, and
 * ComponentErrorEventArgs holds an exception that is read back through GetException.
 */
namespace Briderix.Common
{
   using System;
   public class UserStateEventArgs : EventArgs
   {
      public readonly object UserState;
      /// <summary>
      /// Leaves UserState null.
      /// </summary>
      public UserStateEventArgs() { }
      public UserStateEventArgs( object state ) {
         UserState = state;
      }
   }

   /// <summary>
   /// Defines the argument for use with the Error event.
   /// </summary>
   public class ComponentErrorEventArgs
   {
      Exception _exception;
      public ComponentErrorEventArgs( Exception exception ) {
         _exception = exception;
      }
      public Exception GetException() {
         return _exception;
      }
   }
}
