/*
 * Managed declarations of Windows CryptoAPI certificate-chain structures: the certificate and
 * chain contexts, the chain-building parameters, chain elements, simple chains, revocation and CRL
 * data, and certificate trust list data. Fields are laid out in declaration order so each struct
 * maps onto its native layout. Pointer fields are IntPtr, so sizes and offsets differ between
 * 32-bit and 64-bit processes. The nested blob, usage and algorithm types come from
 * CRYPTOAPI_BLOB, CERT_ENHKEY_USAGE and CRYPT_ALGORITHM_IDENTIFIER, declared alongside.
 * Reordering, adding or retyping any field shifts every later offset.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;


namespace Briderix.Common
{
    /// <summary>
    /// There is no StructLayout attribute here, but C# structs default to sequential layout, so
    /// this struct is laid out the same way as the attributed ones.
    /// </summary>
    internal struct CERT_CONTEXT
    {
        internal uint dwCertEncodingType;
        internal IntPtr pbCertEncoded;
        internal uint cbCertEncoded;
        internal IntPtr pCertInfo;
        internal IntPtr hCertStore;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CERT_USAGE_MATCH
    {
        /// <summary>
        /// dwType selects whether every listed usage identifier must match (AND) or any one of them
        /// is enough (OR).
        /// </summary>
        internal uint dwType;
        internal CERT_ENHKEY_USAGE Usage;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CERT_CHAIN_PARA
    {
        /// <summary>
        /// cbSize must be set to the marshalled size of this struct before it goes to a native
        /// chain call, because CryptoAPI uses it to tell which trailing fields are present.
        /// </summary>
        internal uint cbSize;
        internal CERT_USAGE_MATCH RequestedUsage;
        internal CERT_USAGE_MATCH RequestedIssuancePolicy;
        /// <summary>
        /// This is the time limit, in milliseconds, for URL retrieval during chain building.
        /// </summary>
        internal uint dwUrlRetrievalTimeout;
        internal uint fCheckRevocationFreshnessTime;
        internal uint dwRevocationFreshnessTime;
    }

    internal struct CERT_CHAIN_CONTEXT
    {
        internal uint cbSize;
        /// <summary>
        /// A single 64-bit field covers the two 32-bit words (error status and info status) of the
        /// native CERT_TRUST_STATUS.
        /// </summary>
        ulong TrustStatus;
        /// <summary>
        /// cChain gives the number of simple chains in rgpChain, which is an array of pointers.
        /// </summary>
        uint cChain;
        IntPtr rgpChain;
        uint cLowerQualityChainContext;
        IntPtr rgpLowerQualityChainContext;
        uint fHasRevocationFreshnessTime;
        uint dwRevocationFreshnessTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CERT_CHAIN_ELEMENT
    {
        uint cbSize;
        IntPtr pCertContext;
        ulong TrustStatus;
        IntPtr pRevocationInfo;
        IntPtr pIssuanceUsage;
        IntPtr pApplicationUsage;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        byte[] pwszExtendedErrorInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CERT_SIMPLE_CHAIN
    {
        uint cbSize;
        ulong TrustStatus;
        /// <summary>
        /// cElement gives the number of entries in rgpElement, an array of pointers to
        /// CERT_CHAIN_ELEMENT.
        /// </summary>
        uint cElement;
        IntPtr rgpElement;
        IntPtr pTrustListInfo;
        uint fHasRevocationFreshnessTime;
        uint dwRevocationFreshnessTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CERT_TRUST_LIST_INFO
    {
        uint cbSize;
        IntPtr pCtlEntry;
        IntPtr pCtlContext;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CERT_REVOCATION_INFO
    {
        uint cbSize;
        uint dwRevocationResult;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        byte[] pszRevocationOid;
        IntPtr pvOidSpecificInfo;
        uint fHasFreshnessTime;
        uint dwFreshnessTime;
        IntPtr pCrlInfo;//CERT_REVOCATION_CRL_INFO
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CERT_REVOCATION_CRL_INFO
    {
        uint cbSize;
        IntPtr pBaseCrlContext;
        IntPtr pDeltaCrlContext;
        IntPtr pCrlEntry;
        uint fDeltaCrlEntry;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CRL_CONTEXT
    {
        uint dwCertEncodingType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        byte[] pbCrlEncoded;
        uint cbCrlEncoded;
        IntPtr pCrlInfo;
        IntPtr hCertStore;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CRL_INFO
    {
        uint dwVersion;
        ulong SignatureAlgorithm;
        CRYPTOAPI_BLOB Issuer;
        /// <summary>
        /// ThisUpdate and NextUpdate hold FILETIME values, in 100-nanosecond ticks, as 64-bit
        /// integers.
        /// </summary>
        ulong ThisUpdate;
        ulong NextUpdate;
        /// <summary>
        /// Each count gives the length of the native array that the IntPtr after it points to.
        /// </summary>
        uint cCRLEntry;
        IntPtr rgCRLEntry;
        uint cExtension;
        IntPtr rgExtension;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CRL_ENTRY
    {
        CRYPTOAPI_BLOB SerialNumber;
        ulong RevocationDate;
        uint cExtension;
        IntPtr rgExtension;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CTL_ENTRY
    {
        CRYPTOAPI_BLOB SubjectIdentifier;
        uint cAttribute;
        IntPtr rgAttribute;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CTL_CONTEXT
    {
        uint dwMsgAndCertEncodingType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        byte[] pbCtlEncoded;
        uint cbCtlEncoded;
        IntPtr pCtlInfo;
        IntPtr hCertStore;
        IntPtr hCryptMsg;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        byte[] pbCtlContent;
        uint cbCtlContent;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CTL_INFO
    {
        uint dwVersion;
        CTL_USAGE SubjectUsage;
        CRYPTOAPI_BLOB ListIdentifier;
        CRYPTOAPI_BLOB SequenceNumber;
        ulong ThisUpdate;
        ulong NextUpdate;
        CRYPT_ALGORITHM_IDENTIFIER SubjectAlgorithm;
        uint cCTLEntry;
        IntPtr rgCTLEntry;
        uint cExtension;
        IntPtr rgExtension;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CTL_USAGE
    {
        uint cUsageIdentifier;
        byte[][] rgpszUsageIdentifier;
    }
}
