using System.IO;
using System.Threading;
using System.Windows.Forms;
using Licensing;
using Xunit;

namespace Briderix.Telnet.Tests
{
	public class PtyTests
	{
		/// <summary>
		/// A TextBox on which the test presses keys.
		/// </summary>
		private class KeyTextBox : TextBox
		{
			internal void Press(char key)
			{
				// OnKeyPress is protected, so this subclass lets the test raise KeyPress as if the
				// key had been typed.
				OnKeyPress(new KeyPressEventArgs(key));
			}
		}

		public PtyTests()
		{
			LicenseValidator.TrialNoticeShown = true;
		}

		[Fact]
		public void ShowsReceivedTextAndWritesKeyPresses()
		{
			string typed = null;
			using (Form form = new Form())
			using (Peer peer = new Peer(client =>
			{
				Stream stream = client.GetStream();
				// IAC DO 39 ahead of the text gives the client a command to report, so the thread
				// of CommandReceived can be checked.
				Peer.Send(stream, 255, 253, 39, "Welcome\r\n");
				typed = Peer.Latin1.GetString(Peer.ReadUntil(stream, "x"));
			}))
			{
				KeyTextBox box = new KeyTextBox();
				form.Controls.Add(box);
				form.Show();
				bool ended = false;
				int uiThread = Thread.CurrentThread.ManagedThreadId;
				int commandThread = 0;
				Telnet telnet = new Telnet();
				telnet.Pty = box;
				telnet.CommandReceived += (sender, e) => commandThread = Thread.CurrentThread.ManagedThreadId;
				telnet.Data += (sender, e) => ended |= e.Data.Count == 0;
				telnet.ServerPort = peer.Port;
				telnet.Connect("127.0.0.1");

				Peer.Pump(() => box.Text.Contains("Welcome\r\n"));
				// The bytes came in over the socket, yet CommandReceived must be raised on the
				// form's thread.
				Assert.Equal(uiThread, commandThread);
				box.Press('x');
				peer.Join();
				// Keep the form until a Data event with no bytes arrives after the peer has ended.
				Peer.Pump(() => ended);
			}
			Assert.EndsWith("x", typed);
		}
	}
}
