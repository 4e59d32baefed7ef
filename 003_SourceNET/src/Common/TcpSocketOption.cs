/*
 * TcpSocketOption keeps TCP socket settings for a SocketBase owner. Each getter reads the live
 * socket option when a socket exists and the stored value otherwise, and each setter stores the
 * value and applies it at once when it can. ApplyOptions pushes the stored values onto a newly
 * created socket before binding. Proxy holds proxy settings, and its Type setter fills in a
 * default port.
 */
using System;
using System.Net.Sockets;

namespace Briderix.Common
{
	public class TcpSocketOption : SocketOption
	{
		private bool _exclusiveAddressUse = true;
		private bool _noDelay = false;
		private bool _outOfBandInline = false;
		private int _receiveTimeout = 0;


		internal TcpSocketOption( SocketBase sb ) : base( sb )
		{
		}

		/// <summary>
		/// Must run after the owner's socket exists, since each setter only touches a non-null
		/// socket; binding comes last so the options are already in place.
		/// </summary>
		internal void ApplyOptions()
		{
			ExclusiveAddressUse = _exclusiveAddressUse;
			NoDelay = _noDelay;
			OutOfBandInline = _outOfBandInline;
			ReceiveTimeout = _receiveTimeout;

			BindLocalEndPoint();
		}

		public bool ExclusiveAddressUse
		{
			get
			{
				// ExclusiveAddressUse is the inverse of ReuseAddress, so true here means 0 is
				// written to ReuseAddress.
				if ( owner.socket != null ) return !Convert.ToBoolean( owner.socket.GetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReuseAddress ) );
				return _exclusiveAddressUse;
			}
			set
			{
				_exclusiveAddressUse = value;
				if ( owner.socket != null ) owner.socket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, Convert.ToInt32( !_exclusiveAddressUse ) );
			}
		}

		public bool NoDelay
		{
			get
			{
				if ( owner.socket != null ) return Convert.ToBoolean( owner.socket.GetSocketOption( SocketOptionLevel.Tcp, SocketOptionName.NoDelay ) );
				return _noDelay;
			}
			set
			{
				_noDelay = value;
				if ( owner.socket != null ) owner.socket.SetSocketOption( SocketOptionLevel.Tcp, SocketOptionName.NoDelay, Convert.ToByte( _noDelay ) );
			}
		}

		public bool OutOfBandInline
		{
			get
			{
				if ( owner.socket != null ) return Convert.ToBoolean( owner.socket.GetSocketOption( SocketOptionLevel.Socket, SocketOptionName.OutOfBandInline ) );
				return _outOfBandInline;
			}
			set
			{
				_outOfBandInline = value;
				if ( owner.socket != null ) owner.socket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.OutOfBandInline, Convert.ToByte( _outOfBandInline ) );
			}
		}

		public int ReceiveTimeout
		{
			get { return _receiveTimeout; }
			set
			{
				_receiveTimeout = value;
				// A timeout of zero or less becomes -1 on the NetworkStream, which its Read treats
				// as no polling, so reads block.
				if ( ( owner as TcpBase ).NetworkStream != null ) ( owner as TcpBase ).NetworkStream.ReadTimeout = ( _receiveTimeout <= 0 ? -1 : _receiveTimeout );
			}
		}
	}

	public class Proxy
	{
		private AddressFamily _addressFamily = AddressFamily.InterNetwork;
		private string _hostNameOrAddress = string.Empty;
		private string _password = string.Empty;
		private int _port;
		private ProxyType _type;
		private string _username = string.Empty;


		internal Proxy()
		{
		}

		public AddressFamily AddressFamily
		{
			get { return _addressFamily; }
			set { _addressFamily = value; }
		}

		public string HostNameOrAddress
		{
			get { return _hostNameOrAddress; }
			set { _hostNameOrAddress = value; }
		}

		public string Password
		{
			get { return _password; }
			set { _password = value; }
		}

		public int Port
		{
			get { return _port; }
			set { _port = value; }
		}

		public ProxyType Type
		{
			get { return _type; }
			set
			{
				this._type = value;
				switch ( value )
				{
					case ( ProxyType.None ):
						_port = 0;
						return;
					case ( ProxyType.Socks4 ):
						if ( _port == 0 ) _port = 0x438;
						return;
					case ( ProxyType.Socks5 ):
						if ( _port == 0 ) _port = 0x438;
						return;
					case ( ProxyType.HttpConnect ):
						if ( _port == 0 ) _port = 0x1f90;
						return;
				}
				return;
			}
		}

		public string Username
		{
			get { return _username; }
			set { _username = value; }
		}
	}
}
