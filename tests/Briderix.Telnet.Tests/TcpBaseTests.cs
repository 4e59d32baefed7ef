using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Briderix.Common;
using Licensing;
using Xunit;

namespace Briderix.Telnet.Tests
{
	public class TcpBaseTests
	{
		public TcpBaseTests()
		{
			LicenseValidator.TrialNoticeShown = true;
		}

		[Fact]
		public void RaisesLogAndStateChangedAndCloses()
		{
			using (Peer peer = new Peer(client =>
			{
				Stream stream = client.GetStream();
				Assert.Equal("hi", Peer.Latin1.GetString(Peer.ReadCount(stream, 2)));
				Peer.Send(stream, "yo");
				Peer.ReadToEnd(stream);
			}))
			{
				List<string> log = new List<string>();
				List<ConnectionState> states = new List<ConnectionState>();
				Rexec rexec = new Rexec();
				rexec.EnableLogEvent = true;
				rexec.Log += (sender, e) => log.Add(e.Data.Direction + " " + e.Data);
				rexec.StateChanged += (sender, e) => states.Add(rexec.State);
				rexec.ServerPort = peer.Port;
				rexec.Connect("127.0.0.1");
				rexec.Write("hi");
				rexec.Read("yo");
				rexec.Close();
				peer.Join();

				Assert.Equal(new[] { "Out hi", "In y", "In o" }, log);
				Assert.Equal(new[] { ConnectionState.Connected, ConnectionState.Closed }, states.ToArray());
				Assert.Equal(ConnectionState.Closed, rexec.State);
				Assert.Throws<SocketException>(() => rexec.Read(new byte[1]));
			}
		}

		[Fact]
		public void ConnectGoesOnToTheNextAddress()
		{
			using (Peer peer = new Peer(client => Peer.ReadToEnd(client.GetStream())))
			{
				Rexec rexec = new Rexec();
				rexec.ServerPort = peer.Port;
				rexec.Connect(new[] { IPAddress.IPv6Loopback, IPAddress.Loopback });

				Assert.Equal(IPAddress.Loopback, rexec.RemoteEndPoint.Address);
				rexec.Close();
				peer.Join();
			}
		}
	}
}
