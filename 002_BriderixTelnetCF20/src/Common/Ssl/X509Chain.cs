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
            return true;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern void SetLastError(uint code);
    }
}
