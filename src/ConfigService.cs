/*
 * Builds the launcher's settings and the data shown around them. LoadConfig reads
 * launcher-config.json beside the executable, and if that file lists at least one server it fills
 * the mod list through ResolveMods; otherwise it uses a built-in config. ResolveMods tries, in
 * order, an HTTPS download (backed by a per-user cache keyed by the source URL), then
 * server-mods.json, then mods already in the config, then a built-in list. Every mod list must
 * pass ValidateMods before it is used. LoadNews follows a similar remote, local-file, built-in
 * chain, and EmbeddedWebMap separately extracts a zipped map into a versioned per-user folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
namespace SytaLin.Launcher
{
    public static class ConfigService
    {
        /// <summary>
        /// One serializer instance is shared by every method, both for reading and for writing the
        /// cache.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Layout of the cache file. It stores the downloaded list together with the URL it came
        /// from, so a cache written for one URL is never returned for a different one.
        /// </summary>
        sealed class JsonCacheEnvelope
        {
            public string SourceUrl { get; set; }
            public List<ModConfig> Mods { get; set; }
        }

        /// <summary>
        /// A missing file, bad JSON, or a config with a null or empty server list all end in the
        /// built-in config. Mod resolution may make a network request here, so this call can block
        /// for the request timeouts.
        /// </summary>
        public static LauncherConfig LoadConfig()
        {
            var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-config.json");
            try
            {
                var text = File.ReadAllText(configPath, Encoding.UTF8);
                var config = Json.Deserialize<LauncherConfig>(text);
                if (config != null && config.Servers != null && config.Servers.Count > 0)
                {
                    config.Mods = ResolveMods(config);
                    return config;
                }
            }
            catch { }
            return CreateDefaultConfig();
        }

        /// <summary>
        /// Unlike ResolveMods, this never falls back to the config's own mods or the built-in list.
        /// When neither the remote source (or its cache) nor the local manifest yields a valid
        /// list, it returns false and leaves config.Mods unchanged.
        /// </summary>
        public static bool RefreshMods(LauncherConfig config)
        {
            if (config == null)
            {
                return false;
            }
            var mods = LoadRemoteMods(config.ModsUrl);
            if (mods == null)
            {
                mods = LoadLocalManifest();
            }
            if (mods == null)
            {
                return false;
            }
            config.Mods = mods;
            return true;
        }

        static List<ModConfig> ResolveMods(LauncherConfig config)
        {
            var remote = LoadRemoteMods(config.ModsUrl);
            if (remote != null)
            {
                return remote;
            }
            var manifest = LoadLocalManifest();
            if (manifest != null)
            {
                return manifest;
            }
            if (config.Mods != null && ValidateMods(config.Mods))
            {
                return config.Mods;
            }
            return CreateDefaultMods();
        }

        /// <summary>
        /// Returns a validated list or null. Any failure, and any URL that is not absolute HTTPS,
        /// falls back to the cache saved for this exact URL string.
        /// </summary>
        static List<ModConfig> LoadRemoteMods(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }
            List<ModConfig> mods = null;
            try
            {
                Uri uri;
                // The URL is trimmed only for parsing. The cache is keyed by the untrimmed string,
                // so the save and load keys match.
                if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
                {
                    return LoadCachedMods(url);
                }
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "GET";
                // Timeout covers getting the response, and ReadWriteTimeout covers each read from
                // the body stream.
                request.Timeout = 5000;
                request.ReadWriteTimeout = 5000;
                request.UserAgent = "NorveTia/1.0";
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    mods = ParseModsManifest(reader.ReadToEnd());
                }
                // Only a list that passed validation is cached. A response that fails validation
                // falls through to whatever cache already exists.
                if (mods != null)
                {
                    SaveCachedMods(url, mods);
                    return mods;
                }
            }
            catch { }
            return LoadCachedMods(url);
        }

        /// <summary>
        /// The manifest file sits next to the executable. A missing, unreadable or invalid file
        /// gives null.
        /// </summary>
        static List<ModConfig> LoadLocalManifest()
        {
            var manifestPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server-mods.json");
            try
            {
                if (!File.Exists(manifestPath))
                {
                    return null;
                }
                return ParseModsManifest(File.ReadAllText(manifestPath, Encoding.UTF8));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts two shapes: an object whose Mods property holds the list, or a bare JSON array
        /// of mods. Blank input gives null.
        /// </summary>
        static List<ModConfig> ParseModsManifest(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                var manifest = Json.Deserialize<RemoteModsManifest>(json);
                if (manifest != null && ValidateMods(manifest.Mods))
                {
                    return manifest.Mods;
                }
            }
            catch { }
            // Reached when the object form fails to deserialize or fails validation. Object-shaped
            // JSON then fails here too, and the method returns null.
            try
            {
                var mods = Json.Deserialize<List<ModConfig>>(json);
                return ValidateMods(mods) ? mods : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rejects a null or empty list outright. It also mutates the entries it accepts by filling
        /// in missing names.
        /// </summary>
        static bool ValidateMods(List<ModConfig> mods)
        {
            if (mods == null || mods.Count == 0)
            {
                return false;
            }
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var mod in mods)
            {
                ulong id;
                // WorkshopId must parse as a non-zero unsigned 64-bit number and be unique by
                // ordinal string comparison. For example, "0", "abc" and "-5" fail. "12" and "012"
                // count as different ids, so both pass. A null entry also fails the whole list.
                if (mod == null || !ulong.TryParse(mod.WorkshopId, out id) || id == 0 || !ids.Add(mod.WorkshopId))
                {
                    return false;
                }
                // Blank names are replaced with the id. This runs on every list that validates,
                // including cached and config lists.
                if (string.IsNullOrWhiteSpace(mod.Name))
                {
                    mod.Name = mod.WorkshopId;
                }
            }
            return true;
        }

        /// <summary>
        /// Per-user cache location under LocalApplicationData. The file is created on first save.
        /// </summary>
        static string ModsCachePath
        {
            get
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var launcherDir = Path.Combine(appData, "SytaLin");
                return Path.Combine(launcherDir, "server-mods-cache.json");
            }
        }

        /// <summary>
        /// Overwrites the previous cache. Any I/O or serialization error is swallowed, so a failed
        /// save only means no offline fallback.
        /// </summary>
        static void SaveCachedMods(string url, List<ModConfig> mods)
        {
            try
            {
                var cachePath = ModsCachePath;
                var dir = Path.GetDirectoryName(cachePath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                var envelope = new JsonCacheEnvelope
                {
                    SourceUrl = url,
                    Mods = mods
                };
                File.WriteAllText(cachePath, Json.Serialize(envelope), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the file is absent or unreadable, was saved for another URL (compared
        /// case-insensitively), or holds an invalid list.
        /// </summary>
        static List<ModConfig> LoadCachedMods(string url)
        {
            try
            {
                var cachePath = ModsCachePath;
                if (!File.Exists(cachePath))
                {
                    return null;
                }
                var envelope = Json.Deserialize<JsonCacheEnvelope>(File.ReadAllText(cachePath, Encoding.UTF8));
                if (envelope != null && string.Equals(envelope.SourceUrl, url, StringComparison.OrdinalIgnoreCase) && ValidateMods(envelope.Mods))
                {
                    return envelope.Mods;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Never returns null. The remote list must be non-empty, but the local updates.json is
        /// accepted even when it is an empty array, which then suppresses the built-in items.
        /// </summary>
        public static List<NewsItem> LoadNews(LauncherConfig config)
        {
            if (config != null && !string.IsNullOrWhiteSpace(config.UpdatesUrl))
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        var text = client.DownloadString(config.UpdatesUrl);
                        var list = Json.Deserialize<List<NewsItem>>(text);
                        if (list != null && list.Count > 0)
                        {
                            return list;
                        }
                    }
                }
                catch { }
            }
            var newsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates.json");
            try
            {
                var text = File.ReadAllText(newsPath, Encoding.UTF8);
                var local = Json.Deserialize<List<NewsItem>>(text);
                if (local != null)
                {
                    return local;
                }
            }
            catch { }
            // Built-in items, used only when both the remote source and the local file fail.
            return new List<NewsItem>
            {
                new NewsItem { Date = "01.09.2026", Category = "MAJOR UPDATE", Title = "Новый вход в мир", Text = "Кинематографичное меню и выбор прибрежной точки появления на карте Сахала." },
                new NewsItem { Date = "01.09.2026", Category = "GAMEPLAY", Title = "Точные PvP-зоны", Text = "Боевой статус, предупреждение о границе и серверная проверка урона.", Url = "steam://url/CommunityFilePage/3794011948" },
                new NewsItem { Date = "01.09.2026", Category = "WORLD", Title = "Обыск окружения", Text = "Холодильники, шкафы и другие объекты Сахала получили редкие находки.", Url = "steam://url/CommunityFilePage/3794013552" }
            };
        }

        static LauncherConfig CreateDefaultConfig()
        {
            // ModsUrl is empty, so RefreshMods on this config skips the download and relies on
            // server-mods.json alone.
            return new LauncherConfig
            {
                LauncherVersion = "0.1.25",
                UpdateManifestUrl = "https://launcher-updates.example/download/latest.json",
                ModsUrl = "",
                Servers = new List<ServerConfig>
                {
                    new ServerConfig { Id = "main", Name = "SYTALIN", Subtitle = "HARDCORE PVE  /  PVP ZONES", Host = "203.0.113.10", GamePort = 25058, QueryPort = 25059, Map = "SAKHAL" }
                },
                Mods = CreateDefaultMods()
            };
        }

        /// <summary>
        /// Every built-in entry is marked Required and has a numeric, unique id, so the list passes
        /// ValidateMods.
        /// </summary>
        static List<ModConfig> CreateDefaultMods()
        {
            return new List<ModConfig>
            {
                new ModConfig { Name = "CF", WorkshopId = "1559212036", Required = true },
                new ModConfig { Name = "VPPAdminTools", WorkshopId = "1828439124", Required = true },
                new ModConfig { Name = "SytaLin Core", WorkshopId = "3794010992", Required = true },
                new ModConfig { Name = "SytaLin Searchable Objects", WorkshopId = "3794013552", Required = true },
                new ModConfig { Name = "IAT_MoreDoors", WorkshopId = "3523295683", Required = true },
                new ModConfig { Name = "SytaLin Welcome Menu", WorkshopId = "3794012626", Required = true },
                new ModConfig { Name = "SytaLin PVP Zones", WorkshopId = "3794011948", Required = true },
                new ModConfig { Name = "InediaInfectedAI", WorkshopId = "3031784065", Required = true },
                new ModConfig { Name = "InediaStamina", WorkshopId = "2990236173", Required = true },
                new ModConfig { Name = "DayZ-Rat", WorkshopId = "2950280649", Required = true },
                new ModConfig { Name = "DayZ-Raven", WorkshopId = "2959526520", Required = true },
                new ModConfig { Name = "DayZ-Seagull", WorkshopId = "2979737322", Required = true },
                new ModConfig { Name = "Ambient Animals Pack", WorkshopId = "3382790713", Required = true },
                new ModConfig { Name = "FlipTransport", WorkshopId = "1832448183", Required = true }
            };
        }
    }

    /// <summary>
    /// Unpacks the map archive embedded in the assembly into a per-user folder and returns that
    /// folder's path.
    /// </summary>
    internal static class EmbeddedWebMap
    {
        const string ResourceName = "SytaLin.Launcher.WebMap.zip";
        /// <summary>
        /// The folder name includes Version, so changing it triggers a fresh extraction into a new
        /// folder. Older folders are left in place.
        /// </summary>
        const string Version = "20260902-5";

        internal static string Prepare()
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SytaLin Launcher",
                "Maps");
            var target = Path.Combine(root, "Sakhal-" + Version);
            var indexPath = Path.Combine(target, "index.html");
            // A folder counts as ready only when index.html exists. A folder without it is treated
            // as incomplete and replaced below.
            if (File.Exists(indexPath))
            {
                return target;
            }

            Directory.CreateDirectory(root);
            // Extraction goes to a uniquely named staging folder first, so an interrupted run
            // never leaves a half-filled target that passes the index.html check.
            var staging = Path.Combine(root, "extract-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    // A null stream means the resource is absent from the assembly. The finally
                    // block then removes the empty staging folder.
                    if (source == null)
                    {
                        throw new InvalidOperationException("Архив интерактивной карты не найден в лаунчере.");
                    }
                    using (var archive = new System.IO.Compression.ZipArchive(source, System.IO.Compression.ZipArchiveMode.Read))
                    {
                        // The trailing separator makes the prefix check match whole folder names.
                        // Without it, a sibling such as "extract-abc-x" would pass as lying inside
                        // "extract-abc".
                        var stagingRoot = Path.GetFullPath(staging)
                            + Path.DirectorySeparatorChar;
                        foreach (var entry in archive.Entries)
                        {
                            var targetPath = Path.GetFullPath(Path.Combine(
                                staging,
                                entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                            // Any entry that resolves outside staging aborts the whole extraction.
                            // For example, "../x" resolves to root\x, which does not start with
                            // the staging root.
                            if (!targetPath.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidDataException("Некорректный путь в архиве карты.");
                            }
                            // Entries with an empty Name are directory records; only the folder is
                            // created.
                            if (String.IsNullOrEmpty(entry.Name))
                            {
                                Directory.CreateDirectory(targetPath);
                                continue;
                            }
                            // Parent folders are created here because file entries may arrive
                            // before, or without, their directory entries. FileMode.Create
                            // overwrites a file already written by an earlier entry with the same
                            // path.
                            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                            using (var input = entry.Open())
                            using (var output = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                input.CopyTo(output);
                            }
                        }
                    }
                }
                // Only index.html at the archive's top level counts; one nested in a subfolder
                // fails this check.
                if (!File.Exists(Path.Combine(staging, "index.html")))
                {
                    throw new InvalidDataException("В архиве отсутствует index.html.");
                }
                // Removes an incomplete target left from an earlier run, since Directory.Move
                // fails when the destination exists.
                if (Directory.Exists(target))
                {
                    Directory.Delete(target, true);
                }
                Directory.Move(staging, target);
                return target;
            }
            finally
            {
                // After a successful move the staging folder no longer exists, so this cleanup
                // only acts when an exception was thrown.
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, true);
                }
            }
        }
    }
}
