/*
 * Holds socket settings for an owning SocketBase and binds its socket to a local port.
 * BindLocalEndPoint rotates through the ports from LocalEndPoint.Port to Port + LocalPortRange. It
 * remembers the last port that bound, so each later call starts one port higher and wraps around.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Briderix.Common
{
	public class SocketOption
	{
		#region *** Fields ***

		internal SocketBase		owner;
		private		int			_ReceiveBufferSize = 32768;
		private	int				_SendTimeout;
		private	int				_SendBufferSize = 8192;
		public		IPEndPoint		LocalEndPoint;
		/// <summary>
		/// Last port bound successfully; 0 means none yet. It persists across calls so the next
		/// bind starts after it.
		/// </summary>
		private	int				random = 0;
		/// <summary>
		/// Number of extra ports above LocalEndPoint.Port that may be tried; 0 allows only that
		/// port.
		/// </summary>
		private		int			_LocalPortRange = 0;
		#endregion

		#region *** Constructor ***
		
		internal SocketOption(SocketBase sb)
		{
			this.owner		= sb;
		}
		#endregion

		#region *** Setup ***

		internal	void BindLocalEndPoint()
		{
			//Setup send buffering
			this.ReceiveBufferSize	= this._ReceiveBufferSize;
			this.SendTimeout		= this._SendTimeout;
			// The SendBufferSize setter pushes the stored size onto the owner's socket when one
			// exists.
			this.SendBufferSize		= this._SendBufferSize;

			// Without a LocalEndPoint no explicit bind is made.
			if(this.LocalEndPoint != null)
			{
				if(random == 0)
				{
					// Seeding with Port - 1 makes the first attempt use Port itself.
					random = this.LocalEndPoint.Port - 1;
				}

				// Example: Port 5000 and range 2. The first call binds 5000; the next call starts
				// at 5001, and after 5002 the second loop wraps back to 5000.
				for(int i = random + 1; i <= this.LocalEndPoint.Port + this.LocalPortRange; i ++)
				{
					try
					{
						this.owner.Socket.Bind(new IPEndPoint(this.LocalEndPoint.Address, i));
						random = i;
					}
					catch(Exception e)
					{
						// Rethrows only if no port has ever bound and the last port in the range
						// has just failed.
						if(random == this.LocalEndPoint.Port - 1 && i == this.LocalEndPoint.Port + this.LocalPortRange)
						{
							throw e;
						}

						continue;
					}

					return;
				}

				// Wraps around to try the ports at or below the last one that bound.
				for(int i = this.LocalEndPoint.Port; i <= random; i ++)
				{
					try
					{
						this.owner.Socket.Bind(new IPEndPoint(this.LocalEndPoint.Address, i));
						random = i;
					}
					catch(Exception e)
					{
						// Reaching random means every port in the range has failed.
						if(i == random)
						{
							throw e;
						}

						continue;
					}
					
					return;
				}
			}

		}
		#endregion

		#region *** Properties ***

		public int LocalPortRange
		{
			get
			{
				return this._LocalPortRange;
			}
			set
			{
				this._LocalPortRange = value;
			}
		}
		
		public int ReceiveBufferSize
		{
			get
			{
				if(this.owner.socket != null)
				{
					// Reports the live OS value once a socket exists, and 32768 before that.
					return (int)this.owner.socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer);
				}

				return 32768;
			}
			set
			{
			}
		}

		public int SendBufferSize
		{
			get
			{
				if(this.owner.socket != null)
				{
					return (int)this.owner.socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer);
				}
				else
					return this._SendBufferSize;
			}
			set
			{
				this._SendBufferSize = value;
				if(this.owner.socket != null)
				{
					this.owner.socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, this._SendBufferSize);
				}
			}
		}
		
		public int SendTimeout
		{
			get
			{
				return 0;
			}
			set
			{
			}
		}
		#endregion
	}
}
