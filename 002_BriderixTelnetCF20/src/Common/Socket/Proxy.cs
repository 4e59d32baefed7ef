/*
 * Holds proxy connection settings as plain properties. Only Type has logic: it picks a default
 * port when none was chosen.
 */
namespace Briderix.Common
{
	using System;
	using System.Net.Sockets;

	public class Proxy
	{
		#region Private Members
		/// <summary>
		/// 0 means no port has been chosen yet; Type's setter relies on this to decide whether to
		/// apply a default.
		/// </summary>
		private int _Port = 0;
		private AddressFamily _AddressFamily = AddressFamily.InterNetwork;
		private string _HostNameOrAddress = string.Empty;
		private string _Password = string.Empty;
		private ProxyType _Type;
		private string _Username = string.Empty;
		#endregion

		#region Constructors
		internal Proxy()
		{			
		}
		#endregion

		#region Public Properties
		public AddressFamily AddressFamily
		{
			get { return this._AddressFamily; }
			set { this._AddressFamily = value; }
		}

		public string HostNameOrAddress
		{
			get { return this._HostNameOrAddress; }
			set { this._HostNameOrAddress = value; }
		}

		public string Password
		{
			get { return this._Password; }
			set { this._Password = value; }
		}

		public int Port
		{
			get { return this._Port; }
			set { this._Port = value; }
		}

		/// <summary>
		/// None clears the port. Socks4 and Socks5 default to 1080 and HttpConnect to 8080, but
		/// only while the port is still 0. For example, Port=3128 followed by Type=HttpConnect
		/// keeps 3128, while Type=None resets it to 0. Setting Port after Type always wins.
		/// </summary>
		public ProxyType Type
		{
			get { return this._Type; }
			set 
			{
				this._Type = value;
				switch (this._Type)
				{
					case ProxyType.None:
						this._Port = 0;
						break;
					case ProxyType.Socks4:
						if (this._Port == 0)
							this._Port = 1080;
						break;
					case ProxyType.Socks5:
						if (this._Port ==0)
							this._Port = 1080;
						break;
					case ProxyType.HttpConnect:
						if (this._Port == 0)
							this._Port = 8080;
						break;
				}
			}
		}

		public string Username
		{
			get { return this._Username; }
			set { this._Username = value; }
		}
		#endregion

	}
}
