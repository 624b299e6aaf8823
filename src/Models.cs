/*
 * Plain data classes with public get/set properties that the JSON serializer fills or writes. They
 * cover launcher configuration, servers, mods, news, update manifests, server status, mod install
 * and workshop progress, account data and persisted settings. The only behaviour is
 * AccountApiProfile.Normalize, which merges two naming styles of one account response into the
 * PascalCase properties. LauncherSettings and LauncherUpdateManifest are used by the settings and
 * update services.
 */
using System.Collections.Generic;

namespace SytaLin.Launcher {
    public sealed class LauncherConfig {
        public string LauncherVersion { get; set; }
        public string UpdatesUrl { get; set; }
        public string ModsUrl { get; set; }
        public string WebsiteUrl { get; set; }
        public string DiscordUrl { get; set; }
        public string UpdateManifestUrl { get; set; }
        public List<ServerConfig> Servers { get; set; }
        public List<ModConfig> Mods { get; set; }
    }

    public sealed class ServerConfig {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Subtitle { get; set; }
        public string Host { get; set; }
        public int GamePort { get; set; }
        public int QueryPort { get; set; }
        public string Map { get; set; }
    }

    public sealed class ModConfig {
        public string Name { get; set; }
        public string WorkshopId { get; set; }
        public bool Required { get; set; }
    }

    public sealed class RemoteModsManifest {
        public int Version { get; set; }
        public List<ModConfig> Mods { get; set; }
    }

    public sealed class NewsItem {
        public string Date { get; set; }
        public string Category { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// Check needs a Version that System.Version can parse and an InstallerUrl that is HTTPS on an
    /// allowed host. DownloadInstaller refuses a blank Sha256 and compares it, ignoring case, with
    /// the hex digest of the downloaded file.
    /// </summary>
    public sealed class LauncherUpdateManifest {
        public string Version { get; set; }
        public string InstallerUrl { get; set; }
        public string Sha256 { get; set; }
        public string Notes { get; set; }
    }

    public sealed class ServerStatus {
        public bool Online { get; set; }
        public string Name { get; set; }
        public string Map { get; set; }
        public int Players { get; set; }
        public int MaxPlayers { get; set; }
        public int Ping { get; set; }
        public string Error { get; set; }
    }

    public sealed class ModInstallState {
        public ModConfig Mod { get; set; }
        public bool Installed { get; set; }
        public string Folder { get; set; }
    }

    public sealed class WorkshopProgress {
        public int Completed { get; set; }
        public int Total { get; set; }
        public int Percent { get; set; }
        public string CurrentMod { get; set; }
        public string Status { get; set; }
    }

    /// <summary>
    /// PersonaName is the first candidate tried when a default nickname is built.
    /// </summary>
    public sealed class SteamAccountInfo {
        public bool SteamRunning { get; set; }
        public bool IsLoggedOn { get; set; }
        public string SteamId { get; set; }
        public string PersonaName { get; set; }
        public string AccountName { get; set; }
    }

    public sealed class AccountApiResponse {
        public bool Authenticated { get; set; }
        public AccountApiProfile Account { get; set; }
    }

    /// <summary>
    /// Holds both PascalCase and snake_case copies of the fields, so an account response in either
    /// style can be deserialized. The PascalCase values are only complete after Normalize has run.
    /// </summary>
    public sealed class AccountApiProfile {
        public string PublicID { get; set; }
        public string DisplayName { get; set; }
        public string Role { get; set; }
        public string SteamID { get; set; }
        public bool IsVIP { get; set; }
        public string PlayerName { get; set; }
        public bool IsOnline { get; set; }
        public long TotalSeconds { get; set; }
        public long Deaths { get; set; }
        public long PlayerKills { get; set; }
        public long InfectedKills { get; set; }
        public long AnimalKills { get; set; }

        public string public_id { get; set; }
        public string display_name { get; set; }
        public string steam_id { get; set; }
        public bool is_vip { get; set; }
        public string player_name { get; set; }
        public bool is_online { get; set; }
        public long total_play_seconds { get; set; }
        public long total_seconds { get; set; }
        public long player_kills { get; set; }
        public long infected_kills { get; set; }
        public long animal_kills { get; set; }

        /// <summary>
        /// A PascalCase value is replaced only when it is blank, false or zero, so a filled
        /// PascalCase value wins. Example: TotalSeconds 0, total_play_seconds 0 and total_seconds
        /// 5400 end with TotalSeconds 5400. Because false and zero count as missing, a real false
        /// or 0 gives way to the snake_case value.
        /// </summary>
        public void Normalize() {
            if (string.IsNullOrWhiteSpace(PublicID)) PublicID = public_id;
            if (string.IsNullOrWhiteSpace(DisplayName)) DisplayName = display_name;
            if (string.IsNullOrWhiteSpace(SteamID)) SteamID = steam_id;
            if (!IsVIP) IsVIP = is_vip;
            if (string.IsNullOrWhiteSpace(PlayerName)) PlayerName = player_name;
            if (!IsOnline) IsOnline = is_online;
            if (TotalSeconds == 0) TotalSeconds = total_play_seconds;
            if (TotalSeconds == 0) TotalSeconds = total_seconds;
            if (PlayerKills == 0) PlayerKills = player_kills;
            if (InfectedKills == 0) InfectedKills = infected_kills;
            if (AnimalKills == 0) AnimalKills = animal_kills;
        }
    }

    /// <summary>
    /// Stored as settings.json, and each save replaces Nickname with its trimmed, validated form.
    /// </summary>
    public sealed class LauncherSettings {
        public string Nickname { get; set; }
        public bool WebsiteAccountLinked { get; set; }
    }
}
