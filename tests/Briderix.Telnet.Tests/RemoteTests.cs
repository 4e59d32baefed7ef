using System;
using System.IO;
using System.Net;
using System.Text;
using Briderix.Common;
using Licensing;
using Xunit;

namespace Briderix.Telnet.Tests
{
	public class RemoteTests
	{
		public RemoteTests()
		{
			LicenseValidator.TrialNoticeShown = true;
		}

		[Fact]
		public void RexecSendsItsFieldsAndReadsTheOutput()
		{
			int clientPort;
			byte[] request = Exchange(port =>
			{
				Rexec rexec = new Rexec();
				rexec.Encoding = Encoding.UTF8;
				rexec.ServerPort = port;
				rexec.Connect("127.0.0.1");
				// The ü takes two bytes in UTF-8, so this field is seven bytes for six characters.
				rexec.Execute("jürgen", "pass", "ls");
				return rexec;
			}, out clientPort);

			// A field is sent as its encoded bytes, however many there are.
			Assert.Equal(Peer.Bytes(0, Encoding.UTF8.GetBytes("jürgen"), 0, "pass", 0, "ls", 0), request);
		}

		[Fact]
		public void RshSendsItsFieldsFromAReservedPort()
		{
			int clientPort;
			byte[] request = Exchange(port =>
			{
				Rsh rsh = new Rsh();
				rsh.ServerPort = port;
				rsh.Connect("127.0.0.1");
				rsh.Execute("remote", "ls", "local");
				return rsh;
			}, out clientPort);

			// The first of the four fields is empty, and the local user comes before the remote
			// one.
			Assert.Equal(Peer.Bytes(0, "local", 0, "remote", 0, "ls", 0), request);
			// The connection has to come from a reserved port, here checked as 512 to 1023.
			Assert.InRange(clientPort, 512, 1023);
		}

		[Fact]
		public void RloginSendsTerminalTypeAndSpeedFromAReservedPort()
		{
			int clientPort;
			byte[] request = Exchange(port =>
			{
				Rlogin rlogin = new Rlogin();
				rlogin.ServerPort = port;
				rlogin.Connect("127.0.0.1");
				rlogin.Login("remote", "local");
				return rlogin;
			}, out clientPort);

			// With no terminal given, type and speed go in one field as "vt320/19200".
			Assert.Equal(Peer.Bytes(0, "local", 0, "remote", 0, "vt320/19200", 0), request);
			Assert.InRange(clientPort, 512, 1023);
		}

		[Fact]
		public void ServerErrorByteGivesTheServersText()
		{
			// Each client throws from the call that reads the server's reply, not from Connect.
			AssertServerError(port => { Rexec rexec = new Rexec(); rexec.ServerPort = port; rexec.Connect("127.0.0.1"); rexec.Execute("user", "pass", "ls"); });
			AssertServerError(port => { Rsh rsh = new Rsh(); rsh.ServerPort = port; rsh.Connect("127.0.0.1"); rsh.Execute("user", "ls"); });
			AssertServerError(port => { Rlogin rlogin = new Rlogin(); rlogin.ServerPort = port; rlogin.Connect("127.0.0.1"); rlogin.Login("user"); });
		}

		private static void AssertServerError(Action<int> run)
		{
			using (Peer peer = new Peer(client =>
			{
				Stream stream = client.GetStream();
				ReadFields(stream);
				// A first byte of 1 marks failure, and the text after it becomes the exception's
				// message.
				Peer.Send(stream, 1, "Permission denied.\n");
			}))
			{
				IOException error = Assert.Throws<IOException>(() => run(peer.Port));
				Assert.Equal("Permission denied.\n", error.Message);
				peer.Join();
			}
		}

		/// <summary>
		/// Runs a client against a peer that reads its fields and answers with success and a line of output,
		/// which the client reads back; returns the fields and the client's port.
		/// </summary>
		private static byte[] Exchange(Func<int, TcpBase> run, out int clientPort)
		{
			byte[] request = null;
			int port = 0;
			using (Peer peer = new Peer(client =>
			{
				// On the peer's side the remote end point is the client's local port.
				port = ((IPEndPoint)client.Client.RemoteEndPoint).Port;
				Stream stream = client.GetStream();
				request = ReadFields(stream);
				// The status byte 0 is taken by Execute or Login, so a later Read sees only
				// "file1\r\n".
				Peer.Send(stream, 0, "file1\r\n");
				// Reading to the end keeps the peer open until the client closes.
				Peer.ReadToEnd(stream);
			}))
			{
				TcpBase remote = run(peer.Port);
				Assert.Equal("file1\r\n", remote.Read("\n").ToString());
				remote.Close();
				peer.Join();
			}
			// Both values are set on the peer's thread and read only after Join.
			clientPort = port;
			return request;
		}

		/// <summary>
		/// Reads the four NUL-terminated fields that each of these clients sends first.
		/// </summary>
		private static byte[] ReadFields(Stream stream)
		{
			MemoryStream fields = new MemoryStream();
			// The loop counts NULs, not bytes, so fields of any length are read whole.
			for (int count = 0; count < 4; )
			{
				// One byte at a time, so nothing after the fourth NUL is taken from the stream.
				byte b = Peer.ReadCount(stream, 1)[0];
				fields.WriteByte(b);
				if (b == 0)
				{
					count++;
				}
			}
			return fields.ToArray();
		}
	}
}
