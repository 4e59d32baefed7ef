/*
 * Interop declarations shared by the certificate structures: the SSPI security buffer type codes,
 * and the CryptoAPI blob, algorithm, attribute, extension, public key and certificate-info
 * structures. Most of them pair a byte or element count with an IntPtr to native data.
 */
using System;
using System.Runtime.InteropServices;

namespace Briderix.Common
{
    /// <summary>
    /// These values match the SSPI SECBUFFER type codes, so they must keep their numbers.
    /// </summary>
    internal enum BufferType : int
    {
        SECBUFFER_EMPTY              =0,    
        SECBUFFER_DATA               =1,
        SECBUFFER_TOKEN               =2,
        SECBUFFER_PKG_PARAMS          =3,
        SECBUFFER_MISSING              =4, 
        SECBUFFER_EXTRA               =5,
        SECBUFFER_STREAM_TRAILER      =6,
        SECBUFFER_STREAM_HEADER       =7,
        SECBUFFER_NEGOTIATION_INFO    =8,
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CRYPT_ALGORITHM_IDENTIFIER
    {
        internal IntPtr pszObjId;
        internal CRYPTOAPI_BLOB Parameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CRYPT_ATTRIBUTE
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        byte[] pszObjId;
        uint cValue;
        IntPtr rgValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CERT_EXTENSION
    {
        internal IntPtr pszObjId;
        [MarshalAs(UnmanagedType.Bool)]
        internal uint fCritical;
        internal CRYPTOAPI_BLOB Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CRYPT_BIT_BLOB
    {
        internal uint cbData;
        internal IntPtr pbData;
        /// <summary>
        /// cUnusedBits gives how many low bits of the last byte are padding and not part of the
        /// value.
        /// </summary>
        internal uint cUnusedBits;
    }


    [StructLayout(LayoutKind.Sequential)]
    internal struct CRYPTOAPI_BLOB
    {
        internal uint cbData;
        internal IntPtr pbData;
    };

    [StructLayout(LayoutKind.Sequential)]
    internal struct CERT_NAME_BLOB
    {
        /// <summary>
        /// This has the same shape as CRYPTOAPI_BLOB, but the byte count is signed.
        /// </summary>
        internal int cbData;
        internal IntPtr pbData;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CERT_PUBLIC_KEY_INFO
    {
        internal CRYPT_ALGORITHM_IDENTIFIER Algorithm;
        internal CRYPT_BIT_BLOB PublicKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CERT_INFO
    {
        internal uint dwVersion;
        internal CRYPTOAPI_BLOB SerialNumber;
        internal CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
        internal CRYPTOAPI_BLOB Issuer;
        /// <summary>
        /// NotBefore and NotAfter are FILETIME values held as 64-bit integers.
        /// </summary>
        internal long NotBefore;
        internal long NotAfter;
        internal CRYPTOAPI_BLOB Subject;
        internal CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
        internal CRYPT_BIT_BLOB IssuerUniqueId;
        internal CRYPT_BIT_BLOB SubjectUniqueId;
        /// <summary>
        /// cExtension gives the number of CERT_EXTENSION entries that rgExtension points to.
        /// </summary>
        internal uint cExtension;
        internal IntPtr rgExtension;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CERT_ENHKEY_USAGE
    {
        internal uint cUsageIdentifier;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        internal byte[][] rgpszUsageIdentifier;
    }
}
