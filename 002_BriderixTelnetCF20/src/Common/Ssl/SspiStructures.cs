namespace Briderix.Common
{
#region SSPI
   using System;
   using System.Runtime.InteropServices;

   // The SecHandle structure is the handle of a credential or a security context (sspi.h).
   [StructLayout(LayoutKind.Sequential)]
   internal struct SecHandle
   {
      /// <summary>
      /// Both halves are pointer-sized, so the handle is 8 bytes in a 32-bit process and 16 in a
      /// 64-bit one.
      /// </summary>
      internal IntPtr dwLower;
      internal IntPtr dwUpper;
   }

   // The SCHANNEL_CRED structure contains the data for an Schannel credential (schannel.h).
   [StructLayout(LayoutKind.Sequential)]
   internal struct SCHANNEL_CRED
   {
      internal uint dwVersion;
      internal uint cCreds;
      internal IntPtr paCred;
      internal IntPtr hRootStore;
      internal uint cMappers;
      internal IntPtr aphMappers;
      internal uint cSupportedAlgs;
      internal IntPtr palgSupportedAlgs;
      /// <summary>
      /// Takes SslProtocols directly, which is why that enum holds Schannel protocol bits. Ssl2
      /// 0x0c is SP_PROT_SSL2_SERVER 0x04 | SP_PROT_SSL2_CLIENT 0x08.
      /// </summary>
      internal SslProtocols grbitEnabledProtocols;
      internal uint dwMinimumCipherStrength;
      internal uint dwMaximumCipherStrength;
      internal uint dwSessionLifespan;
      internal uint dwFlags;
      internal uint dwCredFormat;
   }

   // The SecPkgContext_StreamSizes structure holds the sizes of the parts of a stream message (sspi.h).
   [StructLayout(LayoutKind.Sequential)]
   internal struct SecPkgContext_StreamSizes
   {
      /// <summary>
      /// cbHeader and cbTrailer are the bytes Schannel adds before and after each encrypted record;
      /// cbMaximumMessage caps the plaintext per record.
      /// </summary>
      internal int cbHeader;
      internal int cbTrailer;
      internal int cbMaximumMessage;
      internal int cBuffers;
      internal int cbBlockSize;
   }

   // The SecPkgContext_IssuerListInfoEx structure holds the trusted issuers that the server names (schannel.h).
   [StructLayout(LayoutKind.Sequential)]
   internal struct SecPkgContext_IssuerListInfoEx
   {
      internal IntPtr paIssuers;
      internal uint cIssuers;
   }

   // The SecPkgContext_ConnectionInfo structure holds the protocol and algorithms of a connection (schannel.h).
   [StructLayout(LayoutKind.Sequential)]
   internal struct SecPkgContext_ConnectionInfo
   {
      internal SslProtocol Protocol;
      internal CipherAlgorithmType CipherAlgorithm;
      internal int CipherStrength;
      internal HashAlgorithmType HashAlgorithm;
      internal int HashStrength;
      internal ExchangeAlgorithmType KeyExchangeAlgorithm;
      internal int KeyExchangeStrength;
   }

   // The context requirements (ISC_REQ_*) and the context attributes to query (SECPKG_ATTR_*) (sspi.h, schannel.h).
   internal enum InitializeConstants : int
   {
      /// <summary>
      /// ISC_REQ_* values are flags ORed into the context requirements. SECPKG_ATTR_* values are
      /// single attribute ids for queries and must not be combined with them.
      /// </summary>
      ISC_REQ_MUTUAL_AUTH = 0x00000002,
      ISC_REQ_REPLAY_DETECT = 0x00000004,
      ISC_REQ_SEQUENCE_DETECT = 0x00000008,
      ISC_REQ_CONFIDENTIALITY = 0x00000010,
      /// <summary>
      /// With this flag SSPI allocates the output buffers, which are released with
      /// FreeContextBuffer.
      /// </summary>
      ISC_REQ_ALLOCATE_MEMORY = 0x00000100,
      ISC_REQ_EXTENDED_ERROR = 0x00004000,
      ISC_REQ_STREAM = 0x00008000,
      SECPKG_ATTR_STREAM_SIZES = 0x04,
      SECPKG_ATTR_REMOTE_CERT_CONTEXT = 0x53,
      SECPKG_ATTR_LOCAL_CERT_CONTEXT = 0x54,
      SECPKG_ATTR_ISSUER_LIST_EX = 0x59,
      SECPKG_ATTR_CONNECTION_INFO = 0x5a
   }

   // The protocols of SecPkgContext_ConnectionInfo.dwProtocol (schannel.h).
   internal enum SslProtocol : int
   {
      /// <summary>
      /// Each version has separate client and server bits; SslProtocols combines both.
      /// </summary>
      SP_PROT_SSL2_SERVER = 0x00000004,
      SP_PROT_SSL2_CLIENT = 0x00000008,
      SP_PROT_SSL3_SERVER = 0x00000010,
      SP_PROT_SSL3_CLIENT = 0x00000020,
      SP_PROT_TLS1_SERVER = 0x00000040,
      SP_PROT_TLS1_CLIENT = 0x00000080
   }
#endregion
}
