namespace Briderix.Common
{
	/// <summary>
	/// Provides how the revocation of a certificate is checked.
	/// </summary>
	public enum X509RevocationMode : int
	{
		/// <summary>
		/// The certificate is not checked for revocation.
		/// </summary>
		NoCheck = 0,

		/// <summary>
		/// The certificate is checked against an online revocation list.
		/// </summary>
		Online = 1
	}

	/// <summary>
	/// Provides which certificates of a chain are checked for revocation.
	/// </summary>
	public enum X509RevocationFlag : int
	{
		/// <summary>
		/// All certificates of the chain but the root are checked.
		/// </summary>
		ExcludeRoot = 2
	}
}
