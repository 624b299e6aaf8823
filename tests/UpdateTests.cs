/*
 * The launcher update: Check's version and host rules, DownloadInstaller's refusals (with no file
 * left behind) and the update job through the launcher window. The update host is sytalin.com,
 * which tests/run points at this machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace SytaLin.Launcher.Tests
{
    /// <summary>
    /// Each test serves manifests or installer bytes from a local TestWeb and reaches it through
    /// the sytalin.com host name on the server's port.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// Sha256 is filled with a fixed value because the Check test asserts only on version and
        /// installer URL.
        /// </summary>
        private static LauncherUpdateManifest Manifest(string version, string installerUrl)
        {
            return new LauncherUpdateManifest { Version = version, InstallerUrl = installerUrl, Sha256 = "00" };
        }

        /// <summary>
        /// Counts matching temp files, so the refusal test can compare counts before and after
        /// instead of needing an empty temp folder.
        /// </summary>
        private static string[] Leftovers()
        {
            return Directory.GetFiles(Path.GetTempPath(), "NorveTia-Update-*");
        }

        [Fact]
        public void CheckReturnsOnlyANewerManifestWithAnAllowedInstaller()
        {
            using (TestWeb web = new TestWeb(true))
            {
                // Each route breaks exactly one rule: the www subdomain is accepted, while an
                // older version, the cdn subdomain, plain http and a non-numeric version are each
                // expected to yield null.
                web.Json("/newer.json", Manifest("1.10.0", "https://www.sytalin.com/setup.exe"));
                web.Json("/older.json", Manifest("1.9.5", "https://sytalin.com/setup.exe"));
                web.Json("/other.json", Manifest("2.0", "https://cdn.sytalin.com/setup.exe"));
                web.Json("/plain.json", Manifest("2.0", "http://sytalin.com/setup.exe"));
                web.Json("/odd.json", Manifest("two", "https://sytalin.com/setup.exe"));
                string root = "https://sytalin.com:" + web.Port;
                // Versions must compare by numeric parts: 10 > 9 makes 1.10.0 newer than 1.9.5,
                // although the text "1.10.0" sorts before "1.9.5".
                Assert.Equal("1.10.0", LauncherUpdateService.Check(root + "/newer.json", "1.9.5").Version);
                // An unrouted path such as /missing.json must also yield null rather than throw.
                foreach (string path in new[] { "/older.json", "/other.json", "/plain.json", "/odd.json", "/missing.json" })
                    Assert.Null(LauncherUpdateService.Check(root + path, "1.9.5"));
                // An unparsable current version makes Check return null even for a valid newer
                // manifest.
                Assert.Null(LauncherUpdateService.Check(root + "/newer.json", "bad"));
                // The manifest itself must come over https; the same file fetched over http is
                // rejected.
                Assert.Null(LauncherUpdateService.Check("http://sytalin.com:" + web.Port + "/newer.json", "1.9.5"));
            }
        }

        [Fact]
        public void DownloadInstallerRefusesAndLeavesNoFile()
        {
            byte[] installer = { 1, 2, 3, 4 };
            // The digest is uppercase hex with the hyphens removed, the form DownloadInstaller is
            // given below.
            string digest = BitConverter.ToString(SHA256.Create().ComputeHash(installer)).Replace("-", "");
            using (TestWeb web = new TestWeb(true))
            {
                web.Routes["/setup.exe"] = delegate { return new TestResponse { Bytes = installer }; };
                string url = "https://sytalin.com:" + web.Port + "/setup.exe";
                int before = Leftovers().Length;
                // A non-https URL or a host other than sytalin.com is refused with
                // InvalidOperationException, while a blank or mismatched digest below raises
                // InvalidDataException.
                Assert.Throws<InvalidOperationException>(delegate { LauncherUpdateService.DownloadInstaller(new LauncherUpdateManifest { InstallerUrl = url.Replace("https", "http"), Sha256 = digest }); });
                Assert.Throws<InvalidOperationException>(delegate { LauncherUpdateService.DownloadInstaller(new LauncherUpdateManifest { InstallerUrl = url.Replace("sytalin.com", "localhost"), Sha256 = digest }); });
                InvalidDataException blank = Assert.Throws<InvalidDataException>(delegate { LauncherUpdateService.DownloadInstaller(new LauncherUpdateManifest { InstallerUrl = url, Sha256 = " " }); });
                // Dropping the first character and appending "0" keeps the length at 64 but
                // changes the value.
                InvalidDataException wrong = Assert.Throws<InvalidDataException>(delegate { LauncherUpdateService.DownloadInstaller(new LauncherUpdateManifest { InstallerUrl = url, Sha256 = digest.Substring(1) + "0" }); });
                Assert.Equal("Проверка целостности обновления не пройдена.", wrong.Message);
                // None of the four refusals may leave a NorveTia-Update-* file in the temp folder.
                Assert.Equal(before, Leftovers().Length);

                // The uppercase digest is accepted, and the returned file must hold exactly the
                // served bytes; the test deletes it afterwards.
                string path = LauncherUpdateService.DownloadInstaller(new LauncherUpdateManifest { InstallerUrl = url, Sha256 = digest.ToUpperInvariant() });
                Assert.Equal(installer, File.ReadAllBytes(path));
                File.Delete(path);
            }
        }

        [Fact]
        public void UpdateJobStartsTheVerifiedInstallerAndCloses()
        {
            byte[] installer = File.ReadAllBytes(Path.Combine(LauncherRun.Home, "SteamLibrary", "steamapps", "common", "DayZ", "DayZ_BE.exe"));
            string digest = BitConverter.ToString(SHA256.Create().ComputeHash(installer)).Replace("-", "");
            string records = Path.Combine(LauncherRun.Home, "stand-in-args");
            using (TestWeb web = new TestWeb(true))
            {
                string root = "https://sytalin.com:" + web.Port;
                web.Routes["/setup.exe"] = delegate { return new TestResponse { Bytes = installer }; };
                web.Json("/latest.json", new LauncherUpdateManifest { Version = "1.2.0", InstallerUrl = root + "/setup.exe", Sha256 = digest, Notes = "Новое" });
                using (LauncherRun run = new LauncherRun(LauncherRun.Config("\"UpdateManifestUrl\": \"" + root + "/latest.json\",", 9)))
                {
                    // The update action is sent only after the launcher state shows a non-null
                    // Update entry.
                    run.WaitForState(delegate (Dictionary<string, object> s) { return s["Update"] != null; });
                    bool closed = false;
                    // The handler is attached before the action, so a fast close is not missed.
                    run.Form.FormClosed += delegate { closed = true; };
                    run.Form.HandleAction("update");
                    Pump.Until(delegate { return closed; }, 20000);
                    Pump.Until(delegate { return Directory.Exists(records) && Directory.GetFiles(records, "NorveTia-Update-*.txt").Length > 0; }, 20000);
                    string record = Directory.GetFiles(records, "NorveTia-Update-*.txt")[0];
                    // The record file can appear before its contents are written, so the test
                    // waits until it is non-empty.
                    Pump.Until(delegate { return new FileInfo(record).Length > 0; }, 5000);
                    // The installer must be started with the silent-update target, no desktop icon
                    // and a relaunch flag, one argument per line.
                    Assert.Equal(new[] { "/silent-update=" + LauncherRun.Base, "/desktop=0", "/launch" }, File.ReadAllLines(record));
                }
            }
        }
    }
}
