/*
 * Tests shared TCP behaviour through Rexec against a Peer on the loopback. It covers the events
 * raised while writing, reading and closing, falling back across several addresses, and reusing a
 * configured local endpoint. In each test the handler given to Peer plays the server for one
 * client, the component is driven from the test thread, and the peer is joined before the checks.
 */
using System;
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
		/// <summary>
		/// xUnit builds a new instance for each test, so this flag is set before every test runs.
		/// </summary>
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
				// Close comes before Join because the peer's handler reads until the stream ends.
				rexec.Close();
				peer.Join();

				// The write is logged as one outgoing entry, while the incoming "yo" is logged one
				// byte per entry.
				Assert.Equal(new[] { "Out hi", "In y", "In o" }, log);
				Assert.Equal(new[] { ConnectionState.Connected, ConnectionState.Closed }, states.ToArray());
				Assert.Equal(ConnectionState.Closed, rexec.State);
				// After Close, a further read throws rather than returning no data.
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
				// The IPv6 loopback is tried first, and the assertion requires Connect to move
				// past it and end on the IPv4 loopback.
				rexec.Connect(new[] { IPAddress.IPv6Loopback, IPAddress.Loopback });

				Assert.Equal(IPAddress.Loopback, rexec.RemoteEndPoint.Address);
				rexec.Close();
				peer.Join();
			}
		}

		[Fact]
		public void EachComponentBindsItsOwnLocalEndPointAgain()
		{
			TcpListener low = new TcpListener(IPAddress.Loopback, 0), high = new TcpListener(IPAddress.Loopback, 0);
			low.Start();
			high.Start();
			// Port 0 makes each listener take a free port, and stopping them leaves both ports
			// free for the components to bind.
			int[] ports = { ((IPEndPoint)low.LocalEndpoint).Port, ((IPEndPoint)high.LocalEndpoint).Port };
			low.Stop();
			high.Stop();
			Array.Sort(ports);
			Rexec first = Bound(ports[0]);
			Rexec second = Bound(ports[1]);

			// Two connections from first both leave from ports[0], so the bound endpoint is used
			// again on each Connect, while second keeps its own port.
			Assert.Equal(ports[0], ConnectFrom(first));
			Assert.Equal(ports[0], ConnectFrom(first));
			Assert.Equal(ports[1], ConnectFrom(second));
		}

		private static Rexec Bound(int port)
		{
			Rexec rexec = new Rexec();
			rexec.SocketOption.ExclusiveAddressUse = false;
			rexec.SocketOption.LocalEndPoint = new IPEndPoint(IPAddress.Loopback, port);
			return rexec;
		}

		/// <summary>
		/// Connects to a peer that ends at once; returns the port that the connection came from.
		/// </summary>
		private static int ConnectFrom(Rexec rexec)
		{
			int port = 0;
			using (Peer peer = new Peer(client => port = ((IPEndPoint)client.Client.RemoteEndPoint).Port))
			{
				rexec.ServerPort = peer.Port;
				rexec.Connect("127.0.0.1");
				peer.Join();
				rexec.Close();
			}
			return port;
		}
	}
}
