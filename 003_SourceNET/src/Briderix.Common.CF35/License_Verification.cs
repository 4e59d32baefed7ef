/*
 * Defines the exceptions thrown by the licensing code and the holder of a license key string. A
 * public abstract base is the one type outside callers can catch. The internal subclasses cover
 * malformed, unverified, missing and unloadable licenses. LicenseInfo holds the key, and its type
 * also serves as the lookup key for saved licenses.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using Briderix.Support;

namespace Briderix.Common
{
    ///<summary>
    ///Abstract base class extended by all Briderix license exceptions.
    ///</summary>
    public abstract class BriderixLicenseException : System.Exception
    {
        /// <summary>
        /// Both constructors are internal, so only this assembly can derive from the class. Outside
        /// code can only catch it.
        /// </summary>
        internal BriderixLicenseException(string message) : base(message) { }
        internal BriderixLicenseException(string message, System.Exception innerException) : base(message, innerException) { }


    }
}
namespace Briderix.Support
{
    abstract class LicenseExceptionBase : Briderix.Common.BriderixLicenseException
    {
        /// <summary>
        /// Prefixes every malformed or unverified message with the text returned by
        /// EmbeddedLicense.fy() and a colon.
        /// </summary>
        internal LicenseExceptionBase(string message) : base(EmbeddedLicense.fy() + ": " + message) { }
    }
    class MalformedLicenseException : LicenseExceptionBase
    {
        internal MalformedLicenseException(string message) : base("The license is not in a proper format: " + message) { }
    }
    class UnverifiedLicenseException : LicenseExceptionBase
    {
        internal UnverifiedLicenseException(string message) : base("The license could could not be verified: " + message) { }
    }
    class MissingLicenseFileException : Briderix.Common.BriderixLicenseException
    {
        internal MissingLicenseFileException(string message) : base("The license file could not be found: " + message) { }
    }
    class DeveloperLicenseLoadException : Briderix.Common.BriderixLicenseException
    {
        internal DeveloperLicenseLoadException(string message, System.Exception inner) : base("The developer license file (' + filepath + ') could not be loaded. See the inner exception for more information.", inner) { }
    }


    /// <summary>
    /// typeof(LicenseInfo) is the key under which InitializeError saves the build-time key.
    /// ValidateRuntime looks the key up by this type's upper-cased assembly-qualified name.
    /// </summary>
    class LicenseInfo
        {
            protected string StoredLicenseKey;

            /// <summary>
            /// This form leaves StoredLicenseKey null, so LicenseKey and ToString return null.
            /// </summary>
            internal LicenseInfo() { }

        /// <summary>
        /// Constructor that takes a license key string. A null or empty key is rejected.
        /// </summary>
        /// <param name="licenseKey">The license key to be checked.</param>
            public LicenseInfo(string licenseKey)
            {
                if (licenseKey == null || licenseKey == "") throw new MalformedLicenseException("The license key can not be null or empty.");

                this.StoredLicenseKey = licenseKey;
                
            }

            public string LicenseKey { get { return StoredLicenseKey; } }

            /// <summary>
            /// Returns the license key string.
            /// </summary>
            /// <returns>The license key passed into the constructor.</returns>
            public override string ToString()
            {
                return LicenseKey;
            }
        }
    }
