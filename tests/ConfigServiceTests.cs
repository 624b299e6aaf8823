/*
 * ConfigService's fallbacks: the built-in config, the mod list chain with ValidateMods and the cache
 * keyed by its URL, RefreshMods, the news chain, and the embedded web map's extraction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SytaLin.Launcher.Tests
{
    public class ConfigServiceTests : IDisposable
    {
        private static readonly string Base = LauncherRun.Base;
        private static readonly string[] Files = { "launcher-config.json", "server-mods.json", "updates.json" };
        /// <summary>
        /// A remote mod list downloaded in one test lands in this file. It is deleted with the
        /// local files so it cannot feed another test.
        /// </summary>
        private static readonly string Cache = Path.Combine(LauncherRun.Home, ".local", "share", "SytaLin", "server-mods-cache.json");

        public ConfigServiceTests() { Clean(); }
        public void Dispose() { Clean(); }

        private static void Clean()
        {
            // File.Delete does not throw for a missing file, so cleaning works whatever a test
            // left behind.
            foreach (string file in Files) File.Delete(Path.Combine(Base, file));
            File.Delete(Cache);
        }

        private static void Write(string file, string text)
        {
            File.WriteAllText(Path.Combine(Base, file), text);
        }

        private static string ConfigWith(string modsUrl, string mods)
        {
            return "{ \"ModsUrl\": \"" + modsUrl + "\", \"Servers\": [ { \"Name\": \"S\", \"Host\": \"localhost\" } ], \"Mods\": " + mods + " }";
        }

        [Fact]
        public void MissingBadOrServerlessConfigGivesBuiltIn()
        {
            // The three cases are no file at all, text that does not parse, and valid JSON with no
            // servers. Each must give the built-in config: server SYTALIN, no ModsUrl and 14 mods.
            foreach (string text in new[] { null, "{ not json", "{ \"Servers\": [] }" })
            {
                // Deleting first makes the null case really run without a file.
                File.Delete(Path.Combine(Base, "launcher-config.json"));
                if (text != null) Write("launcher-config.json", text);
                LauncherConfig config = ConfigService.LoadConfig();
                Assert.Equal("SYTALIN", config.Servers[0].Name);
                Assert.Equal("", config.ModsUrl);
                Assert.Equal(14, config.Mods.Count);
            }
        }

        [Fact]
        public void ModsFallFromManifestToConfigToBuiltIn()
        {
            // The test runs no server on port 1, so the remote list fails and the local
            // server-mods.json manifest is used.
            Write("launcher-config.json", ConfigWith("https://localhost:1/mods.json", "[ { \"Name\": \"Own\", \"WorkshopId\": \"77\" } ]"));
            Write("server-mods.json", "{ \"Mods\": [ { \"Name\": \"Manifest\", \"WorkshopId\": \"55\" } ] }");
            Assert.Equal("Manifest", ConfigService.LoadConfig().Mods[0].Name);

            // A list that repeats WorkshopId 55 is refused as a whole, so the config's own mods
            // are used instead.
            Write("server-mods.json", "[ { \"WorkshopId\": \"55\" }, { \"WorkshopId\": \"55\" } ]");
            Assert.Equal("Own", ConfigService.LoadConfig().Mods[0].Name);

            // With no ModsUrl and the config's only mod using id "0", the config mods are refused
            // too, which leaves the 14 built-in ones.
            Write("launcher-config.json", ConfigWith("", "[ { \"Name\": \"Own\", \"WorkshopId\": \"0\" } ]"));
            Assert.Equal(14, ConfigService.LoadConfig().Mods.Count);
        }

        [Fact]
        public void ValidateModsRefusesBadIdsAndNamesBlankOnes()
        {
            Write("launcher-config.json", ConfigWith("", "[ { \"Name\": \"Own\", \"WorkshopId\": \"77\" } ]"));
            // A non-numeric, negative, zero or null id each refuses the whole manifest, so the
            // config's "Own" list wins.
            foreach (string bad in new[] { "\"abc\"", "\"-5\"", "\"0\"", "null" })
            {
                Write("server-mods.json", "[ { \"Name\": \"X\", \"WorkshopId\": " + bad + " } ]");
                Assert.Equal("Own", ConfigService.LoadConfig().Mods[0].Name);
            }
            // One null entry is enough to refuse a list whose other entry is valid.
            Write("server-mods.json", "[ { \"Name\": \"X\", \"WorkshopId\": \"1\" }, null ]");
            Assert.Equal("Own", ConfigService.LoadConfig().Mods[0].Name);

            // A missing or blank name becomes the WorkshopId exactly as written, so "012" keeps
            // its leading zero.
            Write("server-mods.json", "[ { \"WorkshopId\": \"12\" }, { \"Name\": \" \", \"WorkshopId\": \"012\" } ]");
            List<ModConfig> mods = ConfigService.LoadConfig().Mods;
            Assert.Equal(new[] { "12", "012" }, new[] { mods[0].Name, mods[1].Name });
        }

        [Fact]
        public void RemoteModsAreCachedForTheirUrlOnly()
        {
            string url;
            using (TestWeb web = new TestWeb(true))
            {
                web.Json("/mods.json", new RemoteModsManifest { Version = 1, Mods = new List<ModConfig> { new ModConfig { Name = "Remote", WorkshopId = "99" } } });
                url = "https://localhost:" + web.Port + "/mods.json";
                Write("launcher-config.json", ConfigWith(url, "[ { \"Name\": \"Own\", \"WorkshopId\": \"77\" } ]"));
                // The first load downloads the remote list and stores it in Cache under its URL.
                Assert.Equal("Remote", ConfigService.LoadConfig().Mods[0].Name);
            }
            // The server is gone by this point, so "Remote" can only come from the cache.
            Assert.Equal("Remote", ConfigService.LoadConfig().Mods[0].Name);
            Write("launcher-config.json", ConfigWith(url + "?other", "[ { \"Name\": \"Own\", \"WorkshopId\": \"77\" } ]"));
            // A different URL ("?other") does not match the cached one. The fetch fails, so the
            // config's own mods are used.
            Assert.Equal("Own", ConfigService.LoadConfig().Mods[0].Name);
        }

        [Fact]
        public void RefreshModsKeepsModsWithoutASource()
        {
            LauncherConfig config = new LauncherConfig { ModsUrl = "", Mods = new List<ModConfig> { new ModConfig { Name = "Kept", WorkshopId = "1" } } };
            // With no ModsUrl and no server-mods.json, RefreshMods returns false and leaves the
            // list alone.
            Assert.False(ConfigService.RefreshMods(config));
            Assert.Equal("Kept", config.Mods[0].Name);

            Write("server-mods.json", "[ { \"Name\": \"Manifest\", \"WorkshopId\": \"55\" } ]");
            // Once a local manifest exists, RefreshMods returns true and replaces the list in
            // place.
            Assert.True(ConfigService.RefreshMods(config));
            Assert.Equal("Manifest", config.Mods[0].Name);
        }

        [Fact]
        public void NewsFallFromRemoteToLocalFileToBuiltIn()
        {
            using (TestWeb web = new TestWeb(false))
            {
                LauncherConfig config = new LauncherConfig { UpdatesUrl = "http://localhost:" + web.Port + "/news.json" };
                web.Json("/news.json", new[] { new NewsItem { Title = "Remote" } });
                Assert.Equal("Remote", ConfigService.LoadNews(config)[0].Title);

                // An empty remote list is not taken: with it, a missing local file yields 3
                // built-in items. An empty local file, by contrast, is taken and gives no news.
                web.Json("/news.json", new NewsItem[0]);
                Write("updates.json", "[]");
                Assert.Empty(ConfigService.LoadNews(config));

                File.Delete(Path.Combine(Base, "updates.json"));
                Assert.Equal(3, ConfigService.LoadNews(config).Count);
            }
        }

        [Fact]
        public void WebMapIsExtractedOnceAndReused()
        {
            string maps = Path.Combine(LauncherRun.Data, "Maps");
            // Removing Maps makes the first Prepare extract from scratch.
            if (Directory.Exists(maps)) Directory.Delete(maps, true);
            string folder = EmbeddedWebMap.Prepare();
            Assert.Equal(Path.Combine(maps, "Sakhal-20260902-5"), folder);
            Assert.Contains("Сахал", File.ReadAllText(Path.Combine(folder, "index.html")));

            // A marker file shows whether a later Prepare rewrote the folder. Here index.html is
            // still present, so the folder is reused untouched.
            File.WriteAllText(Path.Combine(folder, "marker.txt"), "kept");
            Assert.Equal(folder, EmbeddedWebMap.Prepare());
            Assert.True(File.Exists(Path.Combine(folder, "marker.txt")));

            // Without index.html, Prepare extracts again into the same path. The marker disappears
            // and Maps still holds exactly one folder.
            File.Delete(Path.Combine(folder, "index.html"));
            Assert.Equal(folder, EmbeddedWebMap.Prepare());
            Assert.False(File.Exists(Path.Combine(folder, "marker.txt")));
            Assert.Single(Directory.GetDirectories(maps));
        }
    }
}
