/*
 * Holds one license key string. The public constructor rejects a null or empty key with
 * MalformedLicenseException, while the internal one leaves the key null.
 */
using System;
using Briderix.Common;

namespace Licensing
{
	internal class LicenseKeyInfo
	{
		protected string licenseKey;

		internal LicenseKeyInfo()
		{
		}

		public LicenseKeyInfo(string licenseKey)
		{
			if (String.IsNullOrEmpty(licenseKey))
				throw new MalformedLicenseException("The license key can not be null or empty.");

			this.licenseKey = licenseKey;
		}

		public string LicenseKey
		{
			get { return licenseKey; }
		}

		public override string ToString()
		{
			return LicenseKey;
		}
	}
}
