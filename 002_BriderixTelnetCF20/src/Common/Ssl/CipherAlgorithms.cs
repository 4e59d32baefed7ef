namespace Briderix.Common
{
	/// <summary>
	/// Provides SSL cipher algorithm types.
	/// </summary>
	public enum CipherAlgorithmType : int
	{		
		/// <summary>
		/// No cipher algorithm.
		/// </summary>
		None = 0,

		/// <summary>
		/// DES encryption.
		/// </summary>
		Des = 0x6601,

		/// <summary>
		/// RC2 encryption.
		/// </summary>
		Rc2 = 0x6602,

		/// <summary>
		/// Triple Data Encryption Standard (DES) encryption.
		/// </summary>
		TripleDes = 0x6603,
		
		/// <summary>
		/// AES 128 bit encryption. A 128 bit key is exchanged.
		/// </summary>
		Aes128 = 0x660e,
		
		/// <summary>
		/// AES 192 bit encryption. A 192 bit key is exchanged.
		/// </summary>
		Aes192 = 0x660f,
		
		/// <summary>
		/// AES 256 bit encryption. A 256 bit key is exchanged.
		/// </summary>
		Aes256 = 0x6610,
		
		/// <summary>
		/// AES encryption.
		/// </summary>
		Aes = 0x6611,
		
		/// <summary>
		/// RC4 encryption.
		/// </summary>
		Rc4 = 0x6801
	}
}
