using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Licensing;

namespace Briderix.Common
{
	/// <summary>
	/// Base class for the TCP-based connections.
	/// </summary>
	public class TcpBase: SocketBase
	{
		//
		// Fields
		//
		private NetworkStream networkStream;

		/// <summary>
		/// The stream handed out by GetStream. Its InnerStream is switched between networkStream
		/// and secureStream, so callers keep the same object when SSL starts and stops.
		/// </summary>
		private LoggingStream clientStream;

		private SchannelStream secureStream;

		internal int port;

        private IPEndPoint remoteEndPoint;

		private bool enableLogEvent;

        private DataEventHandler dataHandler;

        private EventHandler stateHandler;

        private LogEventHandler logHandler;

		private readonly Proxy proxy = new Proxy();
		private readonly TcpSocketOption socketOption;

		internal TcpBase()
		{
			this.socketOption = new TcpSocketOption(this);
		}

		internal TcpBase(Socket socket)
		{
			this.socketOption = new TcpSocketOption(this);
			this.socket = socket;
			this.remoteEndPoint = this.Socket.RemoteEndPoint as IPEndPoint;
		}

		internal void RaiseLog(LogData logData)
		{
			LogEventArgs args = new LogEventArgs(logData);
			if (this.SynchronizingObject != null && this.SynchronizingObject.InvokeRequired)
			{
				// Invoke blocks until the UI thread has run the handler.
				this.SynchronizingObject.Invoke(new WaitCallback(DispatchEvent), new object[] { args });
				return;
			}
			this.DispatchEvent(args);
		}

       
		internal void RaiseStateChanged(ConnectionState state)
		{
            if (this.SynchronizingObject != null && this.SynchronizingObject.InvokeRequired)
			{
				// Closed is posted without waiting, because Close raises it while holding
				// lock(this). A blocking Invoke there would wait on the UI thread with the lock
				// held.
				if (state == ConnectionState.Closed)
				{
					this.SynchronizingObject.BeginInvoke(new WaitCallback(DispatchEvent), new object[] { state });
					return;
				}
				this.SynchronizingObject.Invoke(new WaitCallback(DispatchEvent), new object[] { state });
				return;
			}
			this.DispatchEvent(state);
		}

		/// <summary>
		/// Raises a thread-safe <see cref="Data"/> event on the user interface (UI) thread.
		/// </summary>
		/// <param name="data"></param>
		public void Marshal(Data data, Object state)
		{
            DataEventArgs args = new DataEventArgs(data, state);
			// Synchronous, like RaiseLog: the reading thread waits until handlers on the UI thread
			// return.
			if (this.SynchronizingObject != null && this.SynchronizingObject.InvokeRequired)
			{
				this.SynchronizingObject.Invoke(new WaitCallback(DispatchEvent), new object[] { args });
			}
			else
			{
				this.DispatchEvent(args);
			}
		}

		/// <summary>
		/// Invokes the specified event handler.
		/// </summary>
		/// <param name="state"></param>
		private void DispatchEvent(Object state)
		{
			if (state is LogEventArgs)
			{
				this.OnLog(state as LogEventArgs);
			}
            else if (state is DataEventArgs)
            {
                this.OnData(state as DataEventArgs);
            }
            else
            {
                // Anything other than log or data arguments is a boxed ConnectionState. Handlers
                // get empty EventArgs and must read State themselves.
                this.OnStateChanged(new EventArgs());
            }
		}

        protected virtual void OnData(DataEventArgs e)
        {
            if (this.dataHandler != null)
            {
                this.dataHandler(this, e);
            }
        }

        public event DataEventHandler Data
        {
            add
            {
                dataHandler += value;
            }
            remove
            {
                dataHandler -= value;
            }
        }

        protected virtual void OnStateChanged(EventArgs e)
        {
            if (this.stateHandler != null)
            {
                this.stateHandler(this, e);
            }
        }

        public event EventHandler StateChanged
        {
            add
            {
                stateHandler += value;
            }
            remove
            {
                stateHandler -= value;
            }
        }


        protected virtual void OnLog(LogEventArgs e)
        {
            if (this.logHandler != null)
            {
                this.logHandler(this, e);
            }
        }

        public event LogEventHandler Log
        {
            add
            {
                logHandler += value;
            }
            remove
            {
                logHandler -= value;
            }
        }

		/// <summary>
		/// Gets or sets whether a component raises events.
		/// </summary>
		public bool EnableLogEvent
		{
			get
			{
				return this.enableLogEvent;
			}
			set
			{
				this.enableLogEvent = value;
			}
		}

		/// <summary>
		/// Gets the expresses the client's proxy server to use.
		/// </summary>
		public Proxy Proxy
		{
			get
			{
				return this.proxy;
			}
		}

		/// <summary>
		/// Gets the remote endpoint.
		/// </summary>
		public IPEndPoint RemoteEndPoint
		{
			get
			{
				// Null once closed. After a SOCKS5 connect by host name it is also null while
				// connected, because only the proxy resolved the address.
				if (this.State != ConnectionState.Closed)
				{
					return this.remoteEndPoint;
				}
				return null;
			}
		}

		public TcpSocketOption SocketOption
		{
			get
			{
				return this.socketOption;
			}
		}

		/// <summary>
		/// Gets the current state of the connection.
		/// </summary>
		public ConnectionState State
		{
			get
			{
				// Checked first, because networkStream is also set while SSL is active; the order
				// decides between ConnectedAndSecure and Connected.
				if (this.secureStream != null && this.secureStream.IsAuthenticated)
				{
					return ConnectionState.ConnectedAndSecure;
				}
				if (this.networkStream != null)
				{
					return ConnectionState.Connected;
				}
				return ConnectionState.Closed;
			}
		}

		/// <summary>
		/// Secures the client connection using SSL/TLS.
		/// </summary>
		/// <param name="targetHost">The name of the server.</param>
		public void AuthenticateAsClient(string targetHost)
		{
			this.AuthenticateAsClient(targetHost, null, SslProtocols.Default, false, null, null);
		}

		/// <summary>
		/// Secures the client connection using SSL/TLS.
		/// </summary>
		/// <param name="targetHost">The name of the server.</param>
		/// <param name="clientCertificates">The <see cref="X509CertificateCollection"/>.</param>
		/// <param name="enabledSslProtocols">Specifies the Secure Socket Layer (SSL) and Transport Layer Security (TLS) protocols that are allowed for this connection.</param>
		/// <param name="checkCertificateRevocation">Whether the certificate revocation list is checked during authentication. </param>
		/// <param name="userCertificateValidationCallback">A delegate that is used to validate the certificate supplied by a remote party.</param>
		/// <param name="userCertificateSelectionCallback">A delegate that is used to select the certificate supplied by the local party when a client authenticates.</param>
		public void AuthenticateAsClient(string targetHost, X509CertificateCollection clientCertificates, SslProtocols enabledSslProtocols, bool checkCertificateRevocation, RemoteCertificateValidationCallback userCertificateValidationCallback, LocalCertificateSelectionCallback userCertificateSelectionCallback)
		{
            // Requires an open connection. The handshake runs over the raw network stream, and
            // clientStream is redirected only after it succeeds.
            this.secureStream = new SchannelStream(this.networkStream, true, userCertificateValidationCallback, userCertificateSelectionCallback);
			this.secureStream.ClientHandshake(targetHost, clientCertificates, enabledSslProtocols, checkCertificateRevocation);
			this.clientStream.InnerStream = this.secureStream;
			this.RaiseStateChanged(this.State);
		}

		/// <summary>
		/// Secures the client connection using SSL/TLS.
		/// </summary>
		/// <param name="serverCertificate">The X509Certificate used to authenticate the server.</param>
		public void AuthenticateAsServer(X509Certificate serverCertificate)
		{
			this.AuthenticateAsServer(serverCertificate, false, SslProtocols.Default, false, null);
		}

		/// <summary>
		/// Secures the server connection using SSL/TLS.
		/// </summary>
		/// <param name="serverCertificate">The X509Certificate used to authenticate the server.</param>
		/// <param name="clientCertificateRequired">Whether the server requires the client to provide a certificate for authentication.</param>
		/// <param name="enabledSslProtocols">Specifies the Secure Socket Layer (SSL) and Transport Layer Security (TLS) protocols that are allowed for this connection.</param>
		/// <param name="checkCertificateRevocation">Whether the certificate revocation list is checked during authentication. </param>
		/// <param name="userCertificateValidationCallback">A delegate that is used to validate the certificate supplied by a remote party.</param>
		public void AuthenticateAsServer(X509Certificate serverCertificate, bool clientCertificateRequired, SslProtocols enabledSslProtocols, bool checkCertificateRevocation, RemoteCertificateValidationCallback userCertificateValidationCallback)
		{
            this.secureStream = new SchannelStream(this.networkStream, true, userCertificateValidationCallback);
			this.secureStream.ServerHandshake(serverCertificate, clientCertificateRequired, enabledSslProtocols, checkCertificateRevocation);
			this.clientStream.InnerStream = this.secureStream;
			this.RaiseStateChanged(this.State);
		}

		/// <summary>
		/// Gets the internal <see cref="NetworkStream"/> used to send and receive data.
		/// </summary>
		public NetworkStream NetworkStream
		{
			get
			{
				return this.networkStream;
			}
		}

		public SslInfo GetSslInfo()
		{
			return this.secureStream.GetSslInfo();
		}

		/// <summary>
		/// Closes the secure connection without closing the underlying connection.
		/// </summary>
		public void ShutdownSsl()
		{
			// Requires an active secure stream. Closing it leaves the socket open, and
			// clientStream reverts to plain traffic.
			this.secureStream.Close();
			this.secureStream = null;
			this.clientStream.InnerStream = this.networkStream;
			this.RaiseStateChanged(this.State);
		}
		private void InitializeSocket(AddressFamily family)
		{
			this.socket = new Socket(family, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				// A failure applying options is passed to Marshal instead of being thrown, so the
				// connect still goes ahead.
				this.socketOption.ApplySettings();
			}
			catch (Exception exception)
			{
				this.Marshal(exception);
			}
		}

		/// <summary>
		/// Establishes a connection to an endpoint.
		/// </summary>
        /// <param name="remoteEP"> The endpoint.</param>
        public void Connect(IPEndPoint remoteEP)
		{
			// With a proxy, the socket connects to the proxy and the handshake asks it for
			// remoteEP. The stream is created only after that succeeds.
			switch (this.Proxy.Type)
			{
				case ProxyType.None:
                    this.InitializeSocket(remoteEP.AddressFamily);
                    this.socket.Connect(remoteEP);
					break;
                case ProxyType.Socks4:
                    this.InitializeSocket(this.Proxy.AddressFamily);
                    this.socket.Connect(ResolveEndPoint(this.Proxy.HostNameOrAddress, this.Proxy.Port, this.Proxy.AddressFamily));
                    this.ConnectSocks4(remoteEP);
					break;
                case ProxyType.Socks5:
                    this.InitializeSocket(this.Proxy.AddressFamily);
                    this.socket.Connect(ResolveEndPoint(this.Proxy.HostNameOrAddress, this.Proxy.Port, this.Proxy.AddressFamily));
					this.ConnectSocks5(null, remoteEP);
					throw new IOException("Must use Connect(hostNameOrAddress) when connecting to a Socks5 proxy server.");
                case ProxyType.HttpConnect:
                    this.InitializeSocket(this.Proxy.AddressFamily);
                    this.socket.Connect(ResolveEndPoint(this.Proxy.HostNameOrAddress, this.Proxy.Port, this.Proxy.AddressFamily));
                    this.ConnectHttp(remoteEP);
					break;
			}
            this.CreateStream(remoteEP);
		}

		/// <summary>
		/// Establishes a connection to the specified network host.
		/// </summary>
		/// <param name="addresses">The network host to which you intend to connect.</param>
		public void Connect(IPAddress[] addresses)
		{
			// Tries each address in order until one connects, and rethrows only the last failure.
			// An empty array returns without connecting or raising an error.
			Exception exception = null;
			foreach (IPAddress address in addresses)
			{
				try
				{
					this.Connect(new IPEndPoint(address, this.port));
				}
				catch (Exception error)
				{
					exception = error;
					continue;
				}
				exception = null;
				break;
			}
			if (exception != null)
			{
				throw exception;
			}
		}

		/// <summary>
		/// Establishes a connection to a remote host.
		/// </summary>
		/// <param name="hostNameOrAddress">A hostname or IP Address of the remote host.</param>
		public virtual void Connect(string hostNameOrAddress)
		{
			// SOCKS5 passes the host name to the proxy unresolved. All other modes resolve here,
			// in LocalEndPoint's address family, or IPv4 when none is set.
			if (this.Proxy.Type == ProxyType.Socks5)
			{
				this.InitializeSocket(this.Proxy.AddressFamily);
				this.socket.Connect(ResolveEndPoint(this.Proxy.HostNameOrAddress, this.Proxy.Port, this.Proxy.AddressFamily));
				this.ConnectSocks5(hostNameOrAddress, null);
				// the proxy resolves a host name: only an address is known here
				IPAddress address;
				this.CreateStream(IPAddress.TryParse(hostNameOrAddress, out address) ? new IPEndPoint(address, this.port) : null);
            }
            else
			{
				this.Connect(ResolveEndPoint(hostNameOrAddress, this.port, this.SocketOption.LocalEndPoint == null ? AddressFamily.InterNetwork : this.SocketOption.LocalEndPoint.AddressFamily));
			}
		}

        private void CreateStream(IPEndPoint remoteEndPoint)
        {
            this.remoteEndPoint = remoteEndPoint;
            this.networkStream = new NetworkStream(this.socket);
            this.socketOption.ReceiveTimeout = this.socketOption.ReceiveTimeout;
            this.clientStream = new LoggingStream(this, this.networkStream);
            this.RaiseStateChanged(this.State);
        }

		/// <summary>
		/// Closes the socket connection gracefully.
		/// </summary>
		public virtual void Close()
		{
			this.Close(false);
		}

		/// <summary>
		/// Closes the socket connection immediately, discarding any queued data.
		/// </summary>
		public void Abort()
		{
			this.Close(true);
		}

		private void Close(bool abort)
		{
			lock (this)
			{
				if (this.socket != null)
				{
					// SSL is shut down first so its stream closes before the socket beneath it.
					if (this.secureStream != null)
					{
						this.ShutdownSsl();
					}
					Socket socket = this.socket;
					// Cleared before closing, so a Read failing on another thread sees null and
					// returns empty Data instead of closing again.
					this.socket = null;
					if (abort)
					{
						// Linger on with 0 seconds resets the connection at once and drops unsent
						// data.
						LingerOption lingerOption = new LingerOption(true, 0);
						socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lingerOption);
						socket.Close();
					}
					else
					{
						// Linger off lets Close return at once while queued data is still sent in
						// the background.
						LingerOption lingerOption = new LingerOption(false, 0);
						socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lingerOption);
						socket.Close();
					}
					this.networkStream = null;
					this.clientStream = null;
					this.RaiseStateChanged(this.State);
				}
			}
		}

		/// <summary>
		///Gets the stream used to send and receive data.
		/// </summary>
		/// <returns></returns>
		public virtual Stream GetStream()
		{
			return this.clientStream;
		}

		public Data Read(byte[] buffer, int offset, int size)
		{
			if (this.socket == null)
			{
				throw new SocketException((int)SocketError.NotConnected);
			}
			try
			{
				int count = this.GetStream().Read(buffer, offset, size);
				// A zero-byte read means the peer closed. The connection is closed here and an
				// empty Data is returned, which ReadToEnd relies on to stop.
				if (count == 0)
				{
					this.Close();
				}
				return new Data(buffer, offset, count, this.Encoding);
			}
			catch (Exception exception)
			{
				// NetworkStream wraps socket errors in IOException, so the cause is the inner
				// exception.
				SocketException socketException = exception.InnerException as SocketException;
				if (socketException != null)
				{
					// If the socket was already cleared by Close on another thread, an empty read
					// is returned. Otherwise the exception is rethrown: a timeout leaves the
					// connection open, and any other socket error closes it.
					if (this.socket == null)
					{
						return new Data(buffer, 0, 0, this.Encoding);
					}
					else if (socketException.ErrorCode == (int)SocketError.TimedOut)
					{
                        this.socket.Blocking = false;
                        this.socket.Blocking = true;
					}
					else
					{
						this.Close();
					}
				}
				throw exception;
			}
		}

		public Data Read(byte[] buffer)
		{
			return this.Read(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Reads a received data until the buffer matches one of specified characters.
		/// </summary>
		/// <param name="delimiter">The next string which should be found.</param>
		/// <returns>A received data.</returns>
		public Data Read(string delimiter)
		{
			return this.Read(new string[] { delimiter });
		}

		/// <summary>
		/// Reads a received data until the buffer matches one of the specified characters.
		/// </summary>
		/// <param name="delimiters">A set of the next strings which one of them can be found.</param>
		/// <returns>A received data.</returns>
		public Data Read(string[] delimiters)
		{
			// Reads one byte at a time so nothing past the delimiter is consumed. Only the last
			// delimiterLength bytes are decoded and tested. With delimiters "\r\n" and ">", that
			// length is 2, so after "ok\r\n" it decodes "\r\n" and returns all four bytes with
			// Delimiter "\r\n".
			MemoryStream preData = new MemoryStream();
			try
			{
				byte[] buffer = new byte[1];
				Data data = this.Read(buffer, 0, 1);
				int delimiterLength = 0;
				// Null entries are skipped. An empty string matches after the first byte, and an
				// empty array reads until close or timeout.
				foreach (string delimiter in delimiters)
				{
					if (delimiter != null)
					{
						delimiterLength = Math.Max(delimiterLength, delimiter.Length);
					}
				}
				while (data.Count == 1)
				{
					preData.WriteByte(buffer[0]);
					byte[] b = preData.GetBuffer();
					string lastString = this.Encoding.GetString(b, Math.Max(0, (Int32)preData.Length - delimiterLength), Math.Min((Int32)preData.Length, delimiterLength));
					foreach (string delimiter in delimiters)
					{
						if (delimiter != null && lastString.EndsWith(delimiter))
						{
							return new Data(preData.ToArray(), 0, (int)preData.Length, this.Encoding, delimiter);
						}
					}
					data = this.Read(buffer, 0, 1);
				}
			}
			catch (Exception exception)
			{
				SocketException socketException = exception.InnerException as SocketException;
				// A timeout returns what was gathered so far with a null Delimiter, which tells it
				// apart from a match.
				if (socketException != null && socketException.ErrorCode == (int)SocketError.TimedOut)
				{
					return new Data(preData.ToArray(), 0, (int)preData.Length, this.Encoding, null);
				}
				throw exception;
			}
			// Reached when the peer closed; this data also carries no delimiter.
			return new Data(preData.ToArray(), 0, (int)preData.Length, this.Encoding, null);
		}

		public Data ReadToEnd()
		{
			MemoryStream stream = new MemoryStream();
			byte[] buffer = new byte[1024];
			// Loops until a zero-byte read or a fatal error has closed the socket; a timeout ends
			// it with an exception.
			while (this.Socket != null)
			{
				Data data = this.Read(buffer, 0, buffer.Length);
				stream.Write(buffer, 0, data.Count);
			}
			return new Data(stream.ToArray(), 0, (int)stream.Length, Encoding);
		}

		public void Write(byte[] buffer)
		{
			this.Write(buffer, 0, buffer.Length);
		}

		public void Write(string data)
		{
			this.Write(this.Encoding.GetBytes(data));
		}

		public void Write(byte[] buffer, int offset, int count)
		{
			this.GetStream().Write(buffer, offset, count);
		}

		/// <summary>
		/// Connect to a socks4 proxy server.
		/// </summary>
		/// <param name="remoteEP"></param>
		private void ConnectSocks4(IPEndPoint remoteEP)
		{
			// Request layout: version 4, command 1, big-endian port, four IPv4 address bytes, user
			// id, then a NUL. The fixed part is 1+1+2+4+1 = 9 bytes.
			byte[] buffer = new byte[9 + this.Proxy.Username.Length];
			int index = 0;

			// Socks4 
			buffer[index++] = 4;
			// Connect
			buffer[index++] = 1;
			// Port
			buffer[index++] = (byte)(remoteEP.Port / 0x100);
			// Port 8080 gives 0x1F then 0x90.
			buffer[index++] = (byte)(remoteEP.Port % 0x100);
			// IP
			byte[] ipBytes = remoteEP.Address.GetAddressBytes();
			ipBytes.CopyTo(buffer, index);
			index += 4;
			// Username
			byte[] username = this.Encoding.GetBytes(this.Proxy.Username);
			for (int i = 0; i < username.Length; i++)
			{
				buffer[index++] = username[i];
			}
			// null-termination of the username
			buffer[index] = 0;

			// Now send to proxy
			socket.Send(buffer);
			// The SOCKS4 reply is 8 bytes. Byte 1 is the status: 90 means granted, and 91–93 are
			// refusals.
			byte[] recvbuffer = new byte[8];
			// block for the reply
			socket.Receive(recvbuffer);

			switch (recvbuffer[1])
			{
				case 91:
					// The proxy closes after a refusal, so the rest is drained before the error is
					// reported.
					while (this.socket.Connected && socket.Receive(buffer) > 0)
					{
					}
					throw new System.IO.IOException("Socks4 request rejected or failed.");
				case 92:
					while (this.socket.Connected && socket.Receive(buffer) > 0)
					{
					}
					throw new System.IO.IOException("Socks4 request failed because client is not running identd (or not reachable from the server)");
				case 93:
					while (this.socket.Connected && socket.Receive(buffer) > 0)
					{
					}
					throw new System.IO.IOException("Socks4 request failed because client's identd could not confirm the user ID string in the request");
				case 90:
					break;
			}
		}

		/// <summary>
		/// Connect to an http proxy server.
		/// </summary>
		/// <param name="remoteEP"></param>
		private void ConnectHttp(IPEndPoint remoteEP)
		{
			//Get the request array of bytes
			string req = "CONNECT " + remoteEP.Address.ToString() + ":" + remoteEP.Port.ToString() + " HTTP/1.1" + "\r\n" + "Host: " + remoteEP.Address.ToString() + ":" + remoteEP.Port.ToString();
			// Credentials go as Basic auth: "user:pass" encoded with Encoding.Default, then
			// base64. For example, "a:b" becomes "YTpi".
			if (this.Proxy.Username.Length > 0)
			{
				//if proxy authorization then add the appropriate header
				req += "\r\nProxy-Authorization: Basic ";
				string login = this.Proxy.Username + ":" + this.Proxy.Password;
				byte[] byteLogin = System.Text.Encoding.Default.GetBytes(login);
				string base64 = Convert.ToBase64String(byteLogin);
				req += base64;
			}
			req += "\r\n\r\n";
			byte[] request = Encoding.GetBytes(req);

			socket.Send(request);

			// One byte per Receive, so reading stops exactly at the blank line ending the proxy's
			// headers. Bytes the target sends afterwards stay in the socket for the stream.
			byte[] buffer = new byte[1];
			string response = String.Empty;

			//Wait for the request operation to complete and save
			//the response from the proxy, until we have a
			//complete HTTP response terminated with \r\n\r\n
			while (!response.EndsWith("\r\n\r\n"))
			{
				if (socket.Receive(buffer) == 0)
				{
					throw new System.IO.IOException("A 200 response was not received from the proxy:\r\n" + response);
				}
				response = response + Encoding.GetString(buffer, 0, buffer.Length);
			}
			//check for the code number returned from the proxy

			try
			{
				// "HTTP/1.1 200 ..." has the status code at characters 9 to 11. A shorter reply
				// makes Substring throw, and the catch turns that into the same IOException.
				if (response.Substring(9, 3) != "200")
				{
					throw new System.IO.IOException("A 200 response was not received from the proxy:\r\n" + response);
				}
			}
			catch
			{
				throw new System.IO.IOException("A 200 response was not received from the proxy:\r\n" + response);
			}
		}

		private void ConnectSocks5(string destHostNameOrAddress, IPEndPoint remoteEndPoint)
		{
			// The greeting offers two methods: 0 (no authentication) and 2 (username/password).
			// The 2-byte reply, read into the same buffer, has the chosen method in byte 1.
			byte[] buffer = new byte[4];
			buffer[0] = 0x05; // socks version (5)
			buffer[1] = 0x02;	// 2 methods supported
			buffer[2] = 0x00; // method 0
			buffer[3] = 0x02; // method 2

			socket.Send(buffer);

			socket.Receive(buffer);

			if (buffer[1] == 0)
			{
				ConnectFinal(destHostNameOrAddress, remoteEndPoint);
			}
			else if (buffer[1] == 0x02)
			{
				// Authenticate with username/password
                byte[] authBuf = new byte[3 + Proxy.Username.Length + Proxy.Password.Length];
                // Layout: version 1, username length, username, password length, password. Lengths
                // are single bytes, hence 3 + both lengths.
                int count = 0;

                authBuf[count++] = 0x01; // username/password version (RFC 1929)

                byte[] username = this.Encoding.GetBytes(this.Proxy.Username);
                authBuf[count++] = (byte)username.Length;

                username.CopyTo(authBuf, count);
                count += username.Length;

                byte[] password = this.Encoding.GetBytes(this.Proxy.Password);
                authBuf[count++] = (byte)password.Length;

                password.CopyTo(authBuf, count);
                count += password.Length;

				this.socket.Send(authBuf);
				// The reply is 2 bytes, version then status, with 0 meaning success.
				this.socket.Receive(authBuf);
				if (authBuf[1] == 0)
				{
					ConnectFinal(destHostNameOrAddress, remoteEndPoint);
				}
				else
				{
					throw new System.IO.IOException("Socks5 proxy does not accept the Username/Password provided.");
				}
			}
			else
			{
				// Any other method, such as 0xFF for none acceptable, ends here.
				if (this.Proxy.Username.Length == 0)
				{
					throw new System.IO.IOException("Socks5 proxy requires a Username for authentication.");
				}
				throw new System.IO.IOException("Socks5 proxy does not accept Username/Password authentication.");
			}
		}

		private void ConnectFinal(string destHostNameOrAddress, IPEndPoint remoteEndPoint)
		{
			IPEndPoint actualEndPoint = remoteEndPoint;
			byte[] connectMessage;
			int index = 0;
			// A destination given as text is sent as an IPv4 address when it parses, otherwise as
			// a domain name.
			if (actualEndPoint == null)
			{
				try
				{
					actualEndPoint = new IPEndPoint(IPAddress.Parse(destHostNameOrAddress), this.port);
				}
				catch {}
			}
			if (actualEndPoint != null)
			{
				// ATYP 1: 4 header bytes, 4 address bytes and a 2-byte port make 10.
				connectMessage = new byte[10];
				connectMessage[index++] = 0x05; // Socks5
				connectMessage[index++] = 0x01; // Connect
				connectMessage[index++] = 0x00; // Reserved
				connectMessage[index++] = 0x01; // address type

				byte[] rawAddress = actualEndPoint.Address.GetAddressBytes();
				rawAddress.CopyTo(connectMessage, index);
				index += 4;

				connectMessage[index++] = (byte)(actualEndPoint.Port / 0x100);
				connectMessage[index++] = (byte)(actualEndPoint.Port % 0x100);

				this.socket.Send(connectMessage);
			}
			else
			{
				// the remote endpoint wasn't in IP address format
				// send as name
				connectMessage = new byte[destHostNameOrAddress.Length + 7];
				// ATYP 3 adds a length byte before the name: 4 + 1 + name + 2, so "host" needs 11
				// bytes.
				connectMessage[index++] = 0x05; // Socks5
				connectMessage[index++] = 0x01; // Connect
				connectMessage[index++] = 0x00; // Reserved
				connectMessage[index++] = 0x03; // address type

				byte[] hostNameValue = Encoding.GetBytes(destHostNameOrAddress);
				connectMessage[index++] = (byte)hostNameValue.Length;
				hostNameValue.CopyTo(connectMessage, index);
				index += hostNameValue.Length;

				connectMessage[index++] = (byte)(this.port / 0x100);
				connectMessage[index++] = (byte)(this.port % 0x100);

				this.socket.Send(connectMessage);
			}

			// Only the first 10 bytes of the reply are read. Byte 1 is the SOCKS5 reply code, with
			// 0 meaning success.
			byte[] buffer = new byte[10];
			int bytes = this.socket.Receive(buffer);
			if (bytes > 0)
			{
				switch (buffer[1])
				{
					case 0:
						break;
					case 1:
						throw new System.IO.IOException("Socks5 general SOCKS server failure");
					case 2:
						throw new System.IO.IOException("Socks5 connection not allowed by ruleset");
					case 3:
						throw new System.IO.IOException("Socks5 Network unreachable");
					case 4:
						throw new System.IO.IOException("Socks5 Host unreachable");
					case 5:
						throw new System.IO.IOException("Socks5 Connection to Host refused");
					case 6:
						throw new System.IO.IOException("Socks5 TTL expired");
					case 7:
						throw new System.IO.IOException("Socks5 Command not supported");
					case 8:
						throw new System.IO.IOException("Socks5 Address type not supported");
					default:
						throw new System.IO.IOException("Socks5 unassigned error: " + buffer[1].ToString());
				}
			}
		}
	}
}
