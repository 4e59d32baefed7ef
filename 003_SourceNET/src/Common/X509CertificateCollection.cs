using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Briderix.Common
{
	public class X509CertificateCollection : List<X509Certificate> {}

	/// <summary>
	/// The exception that is thrown when an authentication problem occurs.
	/// </summary>
	public class AuthenticationException : System.SystemException
	{
		internal AuthenticationException( string msg ) : base( msg )
		{
		}
	}

	/// <summary>
	/// The exception that is thrown when there is a failure to acquire a license.
	/// </summary>
	public class LicenseException : SystemException
	{
		private object instance;		
		private Type type;
		
		/// <summary>
		/// The message is built from literal text plus the type name.
		/// </summary>
		internal LicenseException( Type type ) : this( type, null, "LicExceptionTypeOnly" + ": " + type.FullName )
		{			
		}
		
		internal LicenseException( Type type, object instance ) : this( type, null, "LicExceptionTypeAndInstance" + ": " + type.FullName + " : " + instance.GetType().FullName )
		{
		}

		internal LicenseException( Type type, object instance, string message ) : base( message )
		{
			this.type = type;
			this.instance = instance;
			// Both constructors that store the instance set the same HResult, so callers can match
			// on it whatever the message.
			base.HResult = -2146232063;
		}
		
		internal LicenseException( Type type, object instance, string message, Exception innerException ) : base( message, innerException )
		{
			this.type = type;
			this.instance = instance;
			base.HResult = -2146232063;
		}
		
		public Type LicensedType
		{
			get { return this.type; }
		}
	}

	/// <summary>
	/// Used to generate and verify a chain of X509Certificates.
	/// </summary>
	public sealed class X509ChainPolicy
	{
		/// <summary>
		/// Specifies the routines to be used when determining if a certificate in the chain is revoked.
		/// </summary>
		public X509RevocationMode RevocationMode;
		/// <summary>
		/// Specifies which certificates should be checked.
		/// </summary>
		public X509RevocationFlag RevocationFlag;
	}
	
	/// <summary>
	/// Establishes a chain for the given certificate.
	/// </summary>
	public class X509Chain
	{
		/// <summary>
		/// Used to maintain the policies associated with the certificate being constructed/validated.
		/// </summary>
		public X509ChainPolicy ChainPolicy = new X509ChainPolicy();
		/// <summary>
		/// Returns an array of X509 error/information codes (<see cref="T:System.Security.Cryptography.X509Certificates.X509ChainStatus"/>), as produced by the certificate
		/// validation process.
		/// </summary>
		public X509ChainStatus[] ChainStatus = new X509ChainStatus[0];
		
		[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true)]		
		internal static extern void SetLastError( uint dwErrCode );
		
		/// <summary>
		/// Builds a chain of certificates for the given certificate.
		/// </summary>
		/// <param name="certificate">An X509Certificate object to base the certification chain off of.</param>
		/// <returns>Returns true if the chain is built, false if it could not be built.</returns>
		public bool Build( X509Certificate certificate )
		{
			System.Security.Cryptography.X509Certificates.X509Chain chain = new System.Security.Cryptography.X509Certificates.X509Chain();
			chain.ChainPolicy.RevocationMode = ChainPolicy.RevocationMode;
			chain.ChainPolicy.RevocationFlag = ChainPolicy.RevocationFlag;
			// The framework chain builder takes an X509Certificate2, so the certificate is
			// wrapped.
			bool built = chain.Build( new X509Certificate2( certificate ) );
			ChainStatus = chain.ChainStatus;
			return built;
		}
	}
}
