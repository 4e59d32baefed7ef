namespace Briderix.Common
{
	/// <summary>
	/// Provides the SSL/TLS protocols, as Schannel's protocol bits.
	/// </summary>
	[System.Flags]
	public enum SslProtocols : int
	{
		/// <summary>
		/// No protocol.
		/// </summary>
		None = 0,

		/// <summary>
		/// SSL 2.0.
		/// </summary>
		Ssl2 = 0x000c,

		/// <summary>
		/// SSL 3.0.
		/// </summary>
		Ssl3 = 0x0030,

		/// <summary>
		/// TLS 1.0.
		/// </summary>
		Tls = 0x00c0,

		/// <summary>
		/// SSL 3.0 or TLS 1.0.
		/// </summary>
		Default = Ssl3 | Tls
	}
}
