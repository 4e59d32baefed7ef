/*
 * Builds a certificate chain by delegating to the framework X509Chain. Build copies only the
 * revocation mode and flag from ChainPolicy and wraps the certificate in an X509Certificate2. It
 * stores the framework's status array in ChainStatus before returning whether the build succeeded.
 */
namespace Briderix.Common
{
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Runtime.InteropServices;

    public class X509Chain
    {
        public X509ChainPolicy ChainPolicy = new X509ChainPolicy();
        public X509ChainStatus[] ChainStatus = new X509ChainStatus[0];

        public bool Build(X509Certificate certificate)
        {
            System.Security.Cryptography.X509Certificates.X509Chain chain = new System.Security.Cryptography.X509Certificates.X509Chain();
            // These enums are cast by numeric value, so this policy's members must keep the
            // framework's numbering.
            chain.ChainPolicy.RevocationMode = (System.Security.Cryptography.X509Certificates.X509RevocationMode)ChainPolicy.RevocationMode;
            chain.ChainPolicy.RevocationFlag = (System.Security.Cryptography.X509Certificates.X509RevocationFlag)ChainPolicy.RevocationFlag;
            bool built = chain.Build(new X509Certificate2(certificate));
            ChainStatus = chain.ChainStatus;
            return built;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern void SetLastError(uint code);
    }
}
