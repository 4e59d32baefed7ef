using System.IO;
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
				Peer.Send(stream, "Welcome\r\n");
				typed = Peer.Latin1.GetString(Peer.ReadUntil(stream, "x"));
			}))
			{
				KeyTextBox box = new KeyTextBox();
				form.Controls.Add(box);
				form.Show();
				bool ended = false;
				Telnet telnet = new Telnet();
				telnet.Pty = box;
				telnet.Data += (sender, e) => ended |= e.Data.Count == 0;
				telnet.ServerPort = peer.Port;
				telnet.Connect("127.0.0.1");

				Peer.Pump(() => box.Text.Contains("Welcome\r\n"));
				box.Press('x');
				peer.Join();
				Peer.Pump(() => ended);
			}
			Assert.EndsWith("x", typed);
		}
	}
}
