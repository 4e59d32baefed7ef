/*
 * Event arguments carrying one state object, which is null when the parameterless constructor is
 * used.
 */
using System;

namespace Briderix.Common
{
	public class UserStateEventArgs : EventArgs
	{
		public	readonly object UserState;

		public UserStateEventArgs()
		{
		}
		
		public UserStateEventArgs(object state)
		{
			this.UserState	= state;
		}
	}
}
