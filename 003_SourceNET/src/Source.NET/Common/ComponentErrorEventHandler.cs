/*
 * Wraps an exception so it can reach Error handlers; GetException returns it unchanged.
 */
using System;

namespace Briderix.Common
{
	public class ComponentErrorEventArgs
	{
		private	Exception		_Exception;

		public ComponentErrorEventArgs(Exception exception)
		{
			this._Exception	= exception;
		}
 
		public Exception GetException()
		{
			return this._Exception;
		}
	}
}
