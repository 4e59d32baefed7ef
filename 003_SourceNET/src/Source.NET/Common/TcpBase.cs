using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Briderix.Support;

namespace Briderix.Common
{
	/// <summary>
	/// Provides a client for connecting to, sending data to, and receiving data from a network host using a TCP connection.
	/// </summary>
	public class TcpBase : SocketBase
	{
		#region *** Fields ***

		private	NetworkStream			m_NetworkStream;
		/// <summary>
		/// Every Read and Write goes through this stream. Its inner stream switches between the
		/// network stream and the TLS stream.
		/// </summary>
		private	LoggingStream			m_ClientStream;
		/// <summary>
		/// Non-null only while TLS is active. State reports ConnectedAndSecure once it is
		/// authenticated.
		/// </summary>
		private	NativeResult			m_SslStream;
		/// <summary>
		/// Remote port used by the host-name and address-list Connect overloads.
		/// </summary>
		internal	int					port;
		private	IPEndPoint				_RemoteEndPoint;
		private	bool					_EnableLogEvent;
		private	DataEventHandler		_DataEvent;
		private	EventHandler			_StateEvent;
		private	LogEventHandler			_LogEvent;
		private readonly	Proxy		_Proxy = new Proxy();
		private readonly	TcpSocketOption _SocketOption;

		#endregion

		#region *** Constructor ***

		internal TcpBase()
		{
			this._SocketOption = new TcpSocketOption(this);
		}

		/// <summary>
		/// Wraps an existing socket, which must already be connected for RemoteEndPoint to be read.
		/// m_NetworkStream stays null here, so State reads Closed.
		/// </summary>
		internal TcpBase(Socket socket)
		{
			this._SocketOption = new TcpSocketOption(this);
			this.socket		= socket;
			this._RemoteEndPoint	= (IPEndPoint)this.Socket.RemoteEndPoint;
		}
		#endregion

		#region *** Marshal Log ***

		internal	void RaiseLog(LogData data)
		{
			LogEventArgs e = new LogEventArgs(data);

			if(this.SynchronizingObject != null && this.SynchronizingObject.InvokeRequired)
			{
				this.SynchronizingObject.Invoke(new System.Threading.WaitCallback(this.Marshaling), new object[]{e});
				return;
			}

			this.Marshaling(e);
		}
		#endregion

		#region *** Marshal recieve ***

		/// <summary>
		/// Closed is posted with BeginInvoke because Release raises it while holding lock(this). A
		/// blocking Invoke would deadlock if the GUI thread were waiting on that lock. Handlers get
		/// no state value and read State instead.
		/// </summary>
		internal	void RaiseStateChanged(ConnectionState state)
		{
			if(this.SynchronizingObject != null && this.SynchronizingObject.InvokeRequired)
			{
				if(state == ConnectionState.Closed)
				{
					this.SynchronizingObject.BeginInvoke(new System.Threading.WaitCallback(this.Marshaling), new object[]{state});
					return;
				}

				this.SynchronizingObject.Invoke(new System.Threading.WaitCallback(this.Marshaling), new object[]{state});
				return;
			}

			this.Marshaling(state);
		}
		#endregion

		#region Marshal data
		public void Marshal(Data data, object state)
		{
			DataEventArgs e = new DataEventArgs(data, state);

			if(this.SynchronizingObject != null && this.SynchronizingObject.InvokeRequired)
			{
				this.SynchronizingObject.Invoke(new System.Threading.WaitCallback(this.Marshaling), new object[]{e});
				return;
			}

			this.Marshaling(e);
		}
		#endregion

		#region *** Marshaling ***

		/// <summary>
		/// Anything that is not log or data arguments is a ConnectionState. It is raised as
		/// StateChanged with empty EventArgs.
		/// </summary>
		private	void Marshaling(object args)
		{
			if(args is LogEventArgs)
			{
				this.OnLog(args as LogEventArgs);
				return;
			}

			if(args is DataEventArgs)
			{
				this.OnData(args as DataEventArgs);
				return;
			}
			
			this.OnStateChanged(new EventArgs());
		}
		#endregion

		#region *** Events ***

		protected virtual void OnData(DataEventArgs e)
		{
			if(this._DataEvent != null)
			{
				this._DataEvent(this, e);
			}
		}

		/// <summary>
		/// Synchronized accessors lock on this, the same lock Release takes.
		/// </summary>
		public event DataEventHandler Data
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this._DataEvent += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this._DataEvent -= value;
			}
		}	

		protected virtual void OnStateChanged(EventArgs e)
		{
			if(this._StateEvent != null)
			{
				this._StateEvent(this, e);
			}
		}

		public event EventHandler StateChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this._StateEvent += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this._StateEvent -= value;
			}
		}

		protected virtual void OnLog(LogEventArgs e)
		{
			if(this._LogEvent != null)
			{
				this._LogEvent(this, e);
			}
		}

		public event LogEventHandler Log
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this._LogEvent += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this._LogEvent -= value;
			}
		}

		#endregion

		#region *** Properties ***

		public bool EnableLogEvent
		{
			get
			{
				return this._EnableLogEvent;
			}
			set
			{
				this._EnableLogEvent = value;
			}
		}

		/// <summary>
		/// Return Socks Proxy
		/// </summary>
		public Proxy Proxy
		{
			get
			{
				return this._Proxy;
			}
		}

		/// <summary>
		/// Get the socket ip endpoint for the remote server.
		/// </summary>
		public IPEndPoint RemoteEndPoint
		{
			get
			{
				// Returns null once closed, even though the last endpoint is still held.
				if(this.State == ConnectionState.Closed)
				{
					return null;
				}
				else
				{
					return this._RemoteEndPoint;
				}
			}
		}
			
		public TcpSocketOption SocketOption
		{
			get
			{
				return this._SocketOption;
			}
		}


		/// <summary>
		/// Get a read only value indicating the current state of the connection. 
		/// </summary>
		public ConnectionState State
		{
			// Derived from the stream fields, not the socket. A peer disconnect only shows after a
			// zero-byte read makes Read call Close.
			get
			{
				if (this.m_SslStream != null && this.m_SslStream.IsAuthenticated)
				{
					return ConnectionState.ConnectedAndSecure;
				}
				else if (this.m_NetworkStream != null)
				{
					return ConnectionState.Connected;    
				}
				else
				{
					return ConnectionState.Closed;
				}
			}
		}
		#endregion

		/// <summary>
		/// Requires a connected instance, since m_ClientStream is dereferenced. Later reads and
		/// writes go through TLS.
		/// </summary>
		public void AuthenticateAsClient(string targetHost)
		{
			this.AuthenticateAsClient(targetHost,
									null,
									SslProtocols.Default,
									false,
									null,
									null);
		}

		public void AuthenticateAsClient(string targetHost, 
														X509CertificateCollection clientCertificates,
														SslProtocols enabledSslProtocols,
														bool checkCertificateRevocation,
														RemoteCertificateValidationCallback userCertificateValidationCallback,
														LocalCertificateSelectionCallback userCertificateSelectionCallback)
		{
			this.m_SslStream = new NativeResult(this.m_NetworkStream,
												true,
												userCertificateValidationCallback,
												userCertificateSelectionCallback);

			this.m_SslStream.AuthenticateAsClient(	targetHost,
													clientCertificates,
													enabledSslProtocols,
													checkCertificateRevocation);

			// If authentication throws, m_ClientStream stays on the plain network stream.
			this.m_ClientStream.InnerStream = this.m_SslStream;

			this.RaiseStateChanged(this.State);
		}

		public void AuthenticateAsServer(X509Certificate serverCertificate)
		{
			this.AuthenticateAsServer(serverCertificate,
											false,
											SslProtocols.Default,
											false,
											null);
		}

		public void AuthenticateAsServer(X509Certificate serverCertificate,
											bool clientCertificateRequired,
											SslProtocols enabledSslProtocols,
											bool checkCertificateRevocation,
											RemoteCertificateValidationCallback userCertificateValidationCallback)
		{
			this.m_SslStream = new NativeResult(this.m_NetworkStream,
													true,
													userCertificateValidationCallback);

			this.m_SslStream.AuthenticateAsServer(	serverCertificate,
														clientCertificateRequired,
														enabledSslProtocols,
														checkCertificateRevocation);

			this.m_ClientStream.InnerStream = this.m_SslStream;
			this.RaiseStateChanged(this.State);
		}

		public NetworkStream NetworkStream
		{
			get
			{
				return this.m_NetworkStream;
			}
		}

		/// <summary>
		/// Throws NullReferenceException when TLS is not active.
		/// </summary>
		public SslInfo GetSslInfo()
		{
			return this.m_SslStream.GetInfo();
		}

		/// <summary>
		/// Falls back to the plain network stream, so State drops back to Connected.
		/// </summary>
		public void ShutdownSsl()
		{
			this.m_SslStream.Close();
			this.m_SslStream = null;
			this.m_ClientStream.InnerStream = this.m_NetworkStream;
			this.RaiseStateChanged(this.State);
		}


		/// <summary>
		/// Option failures are raised as the Error event, not thrown, so connecting continues with
		/// the socket as created.
		/// </summary>
		private	void CreateClient(AddressFamily family)
		{
			this.socket	= new Socket(family, SocketType.Stream, ProtocolType.Tcp);

			try
			{
				this.SocketOption.ApplyOptions();
			}
			catch(Exception e)
			{
				this.Marshal(e);
			}
		}

		#region *** Connect ***

		/// <summary>
		/// With a proxy, the socket connects to the proxy and the handshake asks it to reach
		/// remoteEP. The stream is then layered on that same socket.
		/// </summary>
		public void Connect(IPEndPoint remoteEP)
		{
			switch(this.Proxy.Type)
			{
				case ProxyType.None:

					// Create the socket instance.
					this.CreateClient(remoteEP.AddressFamily);

					// Connect to the TCP/IP  remote host.
					this.socket.Connect(remoteEP);

					break;
			
				case ProxyType.Socks4:

					// Create the socket instance.
					this.CreateClient(this.Proxy.AddressFamily);

					// Connect to the Socks proxy server.
					this.socket.Connect(this.ResolveEndPoint(	this.Proxy.HostNameOrAddress,
														this.Proxy.Port,
														this.Proxy.AddressFamily));

					// Connect to the TCP/IP remote host through the Socks4 proxy server.
					this.ProcessRequestReplyV4(remoteEP);

					break;

				case ProxyType.Socks5:

					// Create the socket instance.
					this.CreateClient(this.Proxy.AddressFamily);

					// Connect to the Socks proxy server.
					this.socket.Connect(this.ResolveEndPoint(	this.Proxy.HostNameOrAddress,
														this.Proxy.Port,
														this.Proxy.AddressFamily));

					// Connect to the TCP/IP remote host through the Socks5 proxy server.
					this.SyncRequestReplyV5(null, remoteEP);

					// Throw newly required exception to redirect users to correct function.
					throw new IOException("Must use Connect(hostNameOrAddress) when connecting to a Socks5 proxy server.");

				case ProxyType.HttpConnect:

					// Create the socket instance.
					this.CreateClient(this.Proxy.AddressFamily);

					// Connect to the Http proxy server.
					this.socket.Connect(this.ResolveEndPoint(	this.Proxy.HostNameOrAddress,
														this.Proxy.Port,
														this.Proxy.AddressFamily));

					// Connect to the TCP/IP remote host through the Http proxy server.
					this.ProcessRequestReplyHttp(remoteEP);

					break;
			}

			this.CreateServerStream(remoteEP);
		}

		/// <summary>
		/// Connects to the first reachable address of the specified addresses.
		/// </summary>
		/// <param name="addresses">The addresses.</param>
		public void Connect(IPAddress[] addresses)
		{
			// Tries the addresses in order and returns on the first success. Only the last failure
			// is rethrown. An empty array returns without connecting or throwing.
			Exception exception = null;
			foreach(IPAddress address in addresses)
			{
				try
				{
					this.Connect(new IPEndPoint(address, this.port));
				}
				catch(Exception e)
				{
					exception = e;
					continue;
				}
				return;
			}

			//Throw last exception
			if(exception != null)
			{
				throw exception;
			}
		}

		/// <summary>
		/// Connects the specified host name or address.
		/// </summary>
		/// <param name="hostNameOrAddress">The host name or address.</param>
		public virtual void Connect(string hostNameOrAddress)
		{
			//Process socks 5 differently because this Dns response is handled by the proxy server.
			if(this.Proxy.Type == ProxyType.Socks5)
			{
				// Create the socket instance.
				this.CreateClient(this.Proxy.AddressFamily);

				// Connect to the Socks proxy server.
				this.socket.Connect(this.ResolveEndPoint(	this.Proxy.HostNameOrAddress,
									this.Proxy.Port,
									this.Proxy.AddressFamily));

				// Connect to the TCP/IP remote host through the Socks5 proxy server using the host name.
				this.SyncRequestReplyV5(hostNameOrAddress, null);

				// Create the stream over the proxy connection: the proxy resolved a host name, only an address is known here.
				IPAddress address;
				// When a host name went through the proxy, RemoteEndPoint then reads null while
				// State is Connected.
				this.CreateServerStream(IPAddress.TryParse(hostNameOrAddress, out address) ? new IPEndPoint(address, this.port) : null);
			}
			else
			{
				// Resolve the TCP/IP remote host.  Throws an exception if DNS lookup fails.
				this.Connect(this.ResolveEndPoint(	hostNameOrAddress,
												this.port,
												this.SocketOption.LocalEndPoint == null ? AddressFamily.InterNetwork : this.SocketOption.LocalEndPoint.AddressFamily));
			}
		}
	
		/// <summary>
		/// The stream must exist before StateChanged fires, or handlers would still see Closed.
		/// </summary>
		private	void CreateServerStream(IPEndPoint ep)
		{
			this._RemoteEndPoint	= ep;
			this.m_NetworkStream	= new NetworkStream(this.socket);
			// Runs the ReceiveTimeout setter again now that the socket exists.
			this.SocketOption.ReceiveTimeout = this.SocketOption.ReceiveTimeout;
			this.m_ClientStream	= new LoggingStream(this, this.m_NetworkStream);
			this.RaiseStateChanged(this.State);
		}
		#endregion

		#region *** Close ***
		public virtual void Close()
		{
			this.Release(false);
		}


		public void Abort()
		{
			this.Release(true);
		}

		/// <summary>
		/// A second call finds socket null and does nothing. Abort turns linger on with zero
		/// timeout, so Close resets the connection and drops unsent data. Close turns linger off,
		/// so the OS keeps sending queued data in the background.
		/// </summary>
		private void Release(bool hardClose)
		{
			lock (this)
			{
				if (this.socket != null)
				{
					if (this.m_SslStream != null) 
					{
						// TLS is shut down while the socket is still open. This raises
						// StateChanged with Connected before the final Closed.
						this.ShutdownSsl();
					}

					//Releae to gc
					Socket temp = this.socket;
					// Socket is nulled before closing, so a concurrent Read that fails sees null
					// and returns an empty Data.
					this.socket = null;

					if(hardClose)
					{
						LingerOption lingerOption = new LingerOption(true, 0);
						temp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lingerOption);
						temp.Close();
					}
					else
					{
						LingerOption lingerOption = new LingerOption(false, 0);
						temp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lingerOption);
						temp.Close();
					}

					this.m_NetworkStream	= null;
					this.m_ClientStream	= null;
					RaiseStateChanged(this.State);
				}
			}
		}
		#endregion

		#region *** Stream ***

		public virtual Stream GetStream()
		{
			return this.m_ClientStream;
		}

		/// <summary>
		/// Returns a Data over the caller's buffer, not a copy. A zero-byte read means the peer
		/// closed: the connection is closed and an empty Data returned.
		/// </summary>
		public Data Read(byte[] buffer, int offset, int size)
		{
			if(this.Socket == null)
			{
				throw new SocketException(10057);
			}

			try
			{	
				int	byteRead = this.GetStream().Read(buffer, offset, size);

				//The read operation failed, the socket is diconnected.
				if(byteRead == 0)
				{
					this.Close();
				}

				return new Data(buffer, offset, byteRead, this.Encoding);
			}
			catch(Exception e)
			{
				// Only exceptions wrapping a SocketException get special handling. All others
				// propagate unchanged.
				if(e.InnerException is SocketException)
				{
					//Switch closing during read.
					if(this.Socket == null)
					{
						return new Data(buffer, 0, 0, this.Encoding);
					}

					SocketException code = e.InnerException as SocketException;
					// Error 10060 leaves the connection open and still rethrows. Every other
					// socket error closes the connection first.
					if(code.ErrorCode == 10060)
					{
						this.Socket.Blocking = false;
						this.Socket.Blocking = true;
					}
					else
					{
						this.Close();
					}
				}

				throw e;
			}
		}

		public Data Read(byte[] buffer)
		{
			return Read(buffer, 0, buffer.Length);
		}

		
		public Data Read(string delimiter)
		{
			return this.Read(new string[]{delimiter});
		}

		/// <summary>
		/// Reads one byte at a time, so nothing past the delimiter is taken from the stream. Null
		/// delimiters are skipped. At end of stream, or on error 10060, it returns what was read
		/// with Delimiter null.
		/// </summary>
		public Data Read(string[] delimiters)
		{
			//Create a MemoryStream to buffer while data is being read.
			MemoryStream stream = new MemoryStream();
			byte[]	bytesTmp;

			try
			{
				//Find the maximum length of all delimeters
				int maximumLength = 0;
				foreach(string delimeter in delimiters)
				{
					if(delimeter != null)
					{
						maximumLength = Math.Max(maximumLength, delimeter.Length);
					}
				}

				bytesTmp = new byte[1];
				Data data = this.Read(bytesTmp, 0, 1);

				// Count drops to 0 when the peer closes, which ends the loop.
				while(data.Count == 1)
				{
					stream.WriteByte(bytesTmp[0]);

					//Get unconverted byte array from memory stream.
					byte[] buffer		= stream.GetBuffer();

					//Convert the last n-bytes to string, where n is the maximum length of all delimeter.
					string segment	= this.Encoding.GetString(buffer, Math.Max(0, (int)stream.Length - maximumLength), Math.Min((int)stream.Length, maximumLength));

					//Find the matching delimiter in segment
					foreach(string delimiter in delimiters)
					{
						// Only the last maximumLength bytes are decoded, which assumes one byte
						// per character. Example: "HELLO\r\n" with a longest delimiter of 3
						// decodes "O\r\n", which ends with "\r\n".
						if(delimiter != null && segment.EndsWith(delimiter))
						{
							// The returned bytes include the delimiter.
							return new Data(stream.ToArray(), 0, (int)stream.Length, this.Encoding, delimiter);
						}
					}

					data = this.Read(bytesTmp, 0, 1);
				}
			}
			catch(Exception e)
			{
				if(e.InnerException is SocketException)
				{
					SocketException code = e.InnerException as SocketException;
					if(code.ErrorCode == 10060)
					{
						return new Data(stream.ToArray(), 0, (int)stream.Length, this.Encoding, null);	
					}
				}

				throw e;
			}
			return new Data(stream.ToArray(), 0, (int)stream.Length, this.Encoding, null);
		}

		/// <summary>
		/// Blocks until the peer closes. A socket error propagates and discards what was buffered.
		/// </summary>
		public Data ReadToEnd()
		{
			//Create a MemoryStream to buffer while data is being read.
			MemoryStream stream = new MemoryStream();

			byte[] buffer = new byte[1024];

			//Loop until client is unavailable.
			while(this.Socket != null)
			{
				// Read nulls Socket at end of stream, which ends the loop.
				Data readData = this.Read(buffer, 0, buffer.Length);					
				stream.Write(buffer, 0, readData.Count);
			}

			return new Data(stream.ToArray(), 0, (int)stream.Length, this.Encoding);
		}

		public void Write(byte[] buffer)
		{
			this.Write(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Encoded with this component's Encoding, which defaults to Encoding.Default.
		/// </summary>
		public void Write(string data)
		{	
			this.Write(this.Encoding.GetBytes(data));
		}

		/// <summary>
		/// Throws NullReferenceException before Connect or after Close, because the client stream
		/// is null then.
		/// </summary>
		public void Write(byte[] buffer, int offset, int count)
		{
			this.GetStream().Write(buffer, offset, count);
		}

		#endregion

		#region *** Communication with servers ***

		#region *** Socks4 ***

		/// <summary>
		/// The 9 fixed bytes plus the user name size the buffer. Only IPv4 endpoints fit the 4
		/// address bytes. Port is big-endian, so 8080 gives 31 and 144.
		/// </summary>
		private	void ProcessRequestReplyV4(IPEndPoint ep)
		{
			//Prepare request reply for Socks V 4 and Socks V4A where request is not sent...
			byte[]	readBuffer = new byte[9 + this.Proxy.Username.Length];
			int	index = 0;

			/*
			Socks4 sends:
			1. version 1-byte
			2. code 1-byte
			3. port high-bit
			4. port low-bit
			5-7. 0.0.0 (IP)
			*/
		
			//Set version
			readBuffer[index++] = 4;
			readBuffer[index++] = 1;

			//Set port (default socks)
			readBuffer[index++] = (byte)(ep.Port / 256);
			readBuffer[index++] = (byte)(ep.Port % 256);

			//Set resource Pointer IP
			byte[] ipAddressBytes = ep.Address.GetAddressBytes();
			ipAddressBytes.CopyTo(readBuffer, index);
			index += 4;

			//Set username
			byte[] usernameBytes = this.Encoding.GetBytes(Proxy.Username);
			for(int i = 0; i < usernameBytes.Length; i++) readBuffer[index++] = usernameBytes[i];
			readBuffer[index] = 0;

			//Perform the request on the remote server.
			this.socket.Send(readBuffer);

			//use request for reply - Expecting a response of 8 bytes
			byte[] reply = new byte[8];		
			// Byte 1 of the reply is the status. One Receive call is expected to return it.
			this.socket.Receive(reply);

			switch(reply[1])
			{
				// On rejection, the socket is drained until the proxy closes it, then the error is
				// thrown.
				case (byte)91:
					//sock4 request rejected or failed.
					while(this.socket.Connected && this.socket.Receive(readBuffer) > 0)
					{
					}
					throw new IOException("Socks4 request rejected or failed.");

				case (byte)92:
					//sock4 request failed because client is not running identd (or not reachable from the server)
					while(this.socket.Connected && this.socket.Receive(readBuffer) > 0)
					{
					}
					throw new IOException("Socks4 request failed because client is not running identd (or not reachable from the server)");

				case (byte)93:
					//sock4 request failed because client's identd could not confirm the user ID string in the request
					while(this.socket.Connected && this.socket.Receive(readBuffer) > 0)
					{
					}
					throw new IOException("Socks4 request failed because client's identd could not confirm the user ID string in the request");

				case (byte)90:
					return;
				// Unknown status codes are treated as success, like 90.
				default:
					return;
			}
		}
		#endregion

		#region *** Http ***

		/// <summary>
		/// Sends CONNECT with an optional Basic Proxy-Authorization header. The reply is read one
		/// byte at a time up to the blank line, so no tunnelled bytes are consumed.
		/// </summary>
		private	void ProcessRequestReplyHttp(IPEndPoint ep)
		{
			/*
			Http sends:
			@CONNECT www.host.com:80 HTTP/1.1
			@Host: a.com:80
			@
			*/

			string strTunnelRequest = "CONNECT " + ep.Address.ToString() + ":" + ep.Port.ToString() + " HTTP/1.1\r\nHost: " + ep.Address.ToString() + ":" + ep.Port.ToString();

			//Add proxy authorization header if necessary.
			if(this.Proxy.Username.Length > 0)
			{
				strTunnelRequest += "\r\nProxy-Authorization: Basic ";
				string temp = this.Proxy.Username + ":" + this.Proxy.Password;
				// Credentials use Encoding.Default whatever this component's Encoding is.
				byte[] x = System.Text.Encoding.Default.GetBytes(temp);
				string y = System.Convert.ToBase64String(x);
				strTunnelRequest += y;
			}
			strTunnelRequest += "\r\n\r\n";

			//Perform the request
			byte[] proxyRequestBuffer = this.Encoding.GetBytes(strTunnelRequest);
			this.socket.Send(proxyRequestBuffer);

			//Receive all the Http reply looking for the carriage return, line feed twice in a row signalling the end.
			byte[] buffer = new byte[1];
			string strReply = string.Empty;

			while(!strReply.EndsWith("\r\n\r\n"))
			{
				//Receive the Http reply for the tunneling connection request to the http proxy.
				if(this.socket.Receive(buffer) == 0)
				{
					throw new IOException("A 200 response was not received from the proxy:\r\n"+strReply);
				}
				// Each byte is decoded on its own, so the reply is read as single-byte text.
				strReply += this.Encoding.GetString(buffer, 0, buffer.Length);
			}

			//Check for the 200 Connection established confirmation if not throw an exception.
			try
			{
				// The status code is characters 9 to 11 of "HTTP/1.1 200 ...". A reply shorter
				// than 12 characters throws inside the try and is reported the same way.
				if(strReply.Substring(9, 3) != "200")
				{
					throw new IOException("A 200 response was not received from the proxy:\r\n"+strReply);
				}
			}
			catch
			{
				throw new IOException("A 200 response was not received from the proxy:\r\n"+strReply);
			}
		}
		#endregion

		#region *** Socks5 ***

		/// <summary>
		/// Offers methods 0x00 and 0x02. Byte 1 of the two-byte reply, received into the same
		/// 4-byte buffer, selects one.
		/// </summary>
		private void SyncRequestReplyV5(string hostNameOrAddress, IPEndPoint ep)
		{
			/*
            Socks5G sends:
            1. Handshake byte
            2. supported auth methods (2 bytes)
            byte 1: no auth (0x00)
            byte 2: user/pass (0x02)
            3. No authentication required
            4. Ver = 0x05, Cmd = 0x01 (connect), rsv = 0
            5. Address Atyp = 0x03 (domain)
            6. name to query
            7. de port as 200 (0x0C 0x08)
            */

			//Send reply to say both methods are supported.
			byte[] readBuffer = new byte[4];
			readBuffer[0] = 0x05;
			readBuffer[1] = 0x02;
			readBuffer[2] = 0x00;
			readBuffer[3] = 0x02;

			this.socket.Send(readBuffer);

			this.socket.Receive(readBuffer);
			if(readBuffer[1] == 0x00)
			{
				this.ProcessRequest5(hostNameOrAddress, ep);
			}
			else if(readBuffer[1] == 0x02)
			{
				// Username and password lengths are single bytes, so each encoded value must stay
				// under 256 bytes. The buffer size assumes one byte per character.
				readBuffer = new byte[3 + this.Proxy.Username.Length + this.Proxy.Password.Length];

				//Send username and password for authentication
				int index	= 0;
				readBuffer[index++] = 1;

				byte[] usernameBytes = this.Encoding.GetBytes(this.Proxy.Username);
				readBuffer[index++] = (byte)usernameBytes.Length;
				usernameBytes.CopyTo(readBuffer, index);
				index += usernameBytes.Length;

				byte[] passwordBytres = this.Encoding.GetBytes(this.Proxy.Password);
				readBuffer[index++] = (byte)passwordBytres.Length;
				passwordBytres.CopyTo(readBuffer, index);
				index += passwordBytres.Length;

				this.socket.Send(readBuffer);

				// Receive authentication response. Read the second byte to check whether the proxy accepted our credentials
				this.socket.Receive(readBuffer);
				// Status 0 means the credentials were accepted.
				if(readBuffer[1] == 0x00)
				{
					this.ProcessRequest5(hostNameOrAddress, ep);
				}
				else
				{
					throw new IOException("Socks5 proxy does not accept the Username/Password provided.");
				}
			}
			else
			{
				//No authentication method was accepted close the socket.
				if(this.Proxy.Username.Length == 0)
				{
					throw new IOException("Socks5 proxy requires a Username for authentication.");
				}
				else
				{
					throw new IOException("Socks5 proxy does not accept Username/Password authentication.");
				}
			}
		}
		

		/// <summary>
		/// Sends CONNECT with an IPv4 address (type 1) when ep is given or the host parses.
		/// Otherwise it sends a domain name (type 3) with this.port.
		/// </summary>
		private void ProcessRequest5(string hostNameOrAddress, IPEndPoint ep)
		{
			int		n	= 0;
			IPEndPoint dummyEP = ep;

			/*
            Socks5G sends:
            1. Handshake byte
            2. supported auth methods (2 bytes)
            byte 1: no auth (0x00)
            byte 2: user/pass (0x02)
            3. No authentication required
            4. Ver = 0x05, Cmd = 0x01 (connect), rsv = 0
            5. Address Atyp = 0x03 (domain)
            6. name to query
            7. de port as 200 (0x0C 0x08)
            */

			//Try to send an Ip4 IPEndPoint if we know it.
			try
			{
				// A host that is not a literal address fails to parse here and is sent as a domain
				// name by the catch.
				if(dummyEP == null) dummyEP = new IPEndPoint(IPAddress.Parse(hostNameOrAddress), this.port);

				byte[] readBuffer2 = new byte[10];
				readBuffer2[n++] = 5;
				readBuffer2[n++] = 1;
				readBuffer2[n++] = 0;
				readBuffer2[n++] = 1;

				byte[] addressBytes = dummyEP.Address.GetAddressBytes();
				addressBytes.CopyTo(readBuffer2, n);
				n += 4;
				
				// Port is big-endian, so 443 gives 1 and 187.
				readBuffer2[n++] = (byte)(dummyEP.Port / 256);
				readBuffer2[n++] = (byte)(dummyEP.Port % 256);

				this.socket.Send(readBuffer2);
			}
			catch
			{
				//Assume this is a domain name...  If the above failed, it's because the address wasn't ip4.
				byte[] readBuffer2 = new byte[hostNameOrAddress.Length + 7];
				readBuffer2[n++] = 5;
				readBuffer2[n++] = 1;
				readBuffer2[n++] = 0;
				readBuffer2[n++] = 3;

				byte[] destinationBytes = this.Encoding.GetBytes(hostNameOrAddress);
				readBuffer2[n++] = (byte)destinationBytes.Length;
				destinationBytes.CopyTo(readBuffer2, n);
				n += destinationBytes.Length;

				readBuffer2[n++] = (byte)(this.port / 256);
				readBuffer2[n++] = (byte)(this.port % 256);

				this.socket.Send(readBuffer2);
			}

			//Wait for socks to connect it's side before notifying the user.
			byte[] readBuffer = new byte[10];
			// A zero-length reply skips the status check, and no exception is raised.
			int l = this.socket.Receive(readBuffer);

			//readBuffer[0] = 05 (version always)
			//readBuffer[1] = Response code (above)
			//readBuffer[2] = 0 (reserved)
			//readBuffer[3] = 01 (version always; it's a reply from server this time)
			//IP stored as 4 bytes and Port are returned
            if (l > 0)
			{
				//Check response code.
				switch(readBuffer[1])
				{
					// Status 0 is success. 1 to 8 are the SOCKS5 failure codes listed below.
					case (byte)0:
						// Successful response from remote host - don't throw a connection close type exception.
						break;

					case (byte)1:
						throw new IOException("Socks5 general SOCKS server failure");

					case (byte)2:
						throw new IOException("Socks5 connection not allowed by ruleset");

					case (byte)3:
						throw new IOException("Socks5 Network unreachable");

					case (byte)4:
						throw new IOException("Socks5 Host unreachable");

					case (byte)5:
						throw new IOException("Socks5 Connection to Host refused");

					case (byte)6:
						throw new IOException("Socks5 TTL expired");

					case (byte)7:
						throw new IOException("Socks5 Command not supported");

					case (byte)8:
						throw new IOException("Socks5 Address type not supported");

					default:
						throw new IOException("Socks5 unassigned error: " + readBuffer[1].ToString());
				}
			}
		}
		#endregion

		#endregion
	}
}
