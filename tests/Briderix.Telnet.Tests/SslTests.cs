using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Briderix.Common;
using Licensing;
using Xunit;
using SslStream = System.Net.Security.SslStream;
using SystemProtocols = System.Security.Authentication.SslProtocols;

namespace Briderix.Telnet.Tests
{
	/// <summary>
	/// SSL through Schannel's stand-in (stubs/schannel), against peers played with .NET's SslStream.
	/// </summary>
	public class SslTests
	{
		/// <summary>
		/// The certificate files are looked up beside the test assembly.
		/// </summary>
		private static readonly string Folder = Path.GetDirectoryName(typeof(SslTests).Assembly.Location);
		private static readonly X509Certificate2 Certificate = new X509Certificate2(Path.Combine(Folder, "localhost.pfx"), "localhost");
		private static readonly X509Certificate2 Wildcard = new X509Certificate2(Path.Combine(Folder, "wildcard.pfx"), "wildcard");

		/// <summary>
		/// The peers' certificates are self-signed: their chain is all that may fail.
		/// </summary>
		private static readonly RemoteCertificateValidationCallback SelfSigned = (sender, certificate, chain, errors) => errors == SslPolicyErrors.RemoteCertificateChainErrors;

		public SslTests()
		{
			LicenseValidator.TrialNoticeShown = true;
			Environment.SetEnvironmentVariable("SCHANNEL_PEM", Path.Combine(Folder, "localhost.pem"));
		}

		[Fact]
		public void ClientSecuresTheConnectionAndShutsItDown()
		{
			// The client reads only after both records were sent, so each Read must stop at one
			// record rather than return all it has.
			ManualResetEvent sent = new ManualResetEvent(false);
			using (Peer peer = new Peer(client =>
			{
				Stream plain = client.GetStream();
				// The inner stream stays open after the SSL close, because the test goes on in
				// plain text over it.
				SslStream ssl = new SslStream(plain, true);
				ssl.AuthenticateAsServer(Certificate, false, SystemProtocols.Tls, false);
				Assert.Equal("hi\n", Peer.Latin1.GetString(Peer.ReadUntil(ssl, "\n")));
				Peer.Send(ssl, "yo\n");
				Peer.Send(ssl, "ho\n");
				sent.Set();
				// A read of 0 is the client's SSL shutdown; after it plain bytes flow both ways on
				// the same socket.
				Assert.Equal(0, ssl.Read(new byte[1], 0, 1));
				Peer.Send(plain, "plain\n");
				Assert.Equal("back\n", Peer.Latin1.GetString(Peer.ReadUntil(plain, "\n")));
			}))
			{
				Rexec rexec = new Rexec();
				rexec.ServerPort = peer.Port;
				rexec.Connect("127.0.0.1");
				// The mixed case checks that the host name is matched without regard to case.
				rexec.AuthenticateAsClient("LocalHost", null, SslProtocols.Tls, false, SelfSigned, null);

				Assert.Equal(ConnectionState.ConnectedAndSecure, rexec.State);
				SslInfo info = rexec.GetSslInfo();
				Assert.Equal(SslProtocols.Tls, info.Protocol);
				// The certificate handed back must be the server's own, compared by its raw bytes.
				Assert.Equal(Certificate.GetRawCertData(), info.RemoteCertificate.GetRawCertData());
				rexec.Write("hi\n");
				sent.WaitOne();
				Assert.Equal("yo\n", rexec.Read(new byte[64]).ToString());
				Assert.Equal("ho\n", rexec.Read(new byte[64]).ToString());

				// Ending SSL takes the state back to Connected and leaves the socket open.
				rexec.ShutdownSsl();
				Assert.Equal(ConnectionState.Connected, rexec.State);
				Assert.Equal("plain\n", rexec.Read("\n").ToString());
				rexec.Write("back\n");
				peer.Join();
				rexec.Close();
			}
		}

		[Fact]
		public void ClientReadsTheRecordThatCameWithTheHandshakeEnd()
		{
			using (Peer peer = new Peer(client =>
			{
				// Every write after the first is held, so the end of the handshake and the banner
				// record reach the client together; the client must keep the bytes left over after
				// the handshake.
				HoldingStream holding = new HoldingStream(client.GetStream());
				SslStream ssl = new SslStream(holding, true);
				ssl.AuthenticateAsServer(Certificate, false, SystemProtocols.Tls, false);
				Peer.Send(ssl, "banner\n");
				holding.Release();
				Peer.ReadToEnd(client.GetStream());
			}))
			{
				Rexec rexec = new Rexec();
				rexec.ServerPort = peer.Port;
				// If the banner were lost, Read would wait; the timeout makes the test fail
				// instead of hang.
				rexec.SocketOption.ReceiveTimeout = 5000;
				rexec.Connect("127.0.0.1");
				rexec.AuthenticateAsClient("localhost", null, SslProtocols.Tls, false, SelfSigned, null);

				Assert.Equal("banner\n", rexec.Read("\n").ToString());
				rexec.Close();
				peer.Join();
			}
		}

		[Fact]
		public void WriteLongerThanARecordComesBackTheSame()
		{
			// A TLS record holds at most 16384 bytes, so 40000 bytes take three records: 16384,
			// 16384 and 7232.
			byte[] sent = new byte[40000];
			// A fixed seed gives the same bytes on every run.
			new Random(1).NextBytes(sent);
			using (Peer peer = new Peer(client =>
			{
				SslStream ssl = new SslStream(client.GetStream(), true);
				ssl.AuthenticateAsServer(Certificate, false, SystemProtocols.Tls, false);
				Peer.Send(ssl, Peer.ReadCount(ssl, sent.Length));
			}))
			{
				Rexec rexec = new Rexec();
				rexec.ServerPort = peer.Port;
				rexec.SocketOption.ReceiveTimeout = 5000;
				rexec.Connect("127.0.0.1");
				rexec.AuthenticateAsClient("localhost", null, SslProtocols.Tls, false, SelfSigned, null);

				rexec.Write(sent);
				Assert.Equal(sent, Peer.ReadCount(rexec.GetStream(), sent.Length));
				peer.Join();
				rexec.Close();
			}
		}

		[Fact]
		public void ServerTakesTheClientCertificate()
		{
			using (Peer peer = new Peer(client =>
			{
				// The peer, as client, takes any certificate from the component.
				SslStream ssl = new SslStream(client.GetStream(), true, (sender, certificate, chain, errors) => true);
				ssl.AuthenticateAsClient("localhost", new X509Certificate2Collection(Certificate), SystemProtocols.Tls, false);
				Peer.Send(ssl, "hi\n");
				Assert.Equal("yo\n", Peer.Latin1.GetString(Peer.ReadUntil(ssl, "\n")));
			}))
			{
				X509Certificate received = null;
				Rexec rexec = new Rexec();
				rexec.ServerPort = peer.Port;
				rexec.Connect("127.0.0.1");
				// Requiring a client certificate makes the callback receive the peer's certificate
				// during the handshake.
				rexec.AuthenticateAsServer(Certificate, true, SslProtocols.Tls, false, (sender, certificate, chain, errors) =>
				{
					received = certificate;
					return true;
				});

				Assert.Equal(Certificate.GetRawCertData(), received.GetRawCertData());
				Assert.Equal("hi\n", rexec.Read("\n").ToString());
				rexec.Write("yo\n");
				peer.Join();
				rexec.Close();
			}
		}

		[Fact]
		public void ClientAnswersACertificateRequestFromTheSelectionCallback()
		{
			byte[] received = null;
			using (Peer peer = new Peer(client =>
			{
				SslStream ssl = new SslStream(client.GetStream(), true, (sender, certificate, chain, errors) =>
				{
					received = certificate.GetRawCertData();
					return true;
				});
				// The component gives no certificate list, so the one the server asks for can come
				// only from the selection callback.
				ssl.AuthenticateAsServer(Certificate, true, SystemProtocols.Tls, false);
				Assert.Equal("hi\n", Peer.Latin1.GetString(Peer.ReadUntil(ssl, "\n")));
			}))
			{
				Rexec rexec = new Rexec();
				rexec.ServerPort = peer.Port;
				rexec.Connect("127.0.0.1");
				rexec.AuthenticateAsClient("localhost", null, SslProtocols.Tls, false, SelfSigned, (sender, host, local, remote, issuers) => Certificate);

				rexec.Write("hi\n");
				// Received is set on the peer's thread, so it is compared only after Join.
				peer.Join();
				Assert.Equal(Certificate.GetRawCertData(), received);
				rexec.Close();
			}
		}

		[Fact]
		public void RefusedOrMismatchedCertificateFails()
		{
			using (Peer peer = new Peer(client =>
			{
				SslStream ssl = new SslStream(client.GetStream(), true);
				ssl.AuthenticateAsServer(Certificate, false, SystemProtocols.Tls, false);
				Peer.ReadToEnd(client.GetStream());
			}))
			{
				SslPolicyErrors handed = SslPolicyErrors.None;
				Rexec rexec = new Rexec();
				rexec.ServerPort = peer.Port;
				rexec.Connect("127.0.0.1");

				// The name does not match the certificate and its chain is self-signed; returning
				// false must fail the handshake.
				Assert.Throws<AuthenticationException>(() => rexec.AuthenticateAsClient("example.org", null, SslProtocols.Tls, false, (sender, certificate, chain, errors) =>
				{
					handed = errors;
					return false;
				}, null));
				// Both faults are handed to the callback at once, as one set of flags.
				Assert.Equal(SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateChainErrors, handed);
				rexec.Close();
				peer.Join();
			}
		}

		[Fact]
		public void WildcardCertificateNamesTheHostsBelowIt()
		{
			using (Peer peer = new Peer(client =>
			{
				SslStream ssl = new SslStream(client.GetStream(), true);
				ssl.AuthenticateAsServer(Wildcard, false, SystemProtocols.Tls, false);
				Peer.ReadToEnd(client.GetStream());
			}))
			{
				Rexec rexec = new Rexec();
				rexec.ServerPort = peer.Port;
				rexec.Connect("127.0.0.1");
				rexec.AuthenticateAsClient("www.example.org", null, SslProtocols.Tls, false, SelfSigned, null);

				Assert.Equal(ConnectionState.ConnectedAndSecure, rexec.State);
				rexec.Close();
				peer.Join();
			}
		}

		/// <summary>
		/// Passes the first write on and holds the later ones, until Release sends them in one write.
		/// </summary>
		private sealed class HoldingStream : Stream
		{
			private readonly Stream inner;
			private readonly MemoryStream held = new MemoryStream();
			private bool passed;

			internal HoldingStream(Stream inner)
			{
				this.inner = inner;
			}

			internal void Release()
			{
				// All held bytes go out in a single write.
				inner.Write(held.ToArray(), 0, (int)held.Length);
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				// Only the first write passes straight through; passed stays set after it.
				if (passed)
				{
					held.Write(buffer, offset, count);
				}
				else
				{
					passed = true;
					inner.Write(buffer, offset, count);
				}
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				// Reads are never held.
				return inner.Read(buffer, offset, count);
			}

			public override bool CanRead { get { return true; } }
			public override bool CanSeek { get { return false; } }
			public override bool CanWrite { get { return true; } }
			public override long Length { get { throw new NotSupportedException(); } }
			public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
			/// <summary>
			/// Nothing is buffered on the way to the inner stream, so there is nothing to flush.
			/// </summary>
			public override void Flush() { }
			public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
			public override void SetLength(long value) { throw new NotSupportedException(); }
		}
	}
}
