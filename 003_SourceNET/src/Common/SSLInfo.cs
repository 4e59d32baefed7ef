/*
 * SslInfo reports the negotiated parameters of an established SSL/TLS session held in a Windows
 * security context handle. The constructor queries the connection info from secur32 once, and the
 * algorithm and strength properties read from that snapshot. Each certificate property instead
 * queries the context afresh, reads the returned CERT_CONTEXT and copies its encoded bytes into a
 * new X509Certificate.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using Briderix.Support;

namespace Briderix.Common
{
	public class SslInfo
	{
		private SecPkgContext_ConnectionInfo _connectionInfo;
		private SecHandle _securityContext;

		[DllImport("secur32", EntryPoint="QueryContextAttributes")]
		private static extern uint QueryContextAttributes(
			ref SecHandle phContext,
			InitializeConstants ulAttribute,
			ref IntPtr pBuffer );
		/// <summary>
		/// Calls the pointer overload for this instance's context and returns the native status as
		/// CryptoAPIConstants, so callers can pass it to NativeResult.
		/// </summary>
		private CryptoAPIConstants QueryContextAttributes( InitializeConstants InitializeConstants, ref IntPtr intPtr )
		{
			return (CryptoAPIConstants)QueryContextAttributes( ref _securityContext, InitializeConstants, ref intPtr );
		}

		[DllImport("secur32", EntryPoint="QueryContextAttributes")]
		private static extern uint QueryContextAttributes(
			ref SecHandle phContext,
			InitializeConstants ulAttribute,
			ref SecPkgContext_ConnectionInfo pBuffer );

		/// <summary>
		/// The handle is stored in the field first because the native call takes it by ref; the
		/// connection-info overload then fills _connectionInfo in place.
		/// </summary>
		internal SslInfo( SecHandle securityContext )
		{
			_securityContext = securityContext;
			QueryContextAttributes( ref _securityContext, InitializeConstants.SECPKG_ATTR_CONNECTION_INFO, ref _connectionInfo );
		}

		public CipherAlgorithmType CipherAlgorithm
		{
			get { return _connectionInfo.CipherAlgorithm; }
		}

		public int CipherStrength
		{
			get { return _connectionInfo.CipherStrength; }
		}

		public HashAlgorithmType HashAlgorithm
		{
			get { return _connectionInfo.HashAlgorithm; }
		}

		public int HashStrength
		{
			get { return _connectionInfo.HashStrength; }
		}

		public ExchangeAlgorithmType KeyExchangeAlgorithm
		{
			get { return _connectionInfo.KeyExchangeAlgorithm; }
		}

		public int KeyExchangeStrength
		{
			get { return _connectionInfo.KeyExchangeStrength; }
		}

		public X509Certificate LocalCertificate
		{
			get
			{
				// The native call writes a pointer to a CERT_CONTEXT. Its cbCertEncoded bytes at
				// pbCertEncoded are the encoded certificate, and they are copied into managed
				// memory before being wrapped.
				IntPtr intPtrCertContext = IntPtr.Zero;
				NativeResult.ThrowLastWin32Error( QueryContextAttributes( InitializeConstants.SECPKG_ATTR_LOCAL_CERT_CONTEXT, ref intPtrCertContext ) );
				CERT_CONTEXT certContext = (CERT_CONTEXT)Marshal.PtrToStructure( intPtrCertContext, typeof(CERT_CONTEXT) );
				byte[] data = new byte[certContext.cbCertEncoded];
				Marshal.Copy( certContext.pbCertEncoded, data, 0, (int)certContext.cbCertEncoded );
				return new X509Certificate( data );
			}
		}

		public X509Certificate RemoteCertificate
		{
			get
			{
				IntPtr intPtrCertContext = IntPtr.Zero;
				// Follows the same steps as LocalCertificate, but for the peer's certificate.
				NativeResult.ThrowLastWin32Error( QueryContextAttributes( InitializeConstants.SECPKG_ATTR_REMOTE_CERT_CONTEXT, ref intPtrCertContext ) );
				CERT_CONTEXT certContext = (CERT_CONTEXT)Marshal.PtrToStructure( intPtrCertContext, typeof(CERT_CONTEXT) );
				byte[] data = new byte[certContext.cbCertEncoded];
				Marshal.Copy( certContext.pbCertEncoded, data, 0, (int)certContext.cbCertEncoded );
				return new X509Certificate( data );
			}
		}

		internal SecHandle SecurityContext
		{
			get { return _securityContext; }
		}

		public SslProtocols Protocol
		{
			get
			{
				// The server and client flags of each protocol map to the same value; any other
				// flag yields SslProtocols.None.
				switch ( _connectionInfo.Protocol )
				{
					case (SslProtocol.SP_PROT_SSL2_SERVER):
					case (SslProtocol.SP_PROT_SSL2_CLIENT):
						return SslProtocols.Ssl2;
					case (SslProtocol.SP_PROT_SSL3_SERVER):
					case (SslProtocol.SP_PROT_SSL3_CLIENT):
						return SslProtocols.Ssl3;
					case (SslProtocol.SP_PROT_TLS1_SERVER):
					case (SslProtocol.SP_PROT_TLS1_CLIENT):
						return SslProtocols.Tls;
					default:
						return SslProtocols.None;
				}
			}
		}
	}
}
