/*
 * A SystemException subclass that carries only a message and can be created only inside this
 * assembly.
 */
namespace Briderix.Common
{
	using System;
	
	public class AuthenticationException : SystemException
	{
		internal AuthenticationException(String message) : base(message)
		{
		}
	}
}
