/*
 * Tests how the components run a worker delegate. Start hands the worker the component and a state
 * object, and an exception thrown in the worker comes back through the Error event. Marshal raises
 * UserState and Data on the thread of SynchronizingObject. Each test waits for its event with a
 * five second limit.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Briderix.Common;
using Licensing;
using Xunit;

namespace Briderix.Telnet.Tests
{
	public class WorkerTests
	{
		public WorkerTests()
		{
			LicenseValidator.TrialNoticeShown = true;
		}

		[Fact]
		public void StartRunsTheWorkerWithItsState()
		{
			Telnet telnet = new Telnet();
			Rexec rexec = new Rexec();
			Rsh rsh = new Rsh();
			Rlogin rlogin = new Rlogin();
			object[] clients = new object[4];
			using (CountdownEvent done = new CountdownEvent(4))
			{
				// Each state is a slot index, so the final assertion shows that every worker got
				// its own component as the client.
				telnet.Start((client, state) => { clients[(int)state] = client; done.Signal(); }, 0);
				rexec.Start((client, state) => { clients[(int)state] = client; done.Signal(); }, 1);
				rsh.Start((client, state) => { clients[(int)state] = client; done.Signal(); }, 2);
				rlogin.Start((client, state) => { clients[(int)state] = client; done.Signal(); }, 3);

				Assert.True(done.Wait(5000));
			}
			Assert.Equal(new object[] { telnet, rexec, rsh, rlogin }, clients);
		}

		[Fact]
		public void WorkerExceptionRaisesError()
		{
			Exception error = null;
			Telnet telnet = new Telnet();
			using (ManualResetEvent raised = new ManualResetEvent(false))
			{
				telnet.Error += (sender, e) => { error = e.GetException(); raised.Set(); };
				telnet.Start((client, state) => { throw new InvalidOperationException("worker failed"); }, null);

				Assert.True(raised.WaitOne(5000));
			}
			Assert.Equal("worker failed", error.Message);
		}

		[Fact]
		public void MarshalRaisesUserStateAndDataOnTheUiThread()
		{
			using (Form form = new Form())
			{
				// Showing the form creates its handle, which marshalling calls onto it need.
				form.Show();
				int uiThread = Thread.CurrentThread.ManagedThreadId;
				string raised = "";
				Rexec rexec = new Rexec();
				rexec.SynchronizingObject = form;
				rexec.UserState += (sender, e) => raised += e.UserState + (Thread.CurrentThread.ManagedThreadId == uiThread ? " on UI;" : ";");
				rexec.Data += (sender, e) => raised += e.Data + " " + e.UserState + (Thread.CurrentThread.ManagedThreadId == uiThread ? " on UI;" : ";");
				rexec.Start((client, state) =>
				{
					client.Marshal(state);
					client.Marshal(new Data(Encoding.ASCII.GetBytes("data"), 0, 4), "tag");
				}, "state");

				// The marshalled handlers run on this thread, so it keeps pumping until the Data
				// handler has added "tag".
				Peer.Pump(() => raised.Contains("tag"));
				Assert.Equal("state on UI;data tag on UI;", raised);
			}
		}
	}
}
