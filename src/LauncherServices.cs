/*
 * Stores the launcher settings as JSON in the user's local application data folder and handles
 * launcher self-updates. Every save normalizes the nickname first. A settings file that is
 * missing, unreadable or null loads as default settings. Updating runs in order: Check fetches a
 * manifest over HTTPS and returns it only when it is newer and its installer link passes the host
 * check. DownloadInstaller then saves the installer to a temp file and verifies its SHA-256
 * digest. StartInstaller runs that verified file with silent-update arguments.
 */
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace SytaLin.Launcher {
    /// <summary>
    /// The class keeps no state apart from the shared serializer, and SettingsPath is rebuilt from
    /// the current user's local application data folder on each read.
    /// </summary>
    public static class LauncherSettingsService {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        public static string SettingsPath {
            get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SytaLin Launcher", "settings.json"); }
        }
        /// <summary>
        /// Any exception while reading or parsing is swallowed, so a corrupt file quietly yields
        /// default settings, as does a file whose JSON deserializes to null.
        /// </summary>
        public static LauncherSettings Load() {
            try {
                if (File.Exists(SettingsPath)) {
                    var loaded = Json.Deserialize<LauncherSettings>(File.ReadAllText(SettingsPath, Encoding.UTF8));
                    if (loaded != null) return loaded;
                }
            } catch {}
            return new LauncherSettings();
        }
        /// <summary>
        /// This mutates the object it is given, replacing Nickname with its trimmed form. An
        /// invalid nickname throws InvalidOperationException carrying the user-facing message
        /// before anything is written. CreateDirectory does nothing when the folder already exists.
        /// </summary>
        public static void Save(LauncherSettings settings) {
            if (settings == null) throw new System.ArgumentNullException("settings");
            string validationError;
            string normalizedNickname = NormalizeNickname(settings.Nickname, out validationError);
            if (normalizedNickname == null) throw new System.InvalidOperationException(validationError);
            settings.Nickname = normalizedNickname;
            string dir = Path.GetDirectoryName(SettingsPath);
            Directory.CreateDirectory(dir);
            File.WriteAllText(SettingsPath, Json.Serialize(settings), new UTF8Encoding(false));
        }
        /// <summary>
        /// Returns the trimmed nickname with error set to null, or returns null with a user-facing
        /// message in error. Example: "  ab  " trims to "ab", whose length of 2 is rejected, while
        /// " player01 " becomes "player01".
        /// </summary>
        public static string NormalizeNickname(string value, out string error) {
            string nick = (value ?? string.Empty).Trim();
            if (nick.Length < 3 || nick.Length > 32) { error = "Ник должен содержать от 3 до 32 символов."; return null; }
            if (System.Linq.Enumerable.Any(nick, System.Char.IsControl) || nick.IndexOfAny(new char[] { '"', ';', '\\' }) >= 0) {
                error = "В нике нельзя использовать кавычки, точку с запятой, обратный слеш и управляющие символы.";
                return null;
            }
            error = null;
            return nick;
        }
        /// <summary>
        /// Tries the account's persona name, then the Windows user name, then a fixed fallback, so
        /// the result always passes NormalizeNickname. Example: the persona name "Al" is under 3
        /// characters, so a user name of "player01" is used instead.
        /// </summary>
        public static string CreateDefaultNickname(SteamAccountInfo account) {
            string error;
            string candidate = account == null ? null : account.PersonaName;
            string normalized = NormalizeNickname(candidate, out error);
            if (normalized != null) return normalized;
            normalized = NormalizeNickname(System.Environment.UserName, out error);
            return normalized ?? "Survivor";
        }
    }
    public static class LauncherUpdateService {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Returns null for a non-HTTPS address, for any network or parse failure (which is
        /// logged), and for a manifest that is not newer, so callers need only a null check. The
        /// 5-second timeouts keep a slow server from stalling the check.
        /// </summary>
        public static LauncherUpdateManifest Check(string manifestUrl, string currentVersion) {
            System.Uri uri;
            if (!TryHttpsUri(manifestUrl, out uri)) return null;
            try {
                EnableModernTls();
                var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
                request.Method = "GET";
                request.Timeout = 5000;
                request.ReadWriteTimeout = 5000;
                request.UserAgent = "NorveTia/" + (currentVersion ?? "unknown");
                using (var response = (System.Net.HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8)) {
                    var manifest = Json.Deserialize<LauncherUpdateManifest>(reader.ReadToEnd());
                    if (!IsNewer(manifest, currentVersion)) return null;
                    return manifest;
                }
            } catch (System.Exception ex) {
                LauncherDashboard.Log("Launcher update check failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// HTTPS and the host are checked again here, so a manifest that did not come through Check
        /// is held to the same rule. A blank hash is refused before anything is downloaded.
        /// </summary>
        public static string DownloadInstaller(LauncherUpdateManifest manifest) {
            if (manifest == null) throw new System.ArgumentNullException("manifest");
            System.Uri uri;
            if (!TryHttpsUri(manifest.InstallerUrl, out uri) || !IsAllowedDownloadHost(uri.Host))
                throw new System.InvalidOperationException("Ссылка на обновление лаунчера недействительна.");
            if (string.IsNullOrWhiteSpace(manifest.Sha256))
                throw new InvalidDataException("Проверка целостности обновления не пройдена.");
            // The "N" GUID format gives 32 hex digits without hyphens, and CreateNew fails rather
            // than overwrite an existing file.
            string path = Path.Combine(Path.GetTempPath(), "NorveTia-Update-" + System.Guid.NewGuid().ToString("N") + ".exe");
            try {
                EnableModernTls();
                var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
                request.Method = "GET";
                request.Timeout = 30000;
                request.ReadWriteTimeout = 30000;
                request.UserAgent = "NorveTia-Updater";
                using (var response = (System.Net.HttpWebResponse)request.GetResponse())
                using (var input = response.GetResponseStream())
                using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    input.CopyTo(output);
                }
                var expected = manifest.Sha256.Trim();
                string actual;
                using (var stream = File.OpenRead(path))
                using (var sha = System.Security.Cryptography.SHA256.Create()) actual = ToHex(sha.ComputeHash(stream));
                // ToHex yields 64 lowercase characters for the 32-byte digest, and the
                // comparison ignores case, so an uppercase digest in the manifest still
                // matches.
                if (!string.Equals(expected, actual, System.StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Проверка целостности обновления не пройдена.");
                return path;
            } catch {
                try { if (File.Exists(path)) File.Delete(path); } catch {}
                throw;
            }
        }

        /// <summary>
        /// Example: the target C:\Games\L with the desktop shortcut present gives the arguments
        /// /silent-update="C:\Games\L" /desktop=1 /launch.
        /// </summary>
        public static void StartInstaller(string installerPath, string targetDirectory) {
            if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath)) throw new FileNotFoundException("Файл обновления не найден.", installerPath);
            if (string.IsNullOrWhiteSpace(targetDirectory) || !Directory.Exists(targetDirectory)) throw new DirectoryNotFoundException("Папка лаунчера не найдена.");
            string desktopShortcut = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory),
                "DAYZ JALRINO Launcher.lnk");
            string shortcutArgument = File.Exists(desktopShortcut) ? "1" : "0";
            string args = "/silent-update=\"" + targetDirectory + "\" /desktop=" + shortcutArgument + " /launch";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                FileName = installerPath,
                Arguments = args,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(installerPath)
            });
        }

        /// <summary>
        /// Versions are compared as System.Version, so "1.10.0" is newer than "1.9.5". An
        /// unparsable version on either side counts as not newer.
        /// </summary>
        private static bool IsNewer(LauncherUpdateManifest manifest, string currentVersion) {
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.InstallerUrl)) return false;
            System.Version latest, current;
            if (!System.Version.TryParse(manifest.Version.Trim(), out latest) || !System.Version.TryParse((currentVersion ?? "").Trim(), out current)) return false;
            System.Uri uri;
            return latest > current && TryHttpsUri(manifest.InstallerUrl, out uri) && IsAllowedDownloadHost(uri.Host);
        }
        private static bool TryHttpsUri(string value, out System.Uri uri) {
            uri = null;
            return System.Uri.TryCreate((value ?? string.Empty).Trim(), System.UriKind.Absolute, out uri) && uri.Scheme == System.Uri.UriSchemeHttps;
        }
        /// <summary>
        /// OR-ing adds TLS 1.2 and keeps any protocols already enabled. If setting it fails, the
        /// error is ignored and the request uses the current setting.
        /// </summary>
        private static void EnableModernTls() {
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
        }
        /// <summary>
        /// Only an exact, case-insensitive match on one of the two hosts passes, so any other
        /// subdomain is rejected.
        /// </summary>
        private static bool IsAllowedDownloadHost(string host) {
            return string.Equals(host, "sytalin.com", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "www.sytalin.com", System.StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Each byte becomes two lowercase hex digits, so bytes 0x0A and 0xFF give "0aff".
        /// </summary>
        private static string ToHex(byte[] bytes) {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte item in bytes) sb.Append(item.ToString("x2"));
            return sb.ToString();
        }
    }
}
