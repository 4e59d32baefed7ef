/*
 * Exception types for license failures, all derived from BriderixLicenseException. LicenseFailure
 * prefixes each message with the path returned by DeveloperLicense.FindDeveloperLicensePath, so
 * its two subclasses report format and verification errors against that file. The other two carry
 * a prefixed message without the path, and DeveloperLicenseLoadException also keeps the inner
 * exception.
 */
using System;

namespace Licensing
{
	internal abstract class LicenseFailure : Briderix.Common.BriderixLicenseException
	{
		internal LicenseFailure(string message)
			: base(DeveloperLicense.FindDeveloperLicensePath()+": "+message) { }
	}

	internal class MalformedLicenseException : LicenseFailure
	{
		internal MalformedLicenseException(string message)
			: base("The license is not in a proper format: "+message) { }
	}

	internal class UnverifiedLicenseException : LicenseFailure
	{
		internal UnverifiedLicenseException(string message)
			: base("The license could could not be verified: "+message) { }
	}

	internal class MissingLicenseFileException : Briderix.Common.BriderixLicenseException
	{
		internal MissingLicenseFileException(string message)
			: base("The license file could not be found: "+message) { }
	}

	internal class DeveloperLicenseLoadException : Briderix.Common.BriderixLicenseException
	{
		internal DeveloperLicenseLoadException(string message, Exception innerException)
			: base("The developer license file (' + filepath + ') could not be loaded. See the inner exception for more information.",innerException) { }
	}
}
