/*
 * Tests the Telnet client against a scripted Peer that sends raw Telnet bytes and records the
 * client's replies. It covers negotiation and subnegotiation answers, login, refusing unheld
 * options, IAC and CR escaping both ways, reads cut short by the peer closing, login timeouts, and
 * the rules of Option and OptionCollection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Briderix.Common;
using Licensing;
using Xunit;

namespace Briderix.Telnet.Tests
{
	public class TelnetTests
	{
		// What the client sends first: WILL SGA, WILL NAWS, WILL TERMINAL-TYPE, DO SGA, DO ECHO.
		private static readonly byte[] InitialRequests = Peer.Bytes(255, 251, 3, 255, 251, 31, 255, 251, 24, 255, 253, 3, 255, 253, 1);

		public TelnetTests()
		{
			LicenseValidator.TrialNoticeShown = true;
		}

		[Fact]
		public void NegotiatesLogsInAndRunsACommand()
		{
			byte[] negotiation = null;
			List<Command> commands = new List<Command>();
			List<OptionCode> clientOptions = new List<OptionCode>();
			List<OptionCode> serverOptions = new List<OptionCode>();
			using (Peer peer = new Peer(client =>
			{
				Stream stream = client.GetStream();
				// DO TERMINAL-TYPE, DO NAWS, WILL ECHO, then SB TERMINAL-TYPE SEND ending in IAC
				// SE, followed by the first prompt.
				Peer.Send(stream, 255, 253, 24, 255, 253, 31, 255, 251, 1, 255, 250, 24, 1, 255, 240, "login: ");
				// Everything the client sends up to the user name is kept, so the negotiation
				// replies can be checked after the peer ends.
				negotiation = Peer.ReadUntil(stream, "user\r\n");
				Peer.Send(stream, "Password: ");
				Assert.Equal("pass\r\n", Peer.Latin1.GetString(Peer.ReadUntil(stream, "\n")));
				Peer.Send(stream, "Welcome\r\n$ ");
				Assert.Equal("ls\r\n", Peer.Latin1.GetString(Peer.ReadUntil(stream, "\n")));
				Peer.Send(stream, "file1\r\n$ ");
				Peer.ReadToEnd(stream);
			}))
			{
				Telnet telnet = new Telnet();
				telnet.CommandReceived += (sender, e) => commands.Add(e.Command);
				telnet.ClientOptionChanged += (sender, e) => clientOptions.Add(e.Option.Code);
				telnet.ServerOptionChanged += (sender, e) => serverOptions.Add(e.Option.Code);
				telnet.ServerPort = peer.Port;
				telnet.Connect("127.0.0.1");

				// Login returns all the text read up to the final prompt, including the login and
				// password prompts.
				Assert.Equal("login: Password: Welcome\r\n$ ", telnet.Login("user", "pass", "$ ").ToString());
				telnet.Write("ls\r\n");
				Assert.Equal("file1\r\n$ ", telnet.Read("$ ").ToString());
				telnet.Close();
				peer.Join();
			}
			// The window size 80x24 follows DO NAWS, and TERMINAL-TYPE SEND is answered with IS tty.
			Assert.Equal(Peer.Bytes(InitialRequests, 255, 250, 31, 0, 80, 0, 24, 255, 240, 255, 250, 24, 0, "tty", 255, 240, "user\r\n"), negotiation);
			// One CommandReceived per command from the peer: the two DOs, the WILL and the
			// subnegotiation.
			Assert.Equal(new[] { Command.Do, Command.Do, Command.Will, Command.SB }, commands.ToArray());
			Assert.Equal(new[] { OptionCode.TerminalType, OptionCode.WindowSize }, clientOptions.ToArray());
			Assert.Equal(new[] { OptionCode.Echo }, serverOptions.ToArray());
		}

		[Fact]
		public void RefusesUnheldOptionsAndEscapesData()
		{
			byte[] received = null;
			using (Peer peer = new Peer(client =>
			{
				Stream stream = client.GetStream();
				// DO 39 and WILL 39 name an option the client does not hold, then come data with a
				// doubled IAC and a CR followed by NUL.
				Peer.Send(stream, 255, 253, 39, 255, 251, 39, "a", 255, 255, "b\r", 0, "c\n");
				received = Peer.ReadUntil(stream, "y");
			}))
			{
				Telnet telnet = new Telnet();
				telnet.ServerPort = peer.Port;
				telnet.Connect("127.0.0.1");

				Data data = telnet.Read("\n");
				// Buffer can be longer than the data, so only Count bytes are compared. The
				// doubled IAC reads as one 255, and the NUL after CR is dropped.
				Assert.Equal(Peer.Bytes("a", 255, "b\rc\n"), data.Buffer.Take(data.Count));
				telnet.Write(Peer.Bytes(255, "x\ry"));
				// The handler ends once it has read "y", so Join can come before Close here.
				peer.Join();
				telnet.Close();
			}
			// DO 39 is answered WONT 39, WILL 39 DONT 39; IAC is doubled and a lone CR is sent as CR NUL.
			Assert.Equal(Peer.Bytes(InitialRequests, 255, 252, 39, 255, 254, 39, 255, 255, "x\r", 0, "y"), received);
		}

		[Fact]
		public void ReadEndsWhenThePeerClosesInsideACommand()
		{
			using (Peer peer = new Peer(client =>
			{
				Stream stream = client.GetStream();
				Peer.ReadCount(stream, InitialRequests.Length);
				// The peer ends in the middle of a subnegotiation that never gets its IAC SE.
				Peer.Send(stream, "a", 255, 250, 24);
			}))
			{
				Telnet telnet = new Telnet();
				telnet.ServerPort = peer.Port;
				telnet.Connect("127.0.0.1");

				// Read runs on a task so that a hang fails the test after five seconds instead of
				// blocking it.
				Task<Data> read = Task.Run(() => telnet.Read("\n"));
				Assert.True(read.Wait(5000), "Read did not end.");
				Assert.Equal("a", read.Result.ToString());
				Assert.Equal(ConnectionState.Closed, telnet.State);
				peer.Join();
			}
		}

		[Fact]
		public void LoginWhosePromptNeverComesThrows()
		{
			using (Peer peer = new Peer(client => Peer.ReadToEnd(client.GetStream())))
			{
				Telnet telnet = new Telnet();
				telnet.ServerPort = peer.Port;
				telnet.Connect("127.0.0.1");

				// The peer never sends anything, so the first prompt never arrives; with 200 as
				// the last argument the test expects Login to give up with a SocketException.
				Assert.Throws<SocketException>(() => telnet.Login("gin:", "user", "word:", "pass", "$ ", 200));
				telnet.Close();
				peer.Join();
			}
		}

		[Fact]
		public void OptionStateAcceptsOnlyRequests()
		{
			Option option = new Option(OptionCode.Echo);

			Assert.Throws<InvalidOperationException>(() => option.State = OptionState.On);
			option.State = OptionState.RequestOff;
			Assert.Equal(OptionState.RequestOff, option.State);
			// A state given when the option is made stands as it is.
			Assert.Equal(OptionState.On, new Option(OptionCode.Echo, OptionState.On).State);
		}

		[Fact]
		public void AddReplacesAnOptionOfTheSameCode()
		{
			OptionCollection options = new OptionCollection();
			Option replacement = new Option(OptionCode.Echo);
			options.Add(new Option(OptionCode.Echo));
			options.Add(replacement);

			Assert.Same(replacement, options.Single());
		}
	}
}
