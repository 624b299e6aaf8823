/*
 * The website account link: Normalize's rules, the cookie headers the dashboard builds, the account
 * check that tries each header in turn, and the link job through the launcher window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SytaLin.Launcher.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so CleanData runs
    /// before and after every test here.
    /// </summary>
    public class AccountTests : IDisposable
    {
        public AccountTests() { LauncherRun.CleanData(); }
        public void Dispose() { LauncherRun.CleanData(); }

        /// <summary>
        /// A website that signs in by setting dhl_session=good and whose account API accepts only it.
        /// </summary>
        private static TestWeb Website(bool https)
        {
            TestWeb web = new TestWeb(https);
            // Loading the site root sets the session cookie that the account route accepts.
            web.Routes["/"] = delegate { return new TestResponse { Body = "<html></html>", Cookies = { "dhl_session=good; Path=/" } }; };
            web.Routes["/api/launcher/account"] = delegate (string cookie)
            {
                // A header is accepted only when it ends with the good session. "a=1;
                // dhl_session=good" passes, but "dhl_session=good; a=1" would be refused, so the
                // session must come last.
                return new TestResponse { Body = cookie.EndsWith("dhl_session=good")
                    ? "{\"authenticated\":true,\"account\":{\"display_name\":\"Survivor\",\"total_seconds\":5400,\"is_vip\":true}}"
                    : "{\"authenticated\":false}" };
            };
            return web;
        }

        [Fact]
        public void NormalizeFillsOnlyBlankFalseOrZeroValues()
        {
            // A Pascal-case value that is already set is kept: "Pascal" and 3 win over "snake" and
            // 9. Blank, false or zero ones are filled from the snake-case fields. TotalSeconds
            // skips total_play_seconds, which is 0, and takes total_seconds, 5400.
            AccountApiProfile profile = new AccountApiProfile { DisplayName = "Pascal", display_name = "snake", player_name = "Player", total_play_seconds = 0, total_seconds = 5400, PlayerKills = 3, player_kills = 9, is_online = true, public_id = "p1" };
            profile.Normalize();
            Assert.Equal("Pascal", profile.DisplayName);
            Assert.Equal("Player", profile.PlayerName);
            Assert.Equal(5400, profile.TotalSeconds);
            Assert.Equal(3, profile.PlayerKills);
            Assert.True(profile.IsOnline);
            Assert.Equal("p1", profile.PublicID);

            // A nonzero total_play_seconds (60) is preferred over total_seconds (5400).
            AccountApiProfile played = new AccountApiProfile { total_play_seconds = 60, total_seconds = 5400 };
            played.Normalize();
            Assert.Equal(60, played.TotalSeconds);
        }

        [Fact]
        public void AccountCheckTriesEachHeaderUntilOneIsAccepted()
        {
            using (TestWeb web = Website(false))
            {
                string site = "http://localhost:" + web.Port + "/";
                // Headers are tried in order. The first has the bad session and is refused. The
                // second ends with the good one, so its profile is returned.
                AccountApiProfile profile = LauncherForm.FindAccount(site, new[] { "a=1; dhl_session=bad", "a=1; dhl_session=good" });
                Assert.Equal("Survivor", profile.DisplayName);
                Assert.Equal(5400, profile.TotalSeconds);
                // FindAccount returns null when no header is accepted, and also for an empty list.
                Assert.Null(LauncherForm.FindAccount(site, new[] { "dhl_session=bad", "a=1" }));
                Assert.Null(LauncherForm.FindAccount(site, new string[0]));
            }
        }

        [Fact]
        public async Task CookieHeadersHoldOneSessionEachAfterTheOtherCookies()
        {
            using (TestWeb web = new TestWeb(true))
            using (Form form = new Form())
            {
                // These cookies exercise several cases: two other cookies at "/", a session X at
                // "/", a session named in capitals (Y) at "/app", and an empty session at
                // "/app/x". The expected headers show that the name matches regardless of case,
                // that the empty value is dropped, and that each header has the other cookies
                // first and exactly one session.
                web.Routes["/app/x/"] = delegate { return new TestResponse { Cookies = { "a=1; Path=/", "dhl_session=X; Path=/", "b=2; Path=/", "DHL_SESSION=Y; Path=/app", "dhl_session=; Path=/app/x" } }; };
                LauncherDashboard dashboard = new LauncherDashboard();
                bool loaded = false, fetched = false;
                dashboard.Loaded += delegate { loaded = true; };
                dashboard.NavigationCompleted += delegate (object sender, LauncherNavigationEventArgs e) { fetched |= e.Url.Contains("localhost"); };
                form.Controls.Add(dashboard);
                form.Show();
                // Loaded can only arrive once the form holding the dashboard is shown.
                Pump.Until(delegate { return loaded; }, 10000);
                string site = "https://localhost:" + web.Port;
                // Before any page from the site is loaded, no headers exist.
                Assert.Empty(await dashboard.GetCookieHeaders(site));

                dashboard.Navigate(site + "/app/x/");
                // The cookies are set only when the page request completes, so the test waits for
                // a NavigationCompleted on the local site.
                Pump.Until(delegate { return fetched; }, 10000);
                string[] headers = await dashboard.GetCookieHeaders(site + "/app/x/");
                // The order of the headers is not fixed, so they are sorted before comparing.
                Array.Sort(headers);
                Assert.Equal(new[] { "a=1; b=2; dhl_session=X", "a=1; b=2; dhl_session=Y" }, headers);
            }
        }

        [Fact]
        public void AccountActionLinksTheWebsiteAccount()
        {
            using (TestWeb web = Website(true))
            {
                string config = LauncherRun.Config("\"WebsiteUrl\": \"https://localhost:" + web.Port + "\",", 9);
                using (LauncherRun run = new LauncherRun(config))
                {
                    // A predicate that is always true just waits for the first state the launcher
                    // publishes before the unlinked setting is checked.
                    run.WaitForState(delegate (Dictionary<string, object> s) { return true; });
                    Assert.False(LauncherSettingsService.Load().WebsiteAccountLinked);
                    run.Form.HandleAction("account");
                    // The account job is finished when the state carries an Account.
                    Dictionary<string, object> state = run.WaitForState(delegate (Dictionary<string, object> s) { return s["Account"] != null; });
                    Assert.Equal("Survivor", ((Dictionary<string, object>)state["Account"])["DisplayName"]);
                    Assert.True(LauncherSettingsService.Load().WebsiteAccountLinked);
                }
                // Started again, the launcher checks the link it saved, with the cookies it kept.
                using (LauncherRun run = new LauncherRun(config))
                {
                    run.WaitForState(delegate (Dictionary<string, object> s) { return s["Account"] != null; });
                }
            }
        }
    }
}
