/*
 * Reports details of an established SSPI security context through secur32's
 * QueryContextAttributes. The constructor queries connection info once and caches it. The cipher,
 * hash, key-exchange, strength and protocol properties all read that snapshot. The two certificate
 * properties instead query the context again on every get, check the status with
 * SchannelStream.ThrowIfError, and copy the encoded certificate out of the returned CERT_CONTEXT
 * into a new X509Certificate.
 */
namespace Briderix.Common
{
	using System;
	using System.Security.Cryptography.X509Certificates;
	using System.Runtime.InteropServices;

	public class SslInfo
	{
		#region Private Members
		SecPkgContext_ConnectionInfo m_ConnectionInfo;
		SecHandle m_SecurityContext;

		/// <summary>
		/// Two overloads of one native entry point: one fills a pointer and is used for certificate
		/// contexts, the other fills the connection-info struct in place.
		/// </summary>
		[DllImport("secur32")]
		static extern uint QueryContextAttributes(ref SecHandle phContext,
			InitializeConstants ulAttribute, ref IntPtr pBuffer);

		[DllImport("secur32")]
		static extern uint QueryContextAttributes(ref SecHandle phContext,
			InitializeConstants ulAttribute, ref SecPkgContext_ConnectionInfo pBuffer);

		CryptoAPIConstants QueryContextAttributes(InitializeConstants ulAttribute,
			ref IntPtr pBuffer)
		{
			return (CryptoAPIConstants) QueryContextAttributes(ref m_SecurityContext, ulAttribute,
				ref pBuffer);
		}
		#endregion		

		#region Constructors
		internal SslInfo(SecHandle securityContext)
		{
			m_SecurityContext = securityContext;
			QueryContextAttributes(ref m_SecurityContext,
				InitializeConstants.SECPKG_ATTR_CONNECTION_INFO,
				ref m_ConnectionInfo);
		}
		#endregion

		#region Public Properties

		public CipherAlgorithmType CipherAlgorithm
		{
			get { return m_ConnectionInfo.CipherAlgorithm; }
		}

		public int CipherStrength
		{
			get { return m_ConnectionInfo.CipherStrength; }
		}
	
		public HashAlgorithmType HashAlgorithm
		{
			get { return m_ConnectionInfo.HashAlgorithm; }
		}

		public int HashStrength
		{
			get { return m_ConnectionInfo.HashStrength; }
		}
	
		public ExchangeAlgorithmType KeyExchangeAlgorithm
		{
			get {return m_ConnectionInfo.KeyExchangeAlgorithm;}
		}

		public int KeyExchangeStrength
		{
			get { return m_ConnectionInfo.KeyExchangeStrength; }
		}
	
		public X509Certificate LocalCertificate
		{
			get {
				IntPtr pCertCntx = IntPtr.Zero;

                CryptoAPIConstants status = QueryContextAttributes(
					InitializeConstants.SECPKG_ATTR_LOCAL_CERT_CONTEXT,
					ref pCertCntx);
				Licensing.SchannelStream.ThrowIfError(status);
	
				// pCertCntx points at a native CERT_CONTEXT. Its cbCertEncoded length and
				// pbCertEncoded pointer locate the encoded certificate, which is copied into a
				// managed array before the X509Certificate is built.
				CERT_CONTEXT certCntx = (CERT_CONTEXT) Marshal.PtrToStructure(pCertCntx,
					typeof(CERT_CONTEXT));
				byte[] certBytes = new byte[certCntx.cbCertEncoded];
				Marshal.Copy(certCntx.pbCertEncoded, certBytes, 0, (int)certCntx.cbCertEncoded);

				return new X509Certificate(certBytes);
			}
		}
	
		public X509Certificate RemoteCertificate
		{
			get {
				IntPtr pCertCntx = IntPtr.Zero;

                CryptoAPIConstants status = QueryContextAttributes(
					InitializeConstants.SECPKG_ATTR_REMOTE_CERT_CONTEXT,
					ref pCertCntx);
				Licensing.SchannelStream.ThrowIfError(status);

				CERT_CONTEXT certCntx = (CERT_CONTEXT) Marshal.PtrToStructure(pCertCntx,
					typeof(CERT_CONTEXT));
				byte[] certBytes = new byte[certCntx.cbCertEncoded];
				Marshal.Copy(certCntx.pbCertEncoded, certBytes, 0, (int)certCntx.cbCertEncoded);

				return new X509Certificate(certBytes);
			}
		}

		internal SecHandle SecurityContext
		{
			get {return m_SecurityContext;}
		}

		public SslProtocols Protocol
		{
			get
			{
				// Server and client variants of each protocol map to the same value; for example,
				// SP_PROT_TLS1_CLIENT gives Tls. Any value not listed gives None.
				switch (m_ConnectionInfo.Protocol)
				{
					case SslProtocol.SP_PROT_SSL2_SERVER:
					case SslProtocol.SP_PROT_SSL2_CLIENT:
						return SslProtocols.Ssl2;
					case SslProtocol.SP_PROT_SSL3_SERVER:
					case SslProtocol.SP_PROT_SSL3_CLIENT:
						return SslProtocols.Ssl3;
					case SslProtocol.SP_PROT_TLS1_SERVER:
					case SslProtocol.SP_PROT_TLS1_CLIENT:
						return SslProtocols.Tls;
					default:
						return SslProtocols.None;
				}
			}
		}
		#endregion
	}
}
