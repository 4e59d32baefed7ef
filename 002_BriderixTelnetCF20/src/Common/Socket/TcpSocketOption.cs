/*
 * Keeps TCP settings for an owning SocketBase. Each value is cached in a field and, when the
 * owner's socket exists, also pushed straight to it. ApplySettings replays the cached values onto
 * a newly created socket and then binds the local end point, so settings made before connecting
 * take effect once the socket exists. ReceiveTimeout is not a socket option here; it goes to the
 * owner's NetworkStream read timeout.
 */
namespace Briderix.Common
{
	using System;
	using System.Net.Sockets;

	public class TcpSocketOption : SocketOption
	{
		#region Private Members
		private bool _ExclusiveAddressUse = true;
		private bool _NoDelay = false;
		private bool _OutOfBandInline = false;
		private int _ReceiveTimeout = 0;
		#endregion

		#region Constructors
		internal TcpSocketOption(SocketBase socket) : base(socket)
		{
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Must run after the owner's socket exists; before that, each setter only stores its value
		/// back into the field.
		/// </summary>
		internal void ApplySettings()
		{
			this.ExclusiveAddressUse = this._ExclusiveAddressUse;
			this.NoDelay = this._NoDelay;
			this.OutOfBandInline = this._OutOfBandInline;
			this.ReceiveTimeout = this._ReceiveTimeout;

			BindLocalEndPoint();
		}
		#endregion

		#region Public Properties		
		public bool ExclusiveAddressUse 
		{
			get
			{
				// ExclusiveAddressUse is kept inverted as the ReuseAddress option: true maps to
				// ReuseAddress 0, and false maps to 1.
				if (this.Owner.socket != null)
					return !(Convert.ToBoolean(this.Owner.socket.GetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress)));
				return this._ExclusiveAddressUse;
			}
			set {
				this._ExclusiveAddressUse = value;
				if (this.Owner.socket != null)
					this.Owner.socket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress,Convert.ToInt32(!this._ExclusiveAddressUse));
			}
		}

		public bool NoDelay 
		{
			get
			{
				if (this.Owner.socket != null)
					return Convert.ToBoolean(this.Owner.socket.GetSocketOption(SocketOptionLevel.Tcp,SocketOptionName.NoDelay));
				return this._NoDelay;
			}
			set
			{
				this._NoDelay = value;
				if (this.Owner.socket != null)
					this.Owner.socket.SetSocketOption(SocketOptionLevel.Tcp,SocketOptionName.NoDelay,Convert.ToByte(this._NoDelay));
			}
		}
		
		public bool OutOfBandInline 
		{
			get
			{
				if (this.Owner.socket != null)
					return Convert.ToBoolean(this.Owner.socket.GetSocketOption(SocketOptionLevel.Socket,SocketOptionName.OutOfBandInline));
				return this._OutOfBandInline;
			}
			set {
				this._OutOfBandInline = value;
				if (this.Owner.socket != null)
					this.Owner.socket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.OutOfBandInline,Convert.ToByte(this._OutOfBandInline));
			}
		}

		public int ReceiveTimeout
		{
			get { return _ReceiveTimeout; }
			set 
			{
				this._ReceiveTimeout = value;
				// Values of zero or less reach the stream as -1; for example, 0 becomes -1 and
				// 3000 stays 3000. The field keeps the value even without a stream, so
				// ApplySettings can pass it on later.
				if ((this.Owner as TcpBase).NetworkStream != null)
					(this.Owner as TcpBase).NetworkStream.ReadTimeout = this._ReceiveTimeout <= 0 ? -1 : this._ReceiveTimeout;
			}
		}
		#endregion
	}
}
