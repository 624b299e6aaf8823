/*
 * Drives the Steam client to subscribe to and download the server's required workshop mods through
 * the Steamworks flat API, then finds Steam, its libraries and the game folder and starts the game
 * with those mods. InstallOrUpdateMods first points the DLL search path at the game folder and
 * sets the app id environment variables. It then initializes Steamworks and requests every
 * required item. After that it polls item state and the on-disk folders (through GetModStates and
 * FindSteamLibraries) every 750 ms until all are ready, reporting progress through a callback.
 * Launch, OpenSteam and GetAccountInfo do not use the API; they rely on FindSteamExecutable,
 * FindDayZFolder, the registry and VDF file parsing. Steamworks is initialized and shut down
 * inside one InstallOrUpdateMods call, so no API state outlives it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace SytaLin.Launcher
{
    public sealed class SteamService
    {
        /// <summary>
        /// The app id handed to Steam, the folder name under workshop\content and the end of the
        /// game's uninstall registry key.
        /// </summary>
        const string DayZAppId = "221100";
        /// <summary>
        /// Bit masks tested against the value returned by GetItemState; several can be set at once.
        /// </summary>
        const uint ItemStateSubscribed = 0x0001;
        const uint ItemStateInstalled = 4;
        const uint ItemStateNeedsUpdate = 8;
        const uint ItemStateDownloading = 0x0010;
        const uint ItemStateDownloadPending = 0x0020;

        /// <summary>
        /// Lets InstallOrUpdateMods add the game folder to the DLL search path so the steam_api
        /// imports in SteamNative resolve from there.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetDllDirectory(string pathName);

        /// <summary>
        /// Blocks the calling thread until every Required mod is reported installed by Steam and is
        /// also present on disk, or throws. Non-required entries are never requested, but they
        /// still pass through GetModStates. Progress is delivered synchronously on this thread
        /// through reportProgress, which may be null.
        /// </summary>
        public void InstallOrUpdateMods(IList<ModConfig> mods, Action<WorkshopProgress> reportProgress)
        {
            // A null or empty list returns before any Steam or file check.
            if (mods == null || mods.Count == 0) return;
            // Only checks for a process named steam; whether a user is signed in shows up later
            // when Init or the Workshop calls fail.
            if (Process.GetProcessesByName("steam").Length == 0)
                throw new InvalidOperationException("Запустите Steam и войдите в аккаунт. Лаунчер скачивает моды через официальный клиент Steam.");
            string dayz = FindDayZFolder();
            if (String.IsNullOrWhiteSpace(dayz)) throw new InvalidOperationException("DayZ не найден в библиотеках Steam.");
            // steam_api64.dll is expected in the game root and the 32-bit steam_api.dll in its
            // Launcher subfolder. The choice follows process bitness, the same test SteamNative
            // uses to pick Native64 or Native32, so the folder and the import set always match.
            string steamApi = Environment.Is64BitProcess ? dayz : Path.Combine(dayz, "Launcher");
            string apiPath = Path.Combine(steamApi, Environment.Is64BitProcess ? "steam_api64.dll" : "steam_api.dll");
            // All failures up to here happen before any environment change, so nothing needs
            // undoing.
            if (!File.Exists(apiPath)) throw new InvalidOperationException("Не найден " + Path.GetFileName(apiPath) + ". Проверьте файлы DayZ через Steam.");

            // The previous values are saved so the finally block can put them back; a variable
            // that was absent is restored by setting it to null, which removes it.
            string oldId = Environment.GetEnvironmentVariable("SteamAppId");
            string oldGame = Environment.GetEnvironmentVariable("SteamGameId");
            bool initialized = false;
            try
            {
                // SteamAPI_Init reads these variables to decide which app it runs as, so they must
                // be set before Init for the Workshop calls to act on the game's content.
                Environment.SetEnvironmentVariable("SteamAppId", DayZAppId);
                Environment.SetEnvironmentVariable("SteamGameId", DayZAppId);
                // Must precede Init, the first SteamNative call and the one that loads the
                // steam_api library.
                SetDllDirectory(steamApi);
                // If Init fails, initialized stays false and the finally block skips Shutdown.
                if (!SteamNative.Init()) throw new InvalidOperationException("Steam не разрешил доступ к Workshop. Перезапустите Steam от обычного пользователя и повторите попытку.");
                initialized = true;
                IntPtr ugc = SteamNative.GetUGC();
                if (ugc == IntPtr.Zero) throw new InvalidOperationException("Steam Workshop временно недоступен.");
                // Time of the last subscribe and download request per workshop id; it throttles
                // re-requests to one every 5 seconds.
                var lastSubscribe = new Dictionary<string, DateTime>();
                // Initial request for each required mod. ParseWorkshopId throws on a bad id, and
                // that exception still passes through finally, so Steam is shut down.
                foreach (var mod in mods.Where(x => x.Required))
                {
                    ulong id = ParseWorkshopId(mod);
                    SteamNative.SubscribeItem(ugc, id);
                    SteamNative.DownloadItem(ugc, id, true);
                    lastSubscribe[mod.WorkshopId] = DateTime.UtcNow;
                }
                DateTime started = DateTime.UtcNow;
                // Overall cap of 30 minutes counted from here; started is also the reference point
                // for the 2-minute no-state check.
                DateTime deadline = started.AddMinutes(30);
                while (DateTime.UtcNow < deadline)
                {
                    // Lets Steam deliver pending callbacks on this thread, once per 750 ms poll.
                    SteamNative.RunCallbacks();
                    // Rescans the Steam libraries on disk every poll, so a folder counts only once
                    // it holds addons\*.pbo files.
                    var states = GetModStates(mods);
                    int completed = 0;
                    ModConfig active = null;
                    int activePercent = 0;
                    string status = "Проверка файлов";
                    var incompleteWithoutState = new List<string>();
                    foreach (var mod in mods.Where(x => x.Required))
                    {
                        ulong id = ParseWorkshopId(mod);
                        uint flags = SteamNative.GetItemState(ugc, id);
                        bool folderReady = states.Any(x => x.Mod.WorkshopId == mod.WorkshopId && x.Installed);
                        bool steamBusy = (flags & (ItemStateNeedsUpdate | ItemStateDownloading | ItemStateDownloadPending)) != 0;
                        // A mod is done only when three things agree: its folder with .pbo files
                        // exists, Steam reports Installed, and none of NeedsUpdate, Downloading or
                        // DownloadPending is set. For example, flags Installed|Downloading (4|16 =
                        // 20) make steamBusy true, so the mod stays incomplete even though its
                        // folder exists.
                        bool requiredStateReady = folderReady && (flags & ItemStateInstalled) != 0 && !steamBusy;
                        if (requiredStateReady) completed++;
                        else
                        {
                            // Only the first unfinished mod in list order becomes active and
                            // supplies the percent and status text; later unfinished mods are
                            // still re-requested below.
                            if (active == null)
                            {
                                active = mod;
                                ulong downloaded, total;
                                // downloaded * 100 / total is integer division on ulong, so 300 MB
                                // of 1200 MB gives 25. The total > 0 check avoids dividing by zero
                                // before Steam knows the size, and Math.Min caps the result at
                                // 100.
                                if (SteamNative.GetItemDownloadInfo(ugc, id, out downloaded, out total) && total > 0)
                                {
                                    activePercent = (int)Math.Min(100, downloaded * 100 / total);
                                    status = "Скачивание " + FormatBytes(downloaded) + " / " + FormatBytes(total);
                                }
                                else if ((flags & ItemStateDownloadPending) != 0) status = "Ожидание загрузки в Steam";
                                else if ((flags & ItemStateNeedsUpdate) != 0) status = "Обновление мода";
                                else status = "Подписка и подготовка загрузки";
                            }
                            DateTime lastTry;
                            // Re-issues subscribe and download for an unfinished mod at most every
                            // 5 seconds; a mod with no entry is requested at once.
                            if (!lastSubscribe.TryGetValue(mod.WorkshopId, out lastTry) || DateTime.UtcNow.Subtract(lastTry).TotalSeconds >= 5)
                            {
                                SteamNative.SubscribeItem(ugc, id);
                                SteamNative.DownloadItem(ugc, id, true);
                                lastSubscribe[mod.WorkshopId] = DateTime.UtcNow;
                            }
                            // Flags of zero mean Steam reports no state bit at all for the item.
                            // If that is still true after 2 minutes, the mod is collected here and
                            // the whole call throws below.
                            if (flags == 0 && DateTime.UtcNow.Subtract(started).TotalMinutes > 2) incompleteWithoutState.Add(mod.WorkshopId);
                        }
                    }
                    if (reportProgress != null)
                    {
                        int total = mods.Count(x => x.Required);
                        // Each finished mod counts 100, the active mod adds its partial percent,
                        // and the sum is averaged over the required mods. For example, 2 of 4 done
                        // with the active one at 50 gives (200 + 50) / 4 = 62.5, reported as 62.
                        float percent = total == 0 ? 100 : (completed * 100f + (active == null ? 0 : activePercent)) / total;
                        if (active == null) percent = 100;
                        reportProgress(new WorkshopProgress
                        {
                            Completed = completed,
                            Total = total,
                            Percent = (int)Math.Min(100, percent),
                            CurrentMod = active == null ? "Все моды готовы" : active.Name,
                            Status = active == null ? "Готово" : status
                        });
                    }
                    // Success exit. With no required mods this returns on the first pass, right
                    // after one report at 100 percent.
                    if (completed == mods.Count(x => x.Required)) return;
                    if (incompleteWithoutState.Count > 0)
                        throw new InvalidOperationException("Steam не может получить один или несколько обязательных игровых компонентов. Проверьте соединение, перезапустите Steam и повторите попытку.");
                    Thread.Sleep(750);
                }
                // Reached only when the deadline passes without success.
                throw new TimeoutException("Steam не завершил загрузку обязательных игровых файлов за 30 минут.");
            }
            finally
            {
                // Shutdown pairs only with a successful Init. SetDllDirectory(null) restores the
                // default DLL search order, and both environment variables return to their saved
                // values whether the call succeeded or threw.
                if (initialized) SteamNative.Shutdown();
                SetDllDirectory(null);
                Environment.SetEnvironmentVariable("SteamAppId", oldId);
                Environment.SetEnvironmentVariable("SteamGameId", oldGame);
            }
        }

        /// <summary>
        /// Workshop ids are stored as strings. A null mod, or an id that is not a valid unsigned
        /// 64-bit decimal (an empty or negative value, for example), aborts the whole install.
        /// </summary>
        static ulong ParseWorkshopId(ModConfig mod)
        {
            ulong id;
            if (mod == null || !UInt64.TryParse(mod.WorkshopId, out id))
                throw new InvalidOperationException("Некорректная конфигурация обязательного игрового компонента.");
            return id;
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the largest unit is reached. It then
        /// prints one decimal for values below 100, and none from 100 up or for plain bytes. For
        /// example, 1536 gives 1.5 КБ, 157286400 gives 150 МБ and 512 gives 512 Б.
        /// </summary>
        static string FormatBytes(ulong value)
        {
            double amount = value;
            string[] names = new string[] { "Б", "КБ", "МБ", "ГБ" };
            int index = 0;
            while (amount >= 1024 && index < names.Length - 1)
            {
                amount /= 1024;
                index++;
            }
            return amount.ToString(amount >= 100 || index == 0 ? "0" : "0.0") + " " + names[index];
        }

        /// <summary>
        /// Routes each call to the 32-bit or 64-bit import set by process bitness, so callers need
        /// not know which DLL was loaded. The self argument is the ISteamUGC pointer that GetUGC
        /// returns after a successful Init.
        /// </summary>
        static class SteamNative
        {
            internal static bool Init() { return Environment.Is64BitProcess ? Native64.Init() : Native32.Init(); }
            internal static void Shutdown() { if (Environment.Is64BitProcess) Native64.Shutdown(); else Native32.Shutdown(); }
            internal static void RunCallbacks() { if (Environment.Is64BitProcess) Native64.RunCallbacks(); else Native32.RunCallbacks(); }
            internal static IntPtr GetUGC() { return Environment.Is64BitProcess ? Native64.GetUGC() : Native32.GetUGC(); }
            internal static ulong SubscribeItem(IntPtr self, ulong id) { return Environment.Is64BitProcess ? Native64.SubscribeItem(self, id) : Native32.SubscribeItem(self, id); }
            internal static bool DownloadItem(IntPtr self, ulong id, bool highPriority) { return Environment.Is64BitProcess ? Native64.DownloadItem(self, id, highPriority) : Native32.DownloadItem(self, id, highPriority); }
            internal static uint GetItemState(IntPtr self, ulong id) { return Environment.Is64BitProcess ? Native64.GetItemState(self, id) : Native32.GetItemState(self, id); }
            internal static bool GetItemDownloadInfo(IntPtr self, ulong id, out ulong downloaded, out ulong total) { return Environment.Is64BitProcess ? Native64.GetItemDownloadInfo(self, id, out downloaded, out total) : Native32.GetItemDownloadInfo(self, id, out downloaded, out total); }

            /// <summary>
            /// Flat C exports of steam_api.dll, called with cdecl; the bool results and the
            /// highPriority argument are marshalled as one byte.
            /// </summary>
            static class Native32
            {
                [DllImport("steam_api.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_Init")]
                [return: MarshalAs(UnmanagedType.I1)] internal static extern bool Init();
                [DllImport("steam_api.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_Shutdown")]
                internal static extern void Shutdown();
                [DllImport("steam_api.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_RunCallbacks")]
                internal static extern void RunCallbacks();
                [DllImport("steam_api.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_SteamUGC_v017")]
                internal static extern IntPtr GetUGC();
                [DllImport("steam_api.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamUGC_SubscribeItem")]
                internal static extern ulong SubscribeItem(IntPtr self, ulong id);
                [DllImport("steam_api.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamUGC_DownloadItem")]
                [return: MarshalAs(UnmanagedType.I1)] internal static extern bool DownloadItem(IntPtr self, ulong id, [MarshalAs(UnmanagedType.I1)] bool highPriority);
                [DllImport("steam_api.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamUGC_GetItemState")]
                internal static extern uint GetItemState(IntPtr self, ulong id);
                [DllImport("steam_api.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamUGC_GetItemDownloadInfo")]
                [return: MarshalAs(UnmanagedType.I1)] internal static extern bool GetItemDownloadInfo(IntPtr self, ulong id, out ulong downloaded, out ulong total);
            }

            /// <summary>
            /// The same entry points as Native32, bound to steam_api64.dll.
            /// </summary>
            static class Native64
            {
                [DllImport("steam_api64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_Init")]
                [return: MarshalAs(UnmanagedType.I1)] internal static extern bool Init();
                [DllImport("steam_api64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_Shutdown")]
                internal static extern void Shutdown();
                [DllImport("steam_api64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_RunCallbacks")]
                internal static extern void RunCallbacks();
                [DllImport("steam_api64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_SteamUGC_v017")]
                internal static extern IntPtr GetUGC();
                [DllImport("steam_api64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamUGC_SubscribeItem")]
                internal static extern ulong SubscribeItem(IntPtr self, ulong id);
                [DllImport("steam_api64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamUGC_DownloadItem")]
                [return: MarshalAs(UnmanagedType.I1)] internal static extern bool DownloadItem(IntPtr self, ulong id, [MarshalAs(UnmanagedType.I1)] bool highPriority);
                [DllImport("steam_api64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamUGC_GetItemState")]
                internal static extern uint GetItemState(IntPtr self, ulong id);
                [DllImport("steam_api64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SteamAPI_ISteamUGC_GetItemDownloadInfo")]
                [return: MarshalAs(UnmanagedType.I1)] internal static extern bool GetItemDownloadInfo(IntPtr self, ulong id, out ulong downloaded, out ulong total);
            }
        }

        /// <summary>
        /// Returns a full path to steam.exe, or null. The running process is tried first, then the
        /// SteamPath or InstallPath value under each registry key in order, then fixed folders.
        /// </summary>
        public string FindSteamExecutable()
        {
            try
            {
                // Если Steam уже запущен, его полный путь известен точно.
                var running = Process.GetProcessesByName("steam").FirstOrDefault();
                // Reading MainModule of another process can throw; any failure is swallowed and
                // the registry is tried next.
                if (running != null && running.MainModule != null && File.Exists(running.MainModule.FileName)) return running.MainModule.FileName;
            }
            catch { }
            string[] keys = { @"HKEY_CURRENT_USER\Software\Valve\Steam", @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam", @"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam" };
            foreach (string key in keys)
            {
                // Registry.GetValue gives null when the key or value is absent, and
                // Convert.ToString turns that into an empty string, which the blank checks then
                // skip.
                string root = Convert.ToString(Registry.GetValue(key, "SteamPath", null));
                if (String.IsNullOrWhiteSpace(root)) root = Convert.ToString(Registry.GetValue(key, "InstallPath", null));
                if (String.IsNullOrWhiteSpace(root)) continue;
                // Forward slashes in the stored path are turned into backslashes before combining.
                string steamExe = Path.Combine(root.Replace('/', '\\'), "steam.exe");
                if (File.Exists(steamExe)) return steamExe;
            }
            string[] common = { @"C:\Program Files (x86)\Steam\steam.exe", @"C:\Program Files\Steam\steam.exe", @"C:\Game\steam.exe" };
            return common.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Never throws for missing data. It starts with a not-connected placeholder name and fills
        /// in what the registry and loginusers.vdf provide. At the end it replaces the name with a
        /// status text when Steam is not running or no user is active.
        /// </summary>
        public SteamAccountInfo GetAccountInfo()
        {
            var info = new SteamAccountInfo { SteamRunning = Process.GetProcessesByName("steam").Length > 0, IsLoggedOn = false, PersonaName = "STEAM НЕ ПОДКЛЮЧЁН" };
            uint activeAccountId = 0;
            try
            {
                // ActiveUser defaults to 0 when absent, and 0 is treated as nobody signed in; a
                // failed conversion also leaves 0.
                object active = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam\ActiveProcess", "ActiveUser", 0);
                activeAccountId = Convert.ToUInt32(active);
            }
            catch { }
            string steam = FindSteamExecutable();
            string loginUsers = String.IsNullOrWhiteSpace(steam) ? null : Path.Combine(Path.GetDirectoryName(steam), "config", "loginusers.vdf");
            // The numeric account id is added to a fixed 64-bit base to form the id string that
            // keys the blocks in loginusers.vdf; with no active user there is nothing to match
            // exactly.
            string selectedSteamId = activeAccountId == 0 ? null : (76561197960265728UL + activeAccountId).ToString();
            try
            {
                if (File.Exists(loginUsers))
                {
                    string text = File.ReadAllText(loginUsers);
                    Match best = null;
                    // Each match is a quoted id starting with 7656 followed by its brace block;
                    // the lazy body stops at the first closing brace.
                    foreach (Match block in Regex.Matches(text, @"\""(?<id>7656[0-9]+)\""\s*\{(?<body>.*?)\}", RegexOptions.Singleline))
                    {
                        // An exact match with the active user wins and ends the search; until
                        // then, the first block marked "MostRecent" "1" is kept as the fallback.
                        if (!String.IsNullOrEmpty(selectedSteamId) && block.Groups["id"].Value == selectedSteamId) { best = block; break; }
                        if (best == null && Regex.IsMatch(block.Groups["body"].Value, @"\""MostRecent\""\s+\""1\"""))
                            best = block;
                    }
                    if (best != null)
                    {
                        info.SteamId = best.Groups["id"].Value;
                        // PersonaName falls back to a generic label when the block has none, while
                        // AccountName stays null.
                        info.PersonaName = ReadVdfValue(best.Groups["body"].Value, "PersonaName") ?? "STEAM USER";
                        info.AccountName = ReadVdfValue(best.Groups["body"].Value, "AccountName");
                    }
                }
            }
            catch { }
            // If the file gave no id but an active user exists, the computed id is used so SteamId
            // is still set.
            if (String.IsNullOrWhiteSpace(info.SteamId) && activeAccountId != 0) info.SteamId = selectedSteamId;
            // Signed in needs all three: a steam process, a non-zero active user and a known
            // SteamId.
            info.IsLoggedOn = info.SteamRunning && activeAccountId != 0 && !String.IsNullOrWhiteSpace(info.SteamId);
            if (!info.SteamRunning) info.PersonaName = "STEAM НЕ ЗАПУЩЕН";
            else if (!info.IsLoggedOn) info.PersonaName = "ВОЙДИТЕ В STEAM";
            return info;
        }

        public void OpenSteam()
        {
            string steam = FindSteamExecutable();
            if (String.IsNullOrWhiteSpace(steam)) throw new InvalidOperationException("Steam не найден на этом компьютере.");
            if (Process.GetProcessesByName("steam").Length == 0)
            {
                Process.Start(new ProcessStartInfo { FileName = steam, UseShellExecute = true });
                return;
            }
            Process.Start(new ProcessStartInfo { FileName = "steam://open/main", UseShellExecute = true });
        }

        /// <summary>
        /// Finds the first "key" "value" pair in a VDF block body, matching the key
        /// case-insensitively. It returns null when the key is absent and an empty string for an
        /// empty value.
        /// </summary>
        static string ReadVdfValue(string body, string key)
        {
            var match = Regex.Match(body ?? String.Empty, "\"" + Regex.Escape(key) + "\"\\s+\"(?<value>[^\"]*)\"", RegexOptions.IgnoreCase);
            if (!match.Success) return null;
            return match.Groups["value"].Value;
        }

        /// <summary>
        /// Builds the list of library roots from the Steam install folder, every path listed in its
        /// steamapps\libraryfolders.vdf and one fixed folder, keeping only those that exist.
        /// </summary>
        public List<string> FindSteamLibraries()
        {
            var libraries = new List<string>();
            string steam = FindSteamExecutable();
            if (!String.IsNullOrWhiteSpace(steam)) AddUnique(libraries, Path.GetDirectoryName(steam));
            // Iterates over a snapshot, so only the Steam root's libraryfolders.vdf is read; paths
            // added inside the loop are not scanned for further vdf files.
            foreach (string library in libraries.ToArray())
            {
                string vdf = Path.Combine(library, "steamapps", "libraryfolders.vdf");
                if (!File.Exists(vdf)) continue;
                try
                {
                    string text = File.ReadAllText(vdf);
                    MatchCollection matches = Regex.Matches(text, @"""path""\s+""([^""]+)""", RegexOptions.IgnoreCase);
                    // Doubled backslashes from the file are collapsed to single ones so the path
                    // works with Path.Combine and compares equal in AddUnique.
                    foreach (Match m in matches) AddUnique(libraries, m.Groups[1].Value.Replace("\\\\", "\\"));
                }
                catch { }
            }
            AddUnique(libraries, @"C:\Game");
            // Directory.Exists drops entries that are not present, so the result can be empty.
            return libraries.Where(Directory.Exists).ToList();
        }

        /// <summary>
        /// Returns one entry per input mod, in input order. Folder is set from the first library
        /// whose workshop content folder for the mod has an addons folder with at least one .pbo.
        /// If none qualifies, Installed is false and Folder is null.
        /// </summary>
        public List<ModInstallState> GetModStates(IEnumerable<ModConfig> mods)
        {
            var result = new List<ModInstallState>();
            var libraries = FindSteamLibraries();
            foreach (var mod in mods)
            {
                string found = null;
                foreach (string library in libraries)
                {
                    string candidate = Path.Combine(library, "steamapps", "workshop", "content", DayZAppId, mod.WorkshopId);
                    if (Directory.Exists(candidate) && Directory.Exists(Path.Combine(candidate, "addons")) && Directory.GetFiles(Path.Combine(candidate, "addons"), "*.pbo").Length > 0)
                    { found = candidate; break; }
                }
                result.Add(new ModInstallState{ Mod = mod, Installed = found != null, Folder = found });
            }
            return result;
        }

        /// <summary>
        /// Prefers the install location from the uninstall registry entry, then tries
        /// steamapps\common\DayZ in each library. A folder counts only if DayZ_x64.exe is in it,
        /// and null is returned when none qualifies.
        /// </summary>
        public string FindDayZFolder()
        {
            string regKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App " + DayZAppId;
            string direct = Convert.ToString(Registry.GetValue(regKey, "InstallLocation", null));
            if (!String.IsNullOrWhiteSpace(direct) && File.Exists(Path.Combine(direct, "DayZ_x64.exe"))) return direct;
            foreach (string library in FindSteamLibraries())
            {
                string candidate = Path.Combine(library, "steamapps", "common", "DayZ");
                if (File.Exists(Path.Combine(candidate, "DayZ_x64.exe"))) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Checks run in this order: Steam found, Steam running, required mods installed, game not
        /// already running, game folder and DayZ_BE.exe present. Only then is the process started.
        /// </summary>
        public void Launch(ServerConfig server, IList<ModInstallState> mods, string nickname)
        {
            string steam = FindSteamExecutable();
            if (String.IsNullOrWhiteSpace(steam)) throw new InvalidOperationException("Steam не найден. Запустите Steam и повторите попытку.");
            if (Process.GetProcessesByName("steam").Length == 0) throw new InvalidOperationException("Сначала запустите Steam и войдите в аккаунт.");
            if (mods.Any(m => m.Mod.Required && !m.Installed)) throw new InvalidOperationException("Сначала установите все обязательные игровые файлы.");
            if (Process.GetProcessesByName("DayZ_x64").Length > 0 || Process.GetProcessesByName("DayZ_BE").Length > 0)
                throw new InvalidOperationException("DayZ уже запущен.");
            // Absolute folders of all installed mods, optional ones included, joined with ';'.
            string modList = String.Join(";", mods.Where(m => m.Installed).Select(m => m.Folder).ToArray());
            string dayz = FindDayZFolder();
            if (String.IsNullOrWhiteSpace(dayz)) throw new InvalidOperationException("DayZ не найден в библиотеках Steam.");
            string gameExe = Path.Combine(dayz, "DayZ_BE.exe");
            if (!File.Exists(gameExe)) throw new InvalidOperationException("Не найден DayZ_BE.exe. Проверьте файлы DayZ через Steam.");
            string args = BuildLaunchArguments(server, modList, nickname);
            // DayZ_BE.exe is started in the game folder; the arguments built below also name
            // DayZ_x64.exe through -exe.
            Process.Start(new ProcessStartInfo { FileName = gameExe, Arguments = args, WorkingDirectory = dayz, UseShellExecute = true });
        }

        /// <summary>
        /// For callers without a nickname; no -name switch is emitted.
        /// </summary>
        internal static string BuildLaunchArguments(ServerConfig server, string modList)
        {
            return BuildLaunchArguments(server, modList, null);
        }

        /// <summary>
        /// A blank nickname means no -name switch. Otherwise NormalizeNickname must return a
        /// non-null name, or its error text is thrown. For example, host h, port 2302, modList A;B
        /// and nickname Bob give 0 1 1 -exe DayZ_x64.exe "-mod=A;B" -name="Bob" -connect=h
        /// -port=2302 -noSplash -skipIntro. The mod list is quoted so folders with spaces stay one
        /// argument.
        /// </summary>
        internal static string BuildLaunchArguments(ServerConfig server, string modList, string nickname)
        {
            string nicknameError = null;
            string playerName = String.IsNullOrWhiteSpace(nickname)
                ? null
                : LauncherSettingsService.NormalizeNickname(nickname, out nicknameError);
            if (!String.IsNullOrWhiteSpace(nickname) && playerName == null)
                throw new InvalidOperationException(nicknameError);
            return "0 1 1 -exe DayZ_x64.exe \"-mod=" + modList + "\""
                + (String.IsNullOrWhiteSpace(playerName) ? String.Empty : " -name=\"" + playerName + "\"") +
                   " -connect=" + server.Host + " -port=" + server.GamePort + " -noSplash -skipIntro";
        }

        public void OpenWorkshopItem(string id)
        {
            Process.Start(new ProcessStartInfo { FileName = "steam://url/CommunityFilePage/" + id, UseShellExecute = true });
        }

        /// <summary>
        /// Stores the value trimmed and without trailing backslashes, and skips blanks and
        /// case-insensitive duplicates, so C:\Game\ and c:\game count as one library.
        /// </summary>
        static void AddUnique(List<string> values, string value)
        {
            if (String.IsNullOrWhiteSpace(value)) return;
            string normalized = value.Trim().TrimEnd('\\');
            if (!values.Any(x => String.Equals(x, normalized, StringComparison.OrdinalIgnoreCase))) values.Add(normalized);
        }
    }
}
