/*
 * Checks that the licensing client refuses to report a valid licence without a lease, without a
 * reachable server, or with a bad configuration. A loopback LicenseServer counts the requests it
 * receives, so each test can show whether a refusal was decided locally or by the server.
 * TestPaths gives every client a new empty folder and an unused port. TestUi drives the modal
 * activation dialog and pumps messages so that background results can be delivered to the test
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GameLibraryLicensing;
using Xunit;

public class LicenseTests
{
    // 43 'A's decode to 32 zero bytes and encode back to the same text, so the key passes the
    // client's canonical check; with no lease ever signed for it, nothing can verify against it.
    private const string Key = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA";

    /// <summary>
    /// Each call gets a new empty folder, so no lease stored by an earlier client is ever visible
    /// to this one.
    /// </summary>
    private static GameLicenseClient Client(string url)
    {
        return new GameLicenseClient(url, Key, TestPaths.NewFolder(), "test-device");
    }

    [Fact]
    public void ActivationDialogShowsTheRefusalAndTheGateStaysClosed()
    {
        using (var server = new LicenseServer(TestPaths.FreePort()))
        {
            GameLicenseClient client = Client(server.Url);
            bool refusedShown;
            // A blank card is refused before any request is sent, which is why the request count
            // is still zero afterwards.
            Assert.False(Activate(client, "   ", out refusedShown));
            Assert.True(refusedShown);
            Assert.Equal(0, server.Requests);

            // A non-blank card does reach the server exactly once, and the refusal text is still
            // shown to the user.
            Assert.False(Activate(client, "CARD-0000-1111", out refusedShown));
            Assert.True(refusedShown);
            Assert.Equal(1, server.Requests);
        }
    }

    [Fact]
    public void ClientRefusesWithoutALeaseAServerOrAUsableConfiguration()
    {
        using (var server = new LicenseServer(TestPaths.FreePort()))
        {
            // With nothing stored in the folder, Refresh returns not_activated without contacting
            // the server.
            LicenseStatus status = Client(server.Url).Refresh();
            Assert.False(status.Valid);
            Assert.Equal("not_activated", status.Reason);
            Assert.Equal(0, server.Requests);
        }

        // Nothing listens on a port freshly returned by FreePort, so the connection fails and the
        // client reports network_unavailable.
        LicenseStatus offline = Client("http://127.0.0.1:" + TestPaths.FreePort() + "/").Activate("CARD-0000-1111");
        Assert.False(offline.Valid);
        Assert.Equal("network_unavailable", offline.Reason);

        string folder = TestPaths.NewFolder();
        // Plain http off loopback, a query that the request path would be appended to, a key of
        // the wrong length, and a 43-character key whose last character has unused bits set.
        Assert.Throws<ArgumentException>(() => new GameLicenseClient("http://license.example/", Key, folder, "d"));
        Assert.Throws<ArgumentException>(() => new GameLicenseClient("https://license.example/?a=1", Key, folder, "d"));
        Assert.Throws<ArgumentException>(() => new GameLicenseClient("http://127.0.0.1/", "AAAA", folder, "d"));
        Assert.Throws<ArgumentException>(() => new GameLicenseClient("http://127.0.0.1/", Key.Substring(1) + "B", folder, "d"));
    }

    [Fact]
    public void SessionReportsTheRefreshOnItsOwnThreadAndNothingAfterDispose()
    {
        // The previous context is restored in finally so that later tests do not post work to this
        // context after it has been disposed.
        SynchronizationContext previous = SynchronizationContext.Current;
        using (var context = new WindowsFormsSynchronizationContext())
        using (var server = new LicenseServer(TestPaths.FreePort()))
        {
            // Installing the Windows Forms context on the test thread lets the session raise
            // Changed here, and only while TestUi pumps messages.
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                GameLicenseClient client = Client(server.Url);
                var seen = new List<LicenseStatus>();
                int raisedOn = -1;
                using (var session = new LicenseSession(client))
                {
                    session.Changed += status => { seen.Add(status); raisedOn = Thread.CurrentThread.ManagedThreadId; };
                    session.RefreshInBackground();
                    TestUi.Wait(() => seen.Count > 0);
                    Assert.False(session.IsValid);
                }
                // The single status must arrive on the test thread, not on the background thread
                // that performed the refresh.
                Assert.Single(seen);
                Assert.Equal("not_activated", seen[0].Reason);
                Assert.Equal(Thread.CurrentThread.ManagedThreadId, raisedOn);

                var late = new LicenseSession(client);
                late.Changed += status => seen.Add(status);
                late.RefreshInBackground();
                // Disposing right after the refresh starts, then pumping for 500 ms, checks that a
                // result arriving late raises no event.
                late.Dispose();
                TestUi.Pump(500);
                Assert.Single(seen);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }
    }

    /// <summary>
    /// Runs the real gate. A timer finds the modal dialog, types the card, clicks 激活, waits until
    /// the invalid_card text is shown (or 30 s pass) and closes the dialog.
    /// </summary>
    private static bool Activate(GameLicenseClient client, string card, out bool refusedShown)
    {
        // The expected text is taken from ReasonText, so the label comparison follows whatever
        // wording the client uses.
        string refused = GameLicenseClient.ReasonText("invalid_card");
        bool clicked = false, shown = false;
        DateTime end = DateTime.UtcNow.AddSeconds(30);
        bool result = true;
        // On the first tick the callback fills in the card and clicks the button. Later ticks poll
        // for the refusal label until the deadline, then close the dialog. Returning true stops
        // the timer.
        TestUi.WhileOpen(() => result = LicenseActivationForm.EnsureActivated(null, client), form =>
        {
            if (!(form is LicenseActivationForm)) return false;
            if (!clicked)
            {
                TestUi.Find<TextBox>(form, t => true).Text = card;
                TestUi.Find<Button>(form, b => b.Text == "激活").PerformClick();
                clicked = true;
                return false;
            }
            shown = TestUi.Find<Label>(form, l => l.Text == refused) != null;
            // If 30 s pass first, the dialog is still closed and refusedShown ends up false.
            if (!shown && DateTime.UtcNow < end) return false;
            form.Close();
            return true;
        });
        refusedShown = shown;
        return result;
    }
}
