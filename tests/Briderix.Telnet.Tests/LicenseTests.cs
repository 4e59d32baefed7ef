using System;
using System.IO;
using Licensing;
using Xunit;

namespace Briderix.Telnet.Tests
{
	public class LicenseTests
	{
		[Fact]
		public void ComponentIsRefusedWithoutATestOpeningTheCheck()
		{
			LicenseValidator.TrialNoticeShown = false;

			Assert.ThrowsAny<Exception>(() => new Telnet());
		}

		[Fact]
		public void ProductLicenseRefusesBadKeys()
		{
			Version version = typeof(Telnet).Assembly.GetName().Version;
			string product = LicenseValidator.GetBuildConfiguration();
			string current = version.Major + "." + version.Minor;

			Assert.Throws<MalformedLicenseException>(() => new ProductLicense(null));
			Assert.Throws<MalformedLicenseException>(() => new ProductLicense(""));
			Assert.Throws<MalformedLicenseException>(() => new ProductLicense(product + "-" + current + "-1"));
			Assert.Contains("another product", Assert.Throws<UnverifiedLicenseException>(() => new ProductLicense("Other-" + current + "-1-000000")).Message);
			Assert.Contains("another version", Assert.Throws<UnverifiedLicenseException>(() => new ProductLicense(product + "-" + (version.Major + 1) + ".0-1-000000")).Message);
			Assert.Contains("is invalid", Assert.Throws<UnverifiedLicenseException>(() => new ProductLicense(product + "-" + current + "-1-zzzzzz")).Message);
		}

		[Fact]
		public void MalformedLicenseResourceIsRefused()
		{
			LicenseReader reader = new LicenseReader(new MemoryStream(new byte[] { 0, 1, 0, 0, 0, 255 }));

			Assert.Throws<Briderix.Common.LicenseException>(() => reader.ReadLicense(this));
		}
	}
}
