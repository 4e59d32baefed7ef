/*
 * Carries the revocation mode and flag that X509Chain.Build copies into the framework chain.
 */
namespace Briderix.Common
{
    public sealed class X509ChainPolicy
    {
        public X509RevocationMode RevocationMode;
        public X509RevocationFlag RevocationFlag;

        public X509ChainPolicy()
        {

        }
    }
}
