namespace Briderix.Common
{
	/// <summary>
	/// Provides the type of proxy server to connect through.
	/// </summary>
	public enum ProxyType : int
	{
		/// <summary>
		/// No proxy server.
		/// </summary>
		None = 0,

		/// <summary>
		/// A SOCKS4 proxy server.
		/// </summary>
		Socks4 = 1,

		/// <summary>
		/// A SOCKS5 proxy server.
		/// </summary>
		Socks5 = 2,

		/// <summary>
		/// An HTTP proxy server, which is sent a CONNECT request.
		/// </summary>
		HttpConnect = 3
	}
}
