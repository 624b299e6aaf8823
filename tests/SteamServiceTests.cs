/*
 * SteamService on a Steam folder laid out here ($HOME/Steam, named in Mono's registry) beside the
 * library that tests/run fills with the Steam stand-in library and the game stand-in: the libraries
 * from libraryfolders.vdf, the mod states, the account from loginusers.vdf, the launch arguments,
 * and the install and play jobs through the launcher window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace SytaLin.Launcher.Tests
{
    /// <summary>
    /// Points SteamService at a Steam folder built under HOME and registered in the registry, then
    /// checks each lookup the service does there: library folders, workshop mod states, the
    /// signed-in account and the game's launch arguments. Before every test the constructor
    /// rewrites the folder's vdf files and resets ActiveUser to 0. StartClient makes a process
    /// named steam appear, so the service sees a running client. The last test runs the whole
    /// install and play path through LauncherRun.
    /// </summary>
    public class SteamServiceTests : IDisposable
    {
        private static readonly string Steam = Path.Combine(LauncherRun.Home, "Steam");
        private static readonly string Library = Path.Combine(LauncherRun.Home, "SteamLibrary");
        /// <summary>
        /// The workshop content folder inside the library; each mod lives in a subfolder named by
        /// its workshop ID.
        /// </summary>
        private static readonly string Content = Path.Combine(Library, "steamapps", "workshop", "content", "221100");
        /// <summary>
        /// The steam process started by StartClient, killed in Dispose.
        /// </summary>
        private Process _client;

        public SteamServiceTests()
        {
            // Cleared first, so no mod folder left by an earlier test counts as installed.
            if (Directory.Exists(Content)) Directory.Delete(Content, true);
            Directory.CreateDirectory(Path.Combine(Steam, "config"));
            Directory.CreateDirectory(Path.Combine(Steam, "steamapps"));
            File.WriteAllText(Path.Combine(Steam, "steam.exe"), "");
            // WriteAllText creates no folders, so the library's common/DayZ folder must already
            // exist.
            File.WriteAllText(Path.Combine(Library, "steamapps", "common", "DayZ", "DayZ_x64.exe"), "");
            // Entry 1 repeats the library with a trailing backslash (written as two in vdf), and
            // entry 2 names a folder that doesn't exist; the expected list shows that the
            // duplicate and the missing folder are both dropped.
            File.WriteAllText(Path.Combine(Steam, "steamapps", "libraryfolders.vdf"),
                "\"libraryfolders\" { \"0\" { \"path\" \"" + Library + "\" } \"1\" { \"path\" \"" + Library + "\\\\\" } \"2\" { \"path\" \"" + LauncherRun.Home + "/Missing\" } }");
            // The first user is marked MostRecent, which makes it the expected account when nobody
            // is signed in.
            File.WriteAllText(Path.Combine(Steam, "config", "loginusers.vdf"),
                "\"users\" { \"76561198000000001\" { \"AccountName\" \"first\" \"PersonaName\" \"First\" \"MostRecent\" \"1\" }"
                + " \"76561198000000002\" { \"AccountName\" \"second\" \"PersonaName\" \"Second\" \"MostRecent\" \"0\" } }");
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", Steam);
            // ActiveUser 0 stands for no signed-in user.
            SetActiveUser(0);
        }

        public void Dispose()
        {
            if (_client != null) _client.Kill();
        }

        private static void SetActiveUser(int accountId)
        {
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam\ActiveProcess", "ActiveUser", accountId);
        }

        /// <summary>
        /// A process named steam, as the Steam client runs.
        /// </summary>
        private void StartClient()
        {
            string client = Path.Combine(Steam, "steam");
            // Copying sleep under the name steam gives a real process with that name that lives
            // for 120 s; Pump.Until then waits until it shows up in the process list.
            File.Copy("/bin/sleep", client, true);
            _client = Process.Start(new ProcessStartInfo(client, "120") { UseShellExecute = false });
            Pump.Until(delegate { return Process.GetProcessesByName("steam").Length > 0; }, 5000);
        }

        [Fact]
        public void LibrariesComeFromTheVdfAndMustExist()
        {
            List<string> libraries = new SteamService().FindSteamLibraries();
            // The Steam folder itself comes first, then the library once; paths are compared in
            // their full form.
            Assert.Equal(new[] { Steam, Library }, libraries.Select(Path.GetFullPath).ToArray());
        }

        [Fact]
        public void ModIsInstalledOnlyWithAPbo()
        {
            // Mod 111 has a .pbo in addons and mod 222 has only an empty addons folder, so only
            // 111 counts as installed, and 222 gets no folder.
            Directory.CreateDirectory(Path.Combine(Content, "111", "addons"));
            File.WriteAllText(Path.Combine(Content, "111", "addons", "a.pbo"), "");
            Directory.CreateDirectory(Path.Combine(Content, "222", "addons"));
            List<ModInstallState> states = new SteamService().GetModStates(new[] { new ModConfig { WorkshopId = "111" }, new ModConfig { WorkshopId = "222" } });
            Assert.True(states[0].Installed);
            Assert.Equal(Path.Combine(Content, "111"), Path.GetFullPath(states[0].Folder));
            Assert.False(states[1].Installed);
            Assert.Null(states[1].Folder);
        }

        [Fact]
        public void AccountComesFromTheActiveUserOrTheMostRecent()
        {
            SteamAccountInfo stopped = new SteamService().GetAccountInfo();
            // With no steam process running, the persona name is the not-running message.
            Assert.Equal("STEAM НЕ ЗАПУЩЕН", stopped.PersonaName);

            StartClient();
            SteamAccountInfo signedOut = new SteamService().GetAccountInfo();
            // The client is running but ActiveUser is 0, so the account is the MostRecent user
            // from loginusers.vdf, marked as not logged on.
            Assert.Equal("ВОЙДИТЕ В STEAM", signedOut.PersonaName);
            Assert.Equal("76561198000000001", signedOut.SteamId);
            Assert.False(signedOut.IsLoggedOn);

            // ActiveUser holds the 32-bit account ID: 76561198000000002 − 76561197960265728 =
            // 39734274, so the second user is picked even though it isn't MostRecent.
            SetActiveUser(39734274);
            SteamAccountInfo active = new SteamService().GetAccountInfo();
            Assert.Equal("Second", active.PersonaName);
            Assert.Equal("second", active.AccountName);
            Assert.True(active.IsLoggedOn);
        }

        [Fact]
        public void LaunchArgumentsNameTheServerModsAndNickname()
        {
            ServerConfig server = new ServerConfig { Host = "h", GamePort = 2302 };
            // The mod list is quoted, the trimmed nickname is added as a quoted -name, and a blank
            // nickname leaves -name out.
            Assert.Equal("0 1 1 -exe DayZ_x64.exe \"-mod=A;B\" -name=\"Bob\" -connect=h -port=2302 -noSplash -skipIntro", SteamService.BuildLaunchArguments(server, "A;B", " Bob "));
            Assert.Equal("0 1 1 -exe DayZ_x64.exe \"-mod=A\" -connect=h -port=2302 -noSplash -skipIntro", SteamService.BuildLaunchArguments(server, "A", " "));
            // A nickname that breaks the character rules makes argument building throw with the
            // settings message.
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(delegate { SteamService.BuildLaunchArguments(server, "A", "a;b"); });
            Assert.StartsWith("В нике нельзя", error.Message);
        }

        [Fact]
        public void InstallThenPlayThroughTheLauncher()
        {
            // The file where the started DayZ_BE.exe records the arguments it received, one per
            // line.
            string recorded = Path.Combine(LauncherRun.Home, "stand-in-args", "DayZ_BE.exe.txt");
            File.Delete(recorded);
            // The nickname is saved beforehand, so play passes -name=Tester.
            LauncherSettingsService.Save(new LauncherSettings { Nickname = "Tester" });
            using (LauncherRun run = new LauncherRun(LauncherRun.Config("", 9)))
            {
                run.WaitForState(delegate (Dictionary<string, object> s) { return true; });
                // No steam process exists yet, so install must ask for Steam to be started.
                run.Form.HandleAction("install");
                run.WaitForState(delegate (Dictionary<string, object> s) { return ((string)s["Message"] ?? "").StartsWith("Запустите Steam"); });

                StartClient();
                // 39734273 is the first user's account ID (76561198000000001 − 76561197960265728).
                SetActiveUser(39734273);
                run.Form.HandleAction("install");
                Dictionary<string, object> done = run.WaitForState(delegate (Dictionary<string, object> s) { return LauncherRun.HasMessage(s, "Все моды сервера установлены."); });
                Assert.True(File.Exists(Path.Combine(Content, "4242", "addons", "4242.pbo")));
                Assert.Equal(true, ((Dictionary<string, object>)((System.Collections.ArrayList)done["Mods"])[0])["Installed"]);
                // At least one state along the way must report progress strictly between 0 and 100
                // for Test Mod.
                Assert.Contains(run.States, delegate (Dictionary<string, object> s)
                {
                    Dictionary<string, object> progress = s["Progress"] as Dictionary<string, object>;
                    return progress != null && (int)progress["Percent"] > 0 && (int)progress["Percent"] < 100 && "Test Mod".Equals(progress["CurrentMod"]);
                });

                run.Form.HandleAction("play");
                // Waits first for the file, then for content, since the file can exist before the
                // arguments are written.
                Pump.Until(delegate { return File.Exists(recorded); }, 20000);
                Pump.Until(delegate { return new FileInfo(recorded).Length > 0; }, 5000);
                // The quotes in the argument string are gone once the command line is split, so
                // the mod path and the name arrive bare.
                Assert.Equal(new[] { "0", "1", "1", "-exe", "DayZ_x64.exe", "-mod=" + Path.Combine(Content, "4242"), "-name=Tester", "-connect=127.0.0.1", "-port=2302", "-noSplash", "-skipIntro" },
                    File.ReadAllLines(recorded));
            }
        }
    }
}
