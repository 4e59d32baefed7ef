namespace Briderix.Common
{
	/// <summary>
	/// Provides the SSL policy errors found in a remote certificate.
	/// </summary>
	[System.Flags]
	public enum SslPolicyErrors : int
	{
		/// <summary>
		/// No SSL policy errors.
		/// </summary>
		None = 0,

		/// <summary>
		/// The remote certificate is not available.
		/// </summary>
		RemoteCertificateNotAvailable = 1,

		/// <summary>
		/// The remote certificate name does not match the target host.
		/// </summary>
		RemoteCertificateNameMismatch = 2,

		/// <summary>
		/// The certificate chain of the remote certificate has errors.
		/// </summary>
		RemoteCertificateChainErrors = 4
	}
}
