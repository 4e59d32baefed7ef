using System;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using TelnetProtocol;
using System.Windows.Forms;
using System.Drawing;
using Briderix.Common;

namespace Briderix.Common
{
	/// <summary>
	/// Base class for Pty style programs <see cref="Briderix.Telnet.Telnet"/>, <see cref="Briderix.Telnet.Rlogin"/>.
	/// </summary>
	public class PtyBase : TcpBase
	{
		private TextBoxBase pty;
		/// <summary>
		/// Kept so that the exact delegate added on connect can be removed on close.
		/// </summary>
		private KeyPressEventHandler keyPressEvent;

		internal PtyBase() {}

		/// <summary>
		/// The TextBoxBase object to use as a terminal emulator.
		/// </summary>
		public TextBoxBase Pty
		{
			get { return pty; }
			set
			{
				// The text box becomes the synchronizing object if none is set, so events are
				// raised on its thread. Multiline is forced so that received line breaks are
				// displayed.
				if (value != null)
				{
					if (SynchronizingObject == null)
						SynchronizingObject = value;
					value.Multiline = true;
				}
				pty = value;
			}
		}

		/// <summary>
		/// Each key is sent at once, and Handled stops the box from echoing it locally. A write
		/// failure is appended to the terminal instead of being thrown from the UI event.
		/// </summary>
		private void pty_KeyPressed(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			e.Handled = true;
			byte[] b = Encoding.GetBytes(e.KeyChar.ToString());
			try	{ Write(b); }
			catch(Exception ex)	{ pty.Text += "\r\n" + ex.ToString(); }
		}

		/// <summary>
		/// Do not call directly. Called by the <see cref="TcpBase"/> class when data has arrived.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		protected override void OnData(DataEventArgs e)
		{
			if (pty != null)
			{
				pty.Text += e.Data.ToString();
				// Moves the caret past the end of the text so that ScrollToCaret shows the newest
				// output.
				pty.SelectionStart = pty.MaxLength;
				pty.ScrollToCaret();
			}
			base.OnData(e);	// Raise the "Data" event
		}

		/// <summary>
		/// Do not call directly. Called by the <see cref="TcpBase"/> class when the connection state has been changed.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		protected override void OnStateChanged(System.EventArgs e)
		{
			if (pty != null)
			{
				if (State == ConnectionState.Connected)
				{
					// The handler is stored so that the same delegate can be removed when the
					// connection closes. A pool thread starts reading.
					keyPressEvent = new KeyPressEventHandler(pty_KeyPressed);
					pty.KeyPress += keyPressEvent;
					ThreadPool.QueueUserWorkItem(new WaitCallback(pty_worker),null);
					pty.Focus();
				}
				else if (State == ConnectionState.Closed)
					pty.KeyPress -= keyPressEvent;
			}
			base.OnStateChanged(e);	// Raise the "StateChanged" event
		}

		/// <summary>
		/// Reads in 1024-byte chunks until Socket is null. Any exception ends the loop and is
		/// handed to Marshal.
		/// </summary>
		private void pty_worker(object arg)
		{
			try
			{
				byte[] b = new byte[1024];
				while (Socket != null) Marshal(Read(b,0,b.Length),null);
			}
			catch(Exception ex) { Marshal(ex); }
		}
	}
}

namespace Briderix.Telnet
{
	/// <summary>
	/// Telnet client.
	/// </summary>
	public class Telnet : PtyBase
	{
		/// <summary>
		/// Telnet lines end with CR LF.
		/// </summary>
		private const string defaultEOL = "\r\n";
		private TelnetStream stream;
		private CommandEventHandler commandReceivedEvent;
		private OptionEventHandler clientOptionChangedEvent;
		private OptionEventHandler serverOptionChangedEvent;
		
		/// <summary>
		/// Initializes an instance of the Telnet class.
		/// </summary>
		public Telnet() : this(null) {}

		/// <summary>
		/// Initializes an instance of the Telnet class.
		/// </summary>
		/// <param name="container">The container for this component.</param>
		public Telnet(IContainer container)
		{
			if (container != null)
				container.Add(this);

			// Created before any connection exists; its inner stream is attached on connect or on
			// the first GetStream call.
			stream = new TelnetStream(this);
			port = 23;
		}
			
		/// <summary>
		/// Do not call directly. Called by the <see cref="TcpBase"/> class when the connection state has been changed.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		protected override void OnStateChanged(System.EventArgs e)
		{
			// Option negotiation is reset on every new connection so that state from an earlier
			// session does not carry over. The inner stream is then replaced with the new socket
			// stream.
			if (State != ConnectionState.Closed)
			{
				// if we're connected, reset the option negotiation.
				if (State == ConnectionState.Connected)
					stream.ResetState();

				stream.InnerStream = base.GetStream();
			}
			base.OnStateChanged(e);	// Raise the "StateChanged" event
		}

		/// <summary>
		/// Returns the stream used to send and receive data, with Telnet commands and options handled.
		/// </summary>
		/// <returns>The Telnet stream.</returns>
		public override Stream GetStream()
		{
			// Attaches the socket stream on first use if no state change has done so yet.
			if (stream.InnerStream == null)
				stream.InnerStream = base.GetStream();
			return stream;
		}

		#region ---- Option member code ----

		/// <summary>
		/// Occurs when a Telnet command is received from the server.
		/// </summary>
		public event CommandEventHandler CommandReceived
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { commandReceivedEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { commandReceivedEvent -= value; }
		}
		/// <summary>
		/// Handlers run on the synchronizing object's thread when needed. Invoke waits, so the
		/// caller blocks until every handler returns.
		/// </summary>
		internal void RaiseCommandReceived(CommandEventArgs e)	{ if (SynchronizingObject != null && SynchronizingObject.InvokeRequired) SynchronizingObject.Invoke(new WaitCallback(OnCommand), new object[]{e}); else OnCommand(e); }
		private void OnCommand(object state) { OnCommandReceived(state as CommandEventArgs); }

		/// <summary>
		/// Raises the <see cref="CommandReceived">CommandReceived</see> event.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		protected virtual void OnCommandReceived(CommandEventArgs e)
		{
			if (commandReceivedEvent != null)
				commandReceivedEvent(this,e);
		}

		/// <summary>
		/// Occurs when a client option changes during option negotiation.
		/// </summary>
		public event OptionEventHandler ClientOptionChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { clientOptionChangedEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { clientOptionChangedEvent -= value; }
		}
		internal void RaiseClientOptionChanged(OptionEventArgs e) { if (SynchronizingObject != null && SynchronizingObject.InvokeRequired) SynchronizingObject.Invoke(new WaitCallback(OnClientOption), new object[]{e}); else OnClientOption(e); }
		private void OnClientOption(object state) { OnClientOptionChanged(state as OptionEventArgs); }
		
		/// <summary>
		/// Raises the <see cref="ClientOptionChanged">ClientOptionChanged</see> event.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		protected virtual void OnClientOptionChanged(OptionEventArgs e)
		{
			if (clientOptionChangedEvent != null)
				clientOptionChangedEvent(this,e);
		}

		/// <summary>
		/// Occurs when a server option changes during option negotiation.
		/// </summary>
		public event OptionEventHandler ServerOptionChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { serverOptionChangedEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { serverOptionChangedEvent -= value; }
		}
		internal void RaiseServerOptionChanged(OptionEventArgs e) { if (SynchronizingObject != null && SynchronizingObject.InvokeRequired) SynchronizingObject.Invoke(new WaitCallback(OnServerOption), new object[]{e}); else OnServerOption(e); }
		private void OnServerOption(object state) { OnServerOptionChanged(state as OptionEventArgs); }
		
		/// <summary>
		/// Raises the <see cref="ServerOptionChanged">ServerOptionChanged</see> event.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		protected virtual void OnServerOptionChanged(OptionEventArgs e)
		{
			if (serverOptionChangedEvent != null)
				serverOptionChangedEvent(this,e);
		}

		/// <summary>
		/// Tells the Telnet object if the Telnet device should treat all data characters as 8-bit data.
		/// </summary>
		public OptionState Binary
		{
			// Reads only the server side, but setting it requests binary mode in both directions.
			get { return GetOptionState(OptionCode.TransmitBinary,ServerOptions); }
			set
			{
				SetOptionState(OptionCode.TransmitBinary,stream.ServerOptions,value);
				SetOptionState(OptionCode.TransmitBinary,stream.ClientOptions,value);
			}
		}

		/// <summary>
		/// Returns the collection containing all the current client negotiated options.
		/// </summary>
		public OptionCollection ClientOptions	{ get { return stream.ClientOptions; } }

		/// <summary>
		/// Tells the Telnet object if the Telnet device should echo characters.
		/// </summary>
		public OptionState Echo
		{
			get { return GetOptionState(OptionCode.Echo,ServerOptions); }
			set { SetOptionState(OptionCode.Echo,stream.ServerOptions,value); }
		}

		/// <summary>
		/// Returns the collection containing all the current server negotiated options.
		/// </summary>
		public OptionCollection ServerOptions	{ get { return stream.ServerOptions; } }

		/// <summary>
		/// The Telnet server port.
		/// </summary>
		public int ServerPort
		{
			get { return port; }
			set	{ port = value; }
		}

		/// <summary>
		/// Tells the Telnet object the type of terminal being emulated. Must match case exactly.
		/// </summary>
		public string TerminalType
		{
			get
			{
				Option opt = stream.ClientOptions.Find(OptionCode.TerminalType);
				if (opt == null) return "";
				// SubOption[0] holds the IS code and is skipped. For example
				// [0,'v','t','1','0','0'] reads as "vt100".
				return Encoding.GetString(opt.SubOption,1,opt.SubOption.Length - 1);
			}
			set
			{
				Option opt = stream.ClientOptions.Find(OptionCode.TerminalType);
				byte[] terminalType = Encoding.GetBytes(value);
				byte[] subOption = new byte[terminalType.Length + 1];

				Array.Copy(terminalType,0,subOption,1,terminalType.Length);
				subOption[0] = (byte)StateCode.Is;
				// An empty string removes the option instead of sending an empty terminal type.
				if (value != "")
				{
					if (opt == null) stream.ClientOptions.Add(new Option(OptionCode.TerminalType,subOption));
					else opt.SubOption = subOption;
				}
				else
				{
					if (opt != null) stream.ClientOptions.Remove(opt);
				}
			}
		}

		/// <summary>
		/// Tells the Telnet object the window size of the terminal being emulated.
		/// </summary>
		public Size WindowSize
		{
			get
			{
				Option opt = stream.ClientOptions.Find(OptionCode.WindowSize);
				if (opt == null) return new Size(0,0);
				// Width and height are each two bytes, high byte first. For example 80x24 is
				// stored as 00 50 00 18, so each value must fit in 16 bits.
				return new Size(opt.SubOption[0] * 0x100 + opt.SubOption[1],opt.SubOption[2] * 0x100 + opt.SubOption[3]);
			}
			set
			{
				Option opt = stream.ClientOptions.Find(OptionCode.WindowSize);
				// A size of 0x0 removes the option, which matches the getter returning 0x0 when
				// the option is absent.
				if (value.Height == 0 && value.Width == 0)
				{
					stream.ClientOptions.Remove(opt);
				}
				else
				{
					byte[] subOption = new byte[4];
					subOption[0] = (byte)(value.Width / 0x100);
					subOption[1] = (byte)(value.Width % 0x100);
					subOption[2] = (byte)(value.Height / 0x100);
					subOption[3] = (byte)(value.Height % 0x100);

					if (opt == null) stream.ClientOptions.Add(new Option(OptionCode.WindowSize,subOption));
					else opt.SubOption = subOption;
				}
			}
		}
		#endregion

		#region ---- Public member methods ----
		/// <summary>
		/// Connects to a Telnet server using default prompts.
		/// </summary>
		/// <param name="username">The username to connect with.</param>
		/// <param name="password">The password to connect with.</param>
		/// <param name="commandPrompt">The command prompt to wait for after the username and password are sent.</param>
		/// <returns>Returns all data up to and including the command prompt.</returns>
		public Data Login(string username,string password,string commandPrompt)
		{
			// "gin:" and "word:" match the endings of "login:" and "Password:" whatever the case
			// of the first letter. The timeout is 6000 ms.
			return Login("gin:",username,"word:",password,commandPrompt,6000);
		}

		/// <summary>
		/// Connects to a Telnet server.
		/// </summary>
		/// <param name="usernamePrompt">The username prompt to wait for before sending the username.</param>
		/// <param name="username">The username to connect with.</param>
		/// <param name="passwordPrompt">The password prompt to wait for before sending the password.</param>
		/// <param name="password">The password to connect with.</param>
		/// <param name="commandPrompt">The command prompt to wait for after the username and password are sent.</param>
		/// <param name="timeout">The amount of time to wait for the prompt before throwing a SocketException.</param>
		/// <returns>Returns all data up to and including the command prompt.</returns>
		public Data Login(string usernamePrompt,string username,string passwordPrompt,string password,string commandPrompt,int timeout)
		{
			// The caller's receive timeout is swapped for the login timeout and restored in
			// finally, even when a prompt is missed.
			int receiveTimeout = SocketOption.ReceiveTimeout;

			SocketOption.ReceiveTimeout = timeout;
			try
			{
				MemoryStream received = new MemoryStream();

				Data data = Read(usernamePrompt);
				// A null delimiter means the prompt was not seen before the timeout, which is
				// reported as TimedOut.
				if (data.Delimiter == null) throw new SocketException((int)SocketError.TimedOut);
				
				received.Write(data.Buffer,0,data.Count);
				Write(username + defaultEOL);
			
				data = Read(passwordPrompt);
				if (data.Delimiter == null) throw new SocketException((int)SocketError.TimedOut);
				
				received.Write(data.Buffer,0,data.Count);
				Write(password + defaultEOL);
			
				data = Read(commandPrompt);
				if (data.Delimiter == null) throw new SocketException((int)SocketError.TimedOut);

				received.Write(data.Buffer,0,data.Count);
				// GetBuffer can return an array longer than the data, so the stream length limits
				// the result.
				return new Data(received.GetBuffer(),0,(int)received.Length,Encoding);
			}
			finally { SocketOption.ReceiveTimeout = receiveTimeout; }
		}

		/// <summary>
		/// Sends the specified client sub-option to the server.
		/// </summary>
		/// <param name="code">The code indicating the sub-option to send.</param>
		/// <param name="subOption">The sub-option data to send.</param>
		/// <returns>The option specified.</returns>
		public byte[] SendSubOption(OptionCode code,byte[] subOption)
		{
			return stream.SendSubOption(code,subOption);
		}

		/// <summary>
		/// Sends the specified client command and option to the server.
		/// </summary>
		/// <param name="command">The command to send.</param>
		/// <param name="code">The option code to send.</param>
		/// <returns>The option sent to the server.</returns>
		public byte[] SendOption(Command command,OptionCode code)
		{
			return stream.SendCommand(command,code);
		}

		/// <summary>
		/// Sends the specified command to the server.
		/// </summary>
		/// <param name="command">The command to send.</param>
		/// <returns>The command sent to the server.</returns>
		public byte[] SendCommand(Command command)
		{
			return stream.SendCommand(command);
		}

		/// <summary>
		/// Send all client options to the server.
		/// </summary>
		public void Refresh()
		{
			stream.SendInitialRequests();
		}
		#endregion

		#region ---- Private member methods ----

		private OptionState GetOptionState(OptionCode code,OptionCollection options)
		{
			Option option = options.Find(code);
			return option != null ? option.State : OptionState.Off;
		}

		private void SetOptionState(OptionCode code,OptionCollection options,OptionState optionState)
		{
			// Off is accepted only while closed, where it removes the option. Otherwise the value
			// goes through Option.State, which accepts only RequestOn, RequestOff and Allow.
			if (optionState == OptionState.Off && State == ConnectionState.Closed)
				options.Remove(options.Find(code));
			else
			{
				Option option = options.Find(code);
				if (option == null)
					options.Add(new Option(code,null,optionState));
				else
					option.State = optionState;
			}
			// While a connection is open, every change resends the client requests so that it
			// takes effect at once.
			if (State != ConnectionState.Closed)
				stream.SendInitialRequests();			
		}
		#endregion

		#region ---- Worker methods ----
		/// <summary>
		/// Used to run a <see cref="TelnetThreadStart">TelnetThreadStart</see> delegate on a pool thread.
		/// </summary>
		/// <param name="worker">The TelnetThreadStart delegate to run.</param>
		/// <param name="state">A object passed to the delegate when it is invoked.</param>
		public void Start(TelnetThreadStart worker,object state)
		{
			// The state object is wrapped as the only argument, and RunWorkItem passes it to the
			// worker.
			ThreadPool.QueueUserWorkItem(new WaitCallback(this.ProcessWorkItem),new ComponentBase.WorkItem(worker,new object[]{state}));
		}
		
		internal override void RunWorkItem(ComponentBase.WorkItem work)
		{
			(work.Callback as TelnetThreadStart)(this,work.Arguments[0]);
		}
		#endregion
	}
}
