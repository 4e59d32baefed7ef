namespace Briderix.Common
{
	/// <summary>
	/// Provides SSL exchange algorithm types.
	/// </summary>
	public enum ExchangeAlgorithmType : int
	{		
		/// <summary>
		/// No exchange algorithm.
		/// </summary>
		None = 0,

		/// <summary>
		/// RSA Key Exchange algorithm.
		/// </summary>
		RsaKeyX = 0xa400,
		
		/// <summary>
		/// Diffie-Hellman exchange algorithm.
		/// </summary>
		DiffieHellman = 0xaa02,
		
		/// <summary>
		/// RSA Signature exchange algorithm.
		/// </summary>
		RsaSign = 0x2400
	}

}
