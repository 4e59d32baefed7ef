/*
 * Telnet client component built on PtyBase. GetStream hands out a TelnetProtocolStream wrapper in
 * place of the raw socket stream, and that wrapper owns the client and server option collections.
 * HandleCommand, HandleClientOption and HandleServerOption raise the public events, moving onto
 * the SynchronizingObject's thread when it requires invoke. Properties such as Binary, Echo,
 * TerminalType and WindowSize edit those option collections, and some of them resend negotiation
 * while connected. Login runs a prompt-and-answer exchange, and Start runs user code on a thread
 * pool thread with this instance as its argument.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using Briderix.Common;
using Briderix.Telnet.Internal;

namespace Briderix.Telnet
{
public class Telnet : Briderix.Common.PtyBase
    {
        /// <summary>
        /// Line ending appended to the user name and the password that Login sends.
        /// </summary>
        private const string EOF = "\r\n";
        private TelnetProtocolStream telnetStream;
        private CommandEventHandler commandReceived;
        private OptionEventHandler clientOptionChanged;
        private OptionEventHandler serverOptionChanged;

        public Telnet() : this(null) { }
        public Telnet(System.ComponentModel.IContainer container)
        {
            if (container != null)
            {
                container.Add(this);
            }


            // One wrapper is created per component and kept across connections. OnStateChanged
            // refreshes its bb from the base stream.
            telnetStream = new TelnetProtocolStream(this);
            // Port 23 is the standard Telnet port.
            ServerPort = 23;
        }

        protected override void OnStateChanged(EventArgs e)
        {
            // In any state other than Closed, bb is set again from base.GetStream(). On Connected,
            // ResetNegotiation runs first, and both happen before base.OnStateChanged, which is
            // where PtyBase starts its read loop.
            if (State != ConnectionState.Closed)
            {
                //Send Negotiation immediately when connected.
                if (State == ConnectionState.Connected)
                {
                    telnetStream.ResetNegotiation();
                }
                //remember the base stream so it can be refreshed later.
                telnetStream.bb = base.GetStream();
            }
            base.OnStateChanged(e);
        }
        /// <summary>
        /// Callers always receive the protocol wrapper. If no state change has set bb yet, it is
        /// filled from the base stream here.
        /// </summary>
        public override Stream GetStream()
        {
            if (telnetStream.bb == null)
            {
                telnetStream.bb = base.GetStream();
            }
            return telnetStream;
        }



        internal void HandleCommand(CommandEventArgs e)
        {
            // When SynchronizingObject needs invoke, the event is raised on its thread through the
            // synchronous Invoke, so this call blocks until the handlers finish. Otherwise the
            // event is raised on the calling thread.
            if (SynchronizingObject != null && SynchronizingObject.InvokeRequired)
            {
                // WaitCallback serves only as a delegate type that takes one object. That is why
                // each _On wrapper accepts object and casts it back.
                SynchronizingObject.Invoke(new System.Threading.WaitCallback(_OnCommandReceived), new object[] { e });
            }
            else
            {
                _OnCommandReceived(e);
            }
        }


        private void _OnCommandReceived(object e)
        {
            OnCommandReceived(e as CommandEventArgs);
        }

        protected virtual void OnCommandReceived(CommandEventArgs e)
        {
            if (commandReceived != null)
            {
                commandReceived(this, e);
            }
        }
        public event CommandEventHandler CommandReceived
        {
            // Synchronized accessors lock on the instance, so concurrent subscribe and unsubscribe
            // calls cannot lose a handler.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                commandReceived += new CommandEventHandler(value);
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                commandReceived -= new CommandEventHandler(value);
            }
        }


        internal void HandleClientOption(OptionEventArgs e)
        {
            if (SynchronizingObject != null && SynchronizingObject.InvokeRequired)
            {
                SynchronizingObject.Invoke(new System.Threading.WaitCallback(_OnClientOptionChanged), new object[] { e });
            }
            else
            {
                _OnClientOptionChanged(e);
            }
        }

        private void _OnClientOptionChanged(object e)
        {
            OnClientOptionChanged(e as OptionEventArgs);
        }

        protected virtual void OnClientOptionChanged(OptionEventArgs e)
        {
            if (clientOptionChanged != null)
            {
                clientOptionChanged(this, e);
            }
        }
        public event OptionEventHandler ClientOptionChanged
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                clientOptionChanged += new OptionEventHandler(value);
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                clientOptionChanged -= new OptionEventHandler(value);
            }
        }

        internal void HandleServerOption(OptionEventArgs e)
        {
            if (SynchronizingObject != null && SynchronizingObject.InvokeRequired)
            {
                SynchronizingObject.Invoke(new System.Threading.WaitCallback(_OnServerOptionChanged), new object[] { e });
            }
            else
            {
                _OnServerOptionChanged(e);
            }
        }

        private void _OnServerOptionChanged(object e)
        {
            OnServerOptionChanged(e as OptionEventArgs);
        }

        protected virtual void OnServerOptionChanged(OptionEventArgs e)
        {
            if (serverOptionChanged != null)
            {
                serverOptionChanged(this, e);
            }
        }
        public event OptionEventHandler ServerOptionChanged
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                serverOptionChanged += new OptionEventHandler(value);
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                serverOptionChanged -= new OptionEventHandler(value);
            }
        }

        /// <summary>
        /// The getter reports only the server side. The setter changes TransmitBinary on both
        /// sides, and while connected each SetState call resends the initial requests, so one
        /// assignment sends them twice.
        /// </summary>
        public OptionState Binary
        {
            get { return GetState(OptionCode.TransmitBinary, ServerOptions); }
            set
            {
                SetState(OptionCode.TransmitBinary, telnetStream.ServerOptions, value);
                SetState(OptionCode.TransmitBinary, telnetStream.ClientOptions, value);
            }
        }
        public OptionCollection ClientOptions
        {
            get { return telnetStream.ClientOptions; }
        }
        public OptionState Echo
        {
            // Echo is read and set only in the server options, and a missing option reads as Off.
            get { return GetState(OptionCode.Echo, ServerOptions); }
            set { SetState(OptionCode.Echo, telnetStream.ServerOptions, value); }
        }
        public OptionCollection ServerOptions
        {
            get { return telnetStream.ServerOptions; }
        }

        public int ServerPort
        {
            get { return port; }
            set { port = value; }
        }


        /// <summary>
        /// The sub-option is a zero byte, the TERMINAL-TYPE IS code, followed by the encoded name,
        /// and the getter skips that first byte. Example: 'VT100' is stored as 00 'V' 'T' '1' '0'
        /// '0'. Setting an empty string removes the option.
        /// </summary>
        public string TerminalType
        {
            get
            {
                Option option = telnetStream.ClientOptions.Find(OptionCode.TerminalType);
                return (option == null ? "" : Encoding.GetString(option.SubOption, 1, option.SubOption.Length - 1));
            }
            set
            {
                Option option = telnetStream.ClientOptions.Find(OptionCode.TerminalType);
                // A null value makes Encoding.GetBytes throw ArgumentNullException before any
                // option is changed.
                byte[] v = Encoding.GetBytes(value);
                byte[] subOption = new byte[v.Length + 1];
                System.Array.Copy(v, 0, subOption, 1, v.Length);
                subOption[0] = (byte)0;
                if (value != "")
                {
                    if (option == null)
                    {
                        telnetStream.ClientOptions.Add(new Option(OptionCode.TerminalType, subOption));
                    }
                    else
                    {
                        option.SubOption = subOption;
                    }
                }
                else if (option != null)
                {
                    telnetStream.ClientOptions.Remove(option);
                }
            }
        }

        /// <summary>
        /// The sub-option stores width and then height as two bytes each, high byte first. Example:
        /// 80x24 becomes 00 50 00 18, and the getter rebuilds it as 0*256+80 by 0*256+24.
        /// </summary>
        public System.Drawing.Size WindowSize
        {
            get
            {
                Option option = telnetStream.ClientOptions.Find(OptionCode.WindowSize);
                if (option == null)
                {
                    // A missing option reads as 0x0, the same value that the setter uses to remove
                    // it.
                    return new System.Drawing.Size(0, 0);
                }
                else
                {
                    return new System.Drawing.Size(option.SubOption[0] * 256 + option.SubOption[1], option.SubOption[2] * 256 + option.SubOption[3]);
                }
            }
            set
            {
                Option option = telnetStream.ClientOptions.Find(OptionCode.WindowSize);
                // 0x0 removes the option, passing whatever Find returned to Remove, including
                // null.
                if (value.Height == 0 && value.Width == 0)
                {
                    telnetStream.ClientOptions.Remove(option);
                    return;
                }
                byte[] subOption = new byte[4];
                // Only the low 16 bits of each dimension survive. For example, width 70000 is sent
                // as 17*256+112 = 4464.
                subOption[0] = (byte)(value.Width / 256);
                subOption[1] = (byte)(value.Width % 256);
                subOption[2] = (byte)(value.Height / 256);
                subOption[3] = (byte)(value.Height % 256);
                if (option == null)
                {
                    telnetStream.ClientOptions.Add(new Option(OptionCode.WindowSize, subOption));
                }
                else
                {
                    option.SubOption = subOption;
                }
            }
        }
        ///<summary>
        ///Attempts to log-in to standard Windows Telnet Service. Throws exceptions if log-in fails.
        ///</summary>
        ///<returns>Data received up to the command prompt.</returns>
        public Briderix.Common.Data Login(string username, string password, string commandPrompt)
        {
            // The default prompts 'gin:' and 'word:' match the endings of 'login:' and 'password:'
            // in either case of the first letter. The receive timeout is 6000 ms.
            return Login("gin:", username, "word:", password, commandPrompt, 6000);
        }
        public Briderix.Common.Data Login(string usernamePrompt, string username, string passwordPrompt, string password, string commandPrompt, int timeout)
        {

            // The receive timeout is replaced for the whole exchange and restored in finally, even
            // when a prompt is missed.
            int oldTimeout = SocketOption.ReceiveTimeout;
            SocketOption.ReceiveTimeout = timeout;
            try
            {
                System.IO.MemoryStream m = new MemoryStream();
                //Wait for Log-In
                Data data = Read(usernamePrompt);
                // A null Delimiter means the prompt was not seen before the read ended. This is
                // reported as SocketException 10060, the Winsock timeout code.
                if (data.Delimiter == null) { throw new System.Net.Sockets.SocketException(10060); }
                // All text received before each prompt is collected so that the returned Data
                // covers the whole exchange.
                m.Write(data.Buffer, 0, data.Count);
                Write(username + EOF);

                //Wait for Password
                data = Read(passwordPrompt);
                if (data.Delimiter == null) { throw new System.Net.Sockets.SocketException(10060); }
                m.Write(data.Buffer, 0, data.Count);
                Write(password + EOF);

                //Wait for Command Prompt
                data = Read(commandPrompt);
                if (data.Delimiter == null) { throw new System.Net.Sockets.SocketException(10060); }
                m.Write(data.Buffer, 0, data.Count);
                // GetBuffer returns the stream's entire internal array, so the length
                // (int)m.Length limits the result to the bytes actually written.
                return new Data(m.GetBuffer(), 0, (int)m.Length, Encoding);
            }
            finally
            {
                SocketOption.ReceiveTimeout = oldTimeout;
            }
        }
        public byte[] SendSubOption(OptionCode code, byte[] subOption)
        {
            return telnetStream.SendSubOption(code, subOption);
        }
        public byte[] SendOption(Command command, OptionCode code)
        {
            return telnetStream.SendOptionCommand(command, code);
        }
        public byte[] SendCommand(Command command)
        {
            return telnetStream.SendCommand(command);
        }

        public void Refresh()
        {
            // Resends the initial option requests from the current collections without changing
            // any option.
            telnetStream.SendInitialRequests();
        }


     private OptionState GetState(OptionCode code, OptionCollection options)
        {
            Option option = options.Find(code);
            return (option == null ? OptionState.Off : option.State);
        }

        /// <summary>
        /// When the connection is Closed and the state is Off, the option is dropped entirely. In
        /// every other case it is added or updated.
        /// </summary>
        private void SetState(OptionCode code, OptionCollection options, OptionState state)
        {
            if (state == OptionState.Off && State == ConnectionState.Closed)
            {
                options.Remove(options.Find(code));
            }
            else
            {
                Option option = options.Find(code);
                if (option == null)
                {
                    options.Add(new Option(code, null, state));
                }
                else
                {
                    option.State = state;
                }
                //if connected send the updated negotiation.
                if (State != ConnectionState.Closed)
                {
                    // While connected, the change reaches the server through a full resend of the
                    // initial requests, not just the changed option.
                    telnetStream.SendInitialRequests();
                }
            }
        }
        /// <summary>
        /// Creates an asynchronous thread pool item that will invoke your delegate in a new thread.
        /// If the delegate calls Sleep or WaitOne, it will block a thread pool thread and cause a delay
        /// in threads being executed.
        /// </summary>                                  
        public void Start(TelnetThreadStart worker, Object state)
        {
            // The user state is packed as the only element of WorkItem.Arguments.
            // InvokeThreadStart reads it back as Arguments[0] and calls the worker with this
            // component.
            ThreadPool.QueueUserWorkItem(RunWorkItem, new WorkItem(worker, new Object[] { state }));
        }

        /// <summary>
        /// The callback is cast back to TelnetThreadStart. A delegate of any other type would make
        /// the cast yield null and the call throw.
        /// </summary>
        internal override void InvokeThreadStart(WorkItem e)
        {
            (e.Callback as TelnetThreadStart).Invoke(this, e.Arguments[0]);
        }
    }
}
