namespace Briderix.Common
{
    /// <summary>
    /// <para>This is a required class to use the Briderix Components.</para>
    /// <para>This class provides access to the internal functionality of the components.  In order to use the component,
    /// this class needs to be included and must be accessible to the components.</para>
    /// </summary>
    /// <remarks>This class is for use by the components.  It should not be modified.</remarks>
    class LicenseAccessProvider
    {
        /// <summary>
        /// Get the internal dll contract version
        /// </summary>
        /// <returns></returns>
        internal static int GetContractVersion()
        {
            // Always 3; callers get no other contract version from this class.
            return 3;
        }

        internal static string GetDeveloperLicense()
        {
            try
            {
                // Returns the full path of a developer license file that loaded and verified; any
                // failure, including no file being found, yields null.
                return new Licensing.DeveloperLicense(System.Reflection.Assembly.GetExecutingAssembly()).FullName;
            }
            catch
            {
                return null;
            }
        }

        internal static uint GenerateActivationCode(string productLicense)
        {
            try
            {
                // Constructed only to validate the key: an invalid key throws here, so the method
                // returns 0 instead of the machine seed.
                new Licensing.ProductLicense(productLicense);
                return Licensing.LicenseValidator.GetMachineSeed();
            }
            catch
            {
                return 0;
            }
        }
    }
}
