using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// LicenseValidator.TrialNoticeShown is static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Briderix.Telnet.Tests
{
	/// <summary>
	/// A server played by a test on loopback: it accepts one connection and serves it on a pool thread.
	/// </summary>
	internal sealed class Peer : IDisposable
	{
		internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		private readonly Task task;

		internal Peer(Action<TcpClient> serve)
		{
			listener.Start();
			task = Task.Run(() =>
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					client.ReceiveTimeout = 5000;
					serve(client);
				}
			});
		}

		internal int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		/// <summary>
		/// Waits for the peer to end, and fails with what the peer failed on.
		/// </summary>
		internal void Join()
		{
			Assert.True(task.Wait(10000), "The peer did not end.");
		}

		public void Dispose()
		{
			listener.Stop();
		}

		/// <summary>
		/// Bytes from numbers, strings and byte arrays, as they stand.
		/// </summary>
		internal static byte[] Bytes(params object[] parts)
		{
			MemoryStream bytes = new MemoryStream();
			foreach (object part in parts)
			{
				byte[] run = part is string ? Latin1.GetBytes((string)part) : part as byte[];
				if (run != null)
				{
					bytes.Write(run, 0, run.Length);
				}
				else
				{
					bytes.WriteByte(Convert.ToByte(part));
				}
			}
			return bytes.ToArray();
		}

		internal static void Send(Stream stream, params object[] parts)
		{
			byte[] bytes = Bytes(parts);
			stream.Write(bytes, 0, bytes.Length);
		}

		internal static byte[] ReadCount(Stream stream, int count)
		{
			byte[] buffer = new byte[count];
			for (int read = 0; read < count; )
			{
				int n = stream.Read(buffer, read, count - read);
				Assert.True(n > 0, "The connection ended early.");
				read += n;
			}
			return buffer;
		}

		internal static byte[] ReadUntil(Stream stream, string end)
		{
			MemoryStream bytes = new MemoryStream();
			while (!Latin1.GetString(bytes.ToArray()).EndsWith(end, StringComparison.Ordinal))
			{
				bytes.WriteByte(ReadCount(stream, 1)[0]);
			}
			return bytes.ToArray();
		}

		internal static void ReadToEnd(Stream stream)
		{
			while (stream.Read(new byte[256], 0, 256) > 0)
			{
			}
		}

		/// <summary>
		/// Connects a proxy's client to the target and copies the bytes both ways until the target ends.
		/// </summary>
		internal static void Relay(TcpClient client, IPEndPoint target)
		{
			using (TcpClient next = new TcpClient())
			{
				next.Connect(target);
				Stream inward = client.GetStream();
				Stream outward = next.GetStream();
				Task.Run(() => { try { inward.CopyTo(outward); } catch (Exception) { } });
				outward.CopyTo(inward);
			}
		}

		/// <summary>
		/// Runs the UI thread's messages until the condition holds.
		/// </summary>
		internal static void Pump(Func<bool> done)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!done())
			{
				Assert.True(watch.ElapsedMilliseconds < 10000, "Timed out.");
				Application.DoEvents();
				Thread.Sleep(1);
			}
		}
	}
}
