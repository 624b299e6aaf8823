/*
 * The main window's jobs as the program joins them: start (config, news, Steam, nickname and server
 * status reach the page; without Steam the nickname is the user name), the nickname action, the
 * fallback panel when the page is missing, the map overlays, and links and messages from other pages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace SytaLin.Launcher.Tests
{
    /// <summary>
    /// Drives a live LauncherForm through LauncherRun and checks the states the page receives,
    /// which are read back from console output. Each test writes its own launcher-config.json
    /// through LauncherRun.Config, then waits with WaitForState or Pump.Until while window messages
    /// are pumped, and finds child controls with FindControl. The constructor and Dispose wipe the
    /// launcher's data folder, so files a test leaves there, such as unpacked maps, don't reach the
    /// next test. StartGameServer gives the status query a loopback UDP server to answer, and the
    /// overlays are driven by calling their non-public handlers through
    /// SakhalMapOverlayTests.Private.
    /// </summary>
    public class LauncherFormTests : IDisposable
    {
        public LauncherFormTests() { LauncherRun.CleanData(); }
        public void Dispose() { LauncherRun.CleanData(); }

        /// <summary>
        /// Answers every A2S_INFO query with a challenge, then with the info of a server of 23 players.
        /// </summary>
        internal static UdpClient StartGameServer()
        {
            // Port 0 lets the system pick a free loopback port; the test reads it back from
            // Client.LocalEndPoint and writes it into the config as the query port.
            UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            new Thread(delegate ()
            {
                try
                {
                    // Loops until the test disposes the client: Receive then throws
                    // SocketException or ObjectDisposedException, which end the thread quietly,
                    // and IsBackground keeps a blocked thread from holding the process open.
                    while (true)
                    {
                        IPEndPoint peer = null;
                        byte[] request = server.Receive(ref peer);
                        // An A2S_INFO query without a challenge is 25 bytes (four 0xFF, 'T' and
                        // the null-ended "Source Engine Query"), so that first query gets a 0x41
                        // challenge reply; the retry with the four challenge bytes appended is 29
                        // bytes and gets the info reply with 23 of 60 players.
                        byte[] reply = request.Length == 25
                            ? new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x41, 1, 2, 3, 4 }
                            : ServerQueryTests.Info("Stand-in Sakhal", "sakhal", 23, 60);
                        server.Send(reply, reply.Length, peer);
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            return server;
        }

        [Fact]
        public void StartShowsServerNewsNicknameAndStatus()
        {
            using (UdpClient game = StartGameServer())
            using (TestWeb web = new TestWeb(false))
            {
                // The news feed is served as JSON at /news.json, and the launcher reaches it
                // through UpdatesUrl.
                web.Json("/news.json", new[] { new NewsItem { Date = "18.12.2026", Title = "Вайп", Text = "Сервер очищен." } });
                // The extra text ends in a comma because Config pastes it in front of "Servers".
                string updates = "\"UpdatesUrl\": \"http://localhost:" + web.Port + "/news.json\",";
                using (LauncherRun run = new LauncherRun(LauncherRun.Config(updates, ((IPEndPoint)game.Client.LocalEndPoint).Port)))
                {
                    // Waits for a state whose Status is filled in; earlier states can carry it as
                    // null.
                    Dictionary<string, object> state = run.WaitForState(delegate (Dictionary<string, object> s) { return s["Status"] != null; });
                    // The name shown is the configured "TEST SERVER", not the name in the server's
                    // reply.
                    Assert.Equal("TEST SERVER", ((Dictionary<string, object>)state["Server"])["Name"]);
                    Dictionary<string, object> status = (Dictionary<string, object>)state["Status"];
                    Assert.Equal(true, status["Online"]);
                    Assert.Equal(23, status["Players"]);
                    // Only a lower bound is checked, since the measured round trip varies.
                    Assert.True((int)status["Ping"] >= 1);
                    Assert.Equal("Вайп", ((Dictionary<string, object>)((ArrayList)state["News"])[0])["Title"]);
                    Assert.False(string.IsNullOrWhiteSpace((string)state["Nickname"]));

                    // Two characters is below the 3 to 32 length rule, so the page must get the
                    // length message.
                    run.Form.HandleAction("nickname:ab");
                    run.WaitForState(delegate (Dictionary<string, object> s) { return LauncherRun.HasMessage(s, "Ник должен содержать от 3 до 32 символов."); });
                    // Surrounding spaces are trimmed, so the nickname that is shown and stored is
                    // "Survivor_01".
                    run.Form.HandleAction("nickname:  Survivor_01 ");
                    state = run.WaitForState(delegate (Dictionary<string, object> s) { return LauncherRun.HasMessage(s, "Ник сохранён."); });
                    Assert.Equal("Survivor_01", state["Nickname"]);
                    // Reading the settings back from disk shows the nickname was saved, not only
                    // shown.
                    Assert.Equal("Survivor_01", LauncherSettingsService.Load().Nickname);
                }
            }
        }

        [Fact]
        public void StartWithoutSteamTakesTheUserNameAsNickname()
        {
            // No steam process is started here, so the state must report SteamRunning false.
            using (LauncherRun run = new LauncherRun(LauncherRun.Config("", 9)))
            {
                Dictionary<string, object> state = run.WaitForState(delegate (Dictionary<string, object> s) { return true; });
                Assert.Equal(false, ((Dictionary<string, object>)state["Steam"])["SteamRunning"]);
                // CreateDefaultNickname(null) is the fallback used when there is no account: the
                // normalized user name, or "Survivor". The window must show this same value.
                Assert.Equal(LauncherSettingsService.CreateDefaultNickname(null), state["Nickname"]);
            }
        }

        [Fact]
        public void MissingPageShowsFallbackPanel()
        {
            // The window looks for the page beside the test assembly, so moving the file aside
            // makes the window fall back.
            string page = Path.Combine(LauncherRun.Base, "launcher-dashboard.html");
            File.Move(page, page + ".away");
            try
            {
                using (LauncherRun run = new LauncherRun(LauncherRun.Config("", 9)))
                {
                    // The fallback is detected by a BufferedPanel anywhere in the form's control
                    // tree, while the dashboard control stays in the tree but hidden.
                    Pump.Until(delegate { return FindControl<BufferedPanel>(run.Form) != null; }, 10000);
                    Assert.False(FindControl<LauncherDashboard>(run.Form).Visible);
                }
            }
            finally
            {
                // The file is restored in finally, so later tests find the page even when an
                // assert above fails.
                File.Move(page + ".away", page);
            }
        }

        [Fact]
        public void MapOpensTacticalThenWebMapAndCloses()
        {
            using (LauncherRun run = new LauncherRun(LauncherRun.Config("", 9)))
            {
                // Waits for any first state, so the window has finished starting before the action
                // runs.
                run.WaitForState(delegate (Dictionary<string, object> s) { return true; });
                run.Form.HandleAction("map");
                SakhalMapOverlay map = FindControl<SakhalMapOverlay>(run.Form);
                Assert.NotNull(map);
                // A left click 100 px from the right and 90 px from the bottom of the tactical map
                // must switch to the web map: the tactical overlay is removed and the web map's
                // files are unpacked under the data folder.
                SakhalMapOverlayTests.Private(map, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, map.Width - 100, map.Height - 90, 0));
                Pump.Until(delegate { return FindControl<WebMapOverlay>(run.Form) != null; }, 10000);
                Assert.Null(FindControl<SakhalMapOverlay>(run.Form));
                Assert.True(File.Exists(Path.Combine(LauncherRun.Data, "Maps", "Sakhal-20260902-5", "index.html")));

                // A second open gives a fresh tactical overlay, and Escape closes it; the overlay
                // must be disposed, not only hidden.
                run.Form.HandleAction("map");
                map = FindControl<SakhalMapOverlay>(run.Form);
                SakhalMapOverlayTests.Private(map, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Pump.Until(delegate { return FindControl<SakhalMapOverlay>(run.Form) == null; }, 5000);
                Assert.True(map.IsDisposed);
            }
        }

        [Fact]
        public void OtherHostsAreLeftToTheShellAndTheWebsiteSendsNoActions()
        {
            using (TestWeb web = new TestWeb(false))
            {
                // Counts requests for /page, which shows whether the navigation to the other host
                // reached this server.
                int requests = 0;
                web.Routes["/page"] = delegate { requests++; return new TestResponse(); };
                using (LauncherRun run = new LauncherRun(LauncherRun.Config("\"WebsiteUrl\": \"http://localhost:" + web.Port + "\",", 9)))
                {
                    run.WaitForState(delegate (Dictionary<string, object> s) { return true; });
                    LauncherDashboard dashboard = FindControl<LauncherDashboard>(run.Form);
                    // The dashboard's non-public _webView field yields the CoreWebView2, and
                    // messages are posted through it as if the launcher page had sent them.
                    CoreWebView2 core = ((WebView2)SakhalMapOverlayTests.Private(dashboard, "_webView")).CoreWebView2;
                    List<string> actions = new List<string>();
                    dashboard.ActionRequested += delegate (object sender, LauncherActionEventArgs e) { actions.Add(e.Action); };
                    // While the launcher page is shown, this message must come out as an
                    // ActionRequested event.
                    SakhalMapOverlayTests.Private(core, "PostWebMessage", "nickname:Survivor_02");
                    Pump.Until(delegate { return actions.Count > 0; }, 5000);
                    List<string> completed = new List<string>();
                    dashboard.NavigationCompleted += delegate (object sender, LauncherNavigationEventArgs e) { completed.Add(e.Url); };
                    dashboard.Navigate("http://127.0.0.1:" + web.Port + "/page");
                    dashboard.Navigate("http://localhost:" + web.Port + "/page");
                    Pump.Until(delegate { return completed.Count > 0; }, 10000);
                    Assert.Equal(new[] { "http://localhost:" + web.Port + "/page" }, completed.ToArray());
                    Assert.Equal(1, requests);

                    // The website is shown now: a message from it is no launcher action.
                    SakhalMapOverlayTests.Private(core, "PostWebMessage", "map");
                    // BeginInvoke queues a marker on the UI thread; once the pump has run it,
                    // messages queued before it have been handled, so the asserts below see their
                    // effect.
                    bool handled = false;
                    run.Form.BeginInvoke((MethodInvoker)delegate { handled = true; });
                    Pump.Until(delegate { return handled; }, 5000);
                    Assert.Equal(new[] { "nickname:Survivor_02" }, actions.ToArray());
                    Assert.Null(FindControl<SakhalMapOverlay>(run.Form));
                }
            }
        }

        /// <summary>
        /// Searches child controls depth-first in Controls order and returns the first T found. The
        /// parent itself is never tested, and null means there is no match in the tree.
        /// </summary>
        internal static T FindControl<T>(Control parent) where T : Control
        {
            foreach (Control control in parent.Controls)
            {
                T found = control as T ?? FindControl<T>(control);
                if (found != null) return found;
            }
            return null;
        }
    }
}
