using System;
using Briderix.Telnet;

namespace Briderix.Common
{
	/// <summary>
	/// Represents the exception that is thrown when the <see cref="Telnet"/> class fails due to licensing problems.
	/// </summary>
	public abstract class BriderixLicenseException : Exception
	{
		/// <summary>
		/// Constructors are internal, so only this assembly can derive from or raise this
		/// exception.
		/// </summary>
		internal BriderixLicenseException(string message)
			: base(message) { }

		internal BriderixLicenseException(string message, Exception aException)
			: base(message,aException) { }
	}
}
