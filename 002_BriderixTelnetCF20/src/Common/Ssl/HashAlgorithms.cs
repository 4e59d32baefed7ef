namespace Briderix.Common
{
	/// <summary>
	/// Provides SSL hash algorithm types.
	/// </summary>
	public enum HashAlgorithmType : int
	{
		/// <summary>
		/// No hash algorithm.
		/// </summary>
		None = 0,

		/// <summary>
		/// Message Digest 5 (MD5) hash algorithm.
		/// </summary>
		Md5 = 0x8003,

		/// <summary>
		/// Secure Hash Algorithm (SHA1).
		/// </summary>
		Sha1 = 0x8004
	}
}
