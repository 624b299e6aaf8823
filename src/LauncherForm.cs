/*
 * The launcher's main window. It loads the config, news, settings, Steam account and mod states off
 * the UI thread, queries the server at start and on a timer, checks for a launcher update, and
 * sends the whole state to the dashboard page once the page has loaded and after every change. The
 * page's actions (and the fallback menu's, when the page cannot load) install the mods, start the
 * game, open Steam, a Workshop page, the map or the website account link, save the nickname and
 * start the update. Long jobs run one at a time off the UI thread; a job that throws shows its
 * message on the page and in the launcher log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SytaLin.Launcher
{
    /// <summary>
    /// The form keeps all launcher state in its own fields, and those fields are assigned only on
    /// the UI thread. Background work first copies what it needs into locals. It then hands its
    /// results back through a step that runs on the UI thread. A null _config means loading has not
    /// finished, and most entry points return early in that case.
    /// </summary>
    internal sealed class LauncherForm : Form
    {
        /// <summary>
        /// OnNavigationStarting lets navigations to this host through as the dashboard's own page,
        /// compared case-insensitively.
        /// </summary>
        private const string DashboardHost = "launcher.sytalin.local";
        private const int QueryTimeout = 3000;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Static, so the picture is loaded on the first ShowMap and then shared by every map
        /// overlay for the life of the process.
        /// </summary>
        private static Image _mapPicture;

        private readonly LauncherDashboard _dashboard;
        private readonly SteamService _steam = new SteamService();
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread. It starts only after LoadState has
        /// assigned the state.
        /// </summary>
        private readonly System.Windows.Forms.Timer _statusTimer;
        private LauncherConfig _config;
        private List<NewsItem> _news;
        private LauncherSettings _settings;
        private SteamAccountInfo _account;
        private List<ModInstallState> _mods;
        private ServerStatus _status;
        private WorkshopProgress _progress;
        private LauncherUpdateManifest _update;
        private AccountApiProfile _profile;
        private string _message;
        private bool _error;
        /// <summary>
        /// True while a RunJob job runs. RunInBackground clears it on the UI thread before the
        /// job's completion step.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Stops a timer tick from starting a second server query while the last one is still
        /// outstanding.
        /// </summary>
        private bool _querying;
        /// <summary>
        /// Set by the page's Loaded event. Together with a non-null _config, it gates StartReady
        /// and the page half of PushState.
        /// </summary>
        private bool _pageLoaded;
        /// <summary>
        /// Non-null once ShowFallback has run. Nothing here removes it again.
        /// </summary>
        private BufferedPanel _fallback;
        private string _fallbackReason;
        /// <summary>
        /// At most one map overlay is shown at a time; ShowOverlay closes the previous one first.
        /// </summary>
        private Control _overlay;

        public LauncherForm()
        {
            Text = "SytaLin Launcher";
            Size = new Size(1280, 800);
            MinimumSize = new Size(1024, 680);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Background;
            _dashboard = new LauncherDashboard();
            // Loaded can arrive before or after LoadState finishes. Both paths call StartReady,
            // which acts only once both have happened.
            _dashboard.Loaded += delegate
            {
                _pageLoaded = true;
                StartReady();
            };
            _dashboard.ActionRequested += delegate (object sender, LauncherActionEventArgs e) { HandleAction(e.Action); };
            _dashboard.NavigationStarting += OnNavigationStarting;
            // A successful landing on the website host triggers an account check. Any other
            // successful navigation, such as the return to the local page, re-sends the full
            // state.
            _dashboard.NavigationCompleted += delegate (object sender, LauncherNavigationEventArgs e)
            {
                if (!e.IsSuccess) return;
                if (IsWebsite(e.Url)) CheckAccount();
                else PushState();
            };
            _dashboard.InitializationFailed += delegate { ShowFallback(); };
            Controls.Add(_dashboard);
            _statusTimer = new System.Windows.Forms.Timer { Interval = 30000 };
            _statusTimer.Tick += delegate { RefreshStatus(); };
            // Loading starts only once the window is shown, and it runs off the UI thread, so the
            // window stays responsive while the config, news and Steam data are read.
            Shown += delegate { LoadState(); };
        }

        /// <summary>
        /// Everything is loaded into locals on a pool thread, then assigned together on the UI
        /// thread. The fields must be set before StartReady, which checks _config. If any load
        /// throws, the error is shown and _config stays null. Actions, status refresh and the timer
        /// then never start, and only the fallback view, if present, repaints.
        /// </summary>
        private void LoadState()
        {
            RunInBackground(delegate
            {
                LauncherConfig config = ConfigService.LoadConfig();
                List<NewsItem> news = ConfigService.LoadNews(config);
                LauncherSettings settings = LauncherSettingsService.Load();
                SteamAccountInfo account = _steam.GetAccountInfo();
                List<ModInstallState> mods = _steam.GetModStates(config.Mods);
                // The persona name is offered only when Steam reports a logged-on account. The
                // default is kept in memory and is written only when settings are next saved.
                if (string.IsNullOrWhiteSpace(settings.Nickname)) settings.Nickname = LauncherSettingsService.CreateDefaultNickname(account.IsLoggedOn ? account : null);
                return delegate
                {
                    _config = config;
                    _news = news;
                    _settings = settings;
                    _account = account;
                    _mods = mods;
                    StartReady();
                    RefreshStatus();
                    _statusTimer.Start();
                    CheckUpdate();
                };
            }, false);
        }

        /// <summary>
        /// Runs once both the state and the page are there, whichever comes last.
        /// </summary>
        private void StartReady()
        {
            // While the stored settings say the website account is linked, each call re-checks it
            // against the site.
            if (!_pageLoaded || _config == null) return;
            PushState();
            if (_settings.WebsiteAccountLinked) CheckAccount();
        }

        private void RefreshStatus()
        {
            // Returns while a query is in flight or before the config exists. The Steam account is
            // re-read together with the server status, so both refresh on every tick.
            if (_querying || _config == null) return;
            _querying = true;
            ServerConfig server = _config.Servers[0];
            RunInBackground(delegate
            {
                ServerStatus status = ServerQuery.Query(server, QueryTimeout);
                SteamAccountInfo account = _steam.GetAccountInfo();
                return delegate
                {
                    _querying = false;
                    _status = status;
                    _account = account;
                    PushState();
                };
            }, false);
        }

        private void CheckUpdate()
        {
            // The URL and version are read on the UI thread before the work is queued. Check
            // returns null both for no newer version and for any failure, so _update is either a
            // usable manifest or null.
            string url = _config.UpdateManifestUrl;
            string version = _config.LauncherVersion;
            RunInBackground(delegate
            {
                LauncherUpdateManifest manifest = LauncherUpdateService.Check(url, version);
                return delegate
                {
                    _update = manifest;
                    PushState();
                };
            }, false);
        }

        /// <summary>
        /// The one handler of the page's messages and of the fallback menu.
        /// </summary>
        internal void HandleAction(string action)
        {
            // Calls before the config loads and empty actions are ignored. Prefixed actions carry
            // their value after the colon: "nickname:player01" saves "player01", and
            // "workshop:123" opens item "123". Unrecognised actions fall through the switch and do
            // nothing.
            if (_config == null || string.IsNullOrEmpty(action)) return;
            if (action.StartsWith("nickname:", StringComparison.Ordinal))
            {
                SaveNickname(action.Substring("nickname:".Length));
                return;
            }
            if (action.StartsWith("workshop:", StringComparison.Ordinal))
            {
                string id = action.Substring("workshop:".Length);
                Try(delegate { _steam.OpenWorkshopItem(id); });
                return;
            }
            switch (action)
            {
                // Install and play share one path; play also launches the game after the mods are
                // brought up to date.
                case "install": InstallMods(false); break;
                case "play": InstallMods(true); break;
                case "steam": Try(delegate { _steam.OpenSteam(); }); break;
                case "map": ShowMap(); break;
                // The dashboard navigates to the website. OnNavigationStarting allows this because
                // IsWebsite matches, and the completed navigation then runs CheckAccount.
                case "account": _dashboard.Navigate(_config.WebsiteUrl); break;
                case "update": StartUpdate(); break;
            }
        }

        private void SaveNickname(string nickname)
        {
            // A new settings object keeps the current link flag. Save trims the nickname or
            // rejects it, and a rejection shows its message while _settings stays unchanged.
            if (SaveSettings(new LauncherSettings { Nickname = nickname, WebsiteAccountLinked = _settings.WebsiteAccountLinked })) ShowMessage("Ник сохранён.");
        }

        /// <summary>
        /// Saves the settings and keeps them; a failed save is shown and false returned.
        /// </summary>
        private bool SaveSettings(LauncherSettings changed)
        {
            try
            {
                LauncherSettingsService.Save(changed);
            }
            catch (Exception exception)
            {
                ShowError(exception);
                return false;
            }
            // _settings is replaced only after the write succeeds, so memory matches the file.
            // Save has already replaced the nickname in `changed` with its trimmed form.
            _settings = changed;
            return true;
        }

        private void InstallMods(bool play)
        {
            // Config, server and nickname are captured on the UI thread, so the worker never reads
            // form fields.
            LauncherConfig config = _config;
            ServerConfig server = config.Servers[0];
            string nickname = _settings.Nickname;
            RunJob(play ? "Подготовка к запуску игры…" : "Проверка модов сервера…", delegate
            {
                // The captured config is refreshed first, and its Mods list then drives the
                // install, the state read and the launch.
                ConfigService.RefreshMods(config);
                _steam.InstallOrUpdateMods(config.Mods, delegate (WorkshopProgress progress)
                {
                    // Progress reports are posted to the UI thread, and each one updates _progress
                    // and re-sends the state.
                    Post(delegate
                    {
                        _progress = progress;
                        PushState();
                    });
                });
                List<ModInstallState> states = _steam.GetModStates(config.Mods);
                // This is queued before the completion step, and BeginInvoke runs posts in order.
                // _mods is therefore updated before the final message appears. It is updated even
                // if the launch that follows throws.
                Post(delegate { _mods = states; });
                if (play) _steam.Launch(server, states, nickname);
                return delegate { ShowMessage(play ? "Игра запускается…" : "Все моды сервера установлены."); };
            });
        }

        private void StartUpdate()
        {
            // The manifest is captured now, so a later CheckUpdate result cannot change which
            // update is downloaded. Without an update the action does nothing.
            LauncherUpdateManifest manifest = _update;
            if (manifest == null) return;
            RunJob("Загрузка обновления " + manifest.Version + "…", delegate
            {
                string path = LauncherUpdateService.DownloadInstaller(manifest);
                LauncherUpdateService.StartInstaller(path, AppDomain.CurrentDomain.BaseDirectory);
                // The form closes only after the installer has started. A download, hash or start
                // failure shows its error and leaves the launcher open.
                return delegate { Close(); };
            });
        }

        /// <summary>
        /// The cookie headers are awaited on the UI thread, and then the network check runs on a
        /// pool thread. With no profile, an error message is pushed and the stored link flag is
        /// left as it is. On success, the flag is saved as true before the profile is kept and the
        /// dashboard returns to its local page.
        /// </summary>
        private async void CheckAccount()
        {
            string website = _config.WebsiteUrl;
            string[] headers = await _dashboard.GetCookieHeaders(website);
            RunInBackground(delegate
            {
                AccountApiProfile profile = FindAccount(website, headers);
                return delegate
                {
                    if (profile == null)
                    {
                        _message = "Аккаунт сайта не привязан: войдите на сайте.";
                        _error = true;
                        PushState();
                        return;
                    }
                    if (!SaveSettings(new LauncherSettings { Nickname = _settings.Nickname, WebsiteAccountLinked = true })) return;
                    _profile = profile;
                    ShowMessage("Аккаунт сайта привязан.");
                    _dashboard.NavigateLocal();
                };
            }, false);
        }

        /// <summary>
        /// Tries each cookie header in turn against the website's account API and returns the first
        /// authenticated profile, normalized, or null when none is.
        /// </summary>
        internal static AccountApiProfile FindAccount(string website, string[] headers)
        {
            foreach (string header in headers)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(website.TrimEnd('/') + "/api/launcher/account");
                    request.Method = "GET";
                    request.Timeout = 10000;
                    request.Accept = "application/json";
                    request.Headers[HttpRequestHeader.Cookie] = header;
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        AccountApiResponse answer = Json.Deserialize<AccountApiResponse>(reader.ReadToEnd());
                        if (answer != null && answer.Authenticated && answer.Account != null)
                        {
                            answer.Account.Normalize();
                            return answer.Account;
                        }
                    }
                }
                catch (WebException exception)
                {
                    LauncherDashboard.Log("Account check failed: " + exception.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// The dashboard's own host and the website host stay inside the embedded view. Every other
        /// navigation is cancelled and handed to the shell, which opens it outside the launcher. A
        /// failure to start it is shown as an error.
        /// </summary>
        private void OnNavigationStarting(object sender, LauncherNavigationStartingEventArgs e)
        {
            Uri uri;
            if (Uri.TryCreate(e.Url, UriKind.Absolute, out uri) && string.Equals(uri.Host, DashboardHost, StringComparison.OrdinalIgnoreCase)) return;
            if (IsWebsite(e.Url)) return;
            e.Cancel = true;
            string url = e.Url;
            Try(delegate { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); });
        }

        /// <summary>
        /// Only the hosts are compared, so the scheme, port and path do not matter. Before the
        /// config loads this is always false, so only the dashboard host is allowed.
        /// </summary>
        private bool IsWebsite(string url)
        {
            Uri uri, website;
            return _config != null && Uri.TryCreate(url, UriKind.Absolute, out uri) && Uri.TryCreate(_config.WebsiteUrl, UriKind.Absolute, out website)
                && string.Equals(uri.Host, website.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Close and full-map requests go through Post, so the overlay is disposed only after its
        /// own event handler has returned.
        /// </summary>
        private void ShowMap()
        {
            // The bitmap reads from its stream for as long as it lives, so the stream stays open.
            if (_mapPicture == null) _mapPicture = new Bitmap(typeof(LauncherForm).Assembly.GetManifestResourceStream("SytaLin.Launcher.SakhalMap.png"));
            SakhalMapOverlay map = new SakhalMapOverlay(_mapPicture);
            map.CloseRequested += delegate { Post(CloseOverlay); };
            map.FullWebMapRequested += delegate { Post(ShowWebMap); };
            ShowOverlay(map);
            map.Focus();
        }

        /// <summary>
        /// If preparing the web map throws, the error is shown and whatever overlay is open stays.
        /// The fallback request swaps back to the picture map.
        /// </summary>
        private void ShowWebMap()
        {
            WebMapOverlay web;
            try
            {
                web = new WebMapOverlay(EmbeddedWebMap.Prepare());
            }
            catch (Exception exception)
            {
                ShowError(exception);
                return;
            }
            web.CloseRequested += delegate { Post(CloseOverlay); };
            web.FallbackRequested += delegate { Post(ShowMap); };
            ShowOverlay(web);
        }

        /// <summary>
        /// The new overlay fills the form and sits above both the dashboard and the fallback panel.
        /// </summary>
        private void ShowOverlay(Control overlay)
        {
            CloseOverlay();
            overlay.Dock = DockStyle.Fill;
            Controls.Add(overlay);
            overlay.BringToFront();
            _overlay = overlay;
        }

        /// <summary>
        /// The overlay control is removed and disposed. The static map picture is not disposed
        /// here.
        /// </summary>
        private void CloseOverlay()
        {
            if (_overlay == null) return;
            Controls.Remove(_overlay);
            _overlay.Dispose();
            _overlay = null;
        }

        /// <summary>
        /// Takes the dashboard's place when the page cannot load: it paints why, the last message and
        /// the progress, and its menu runs the page's main actions.
        /// </summary>
        private void ShowFallback()
        {
            // Runs at most once. The reason shown depends on whether the page file exists next to
            // the executable. If it is present, the embedded browser is blamed; if not, the
            // missing file is.
            if (_fallback != null) return;
            string page = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-dashboard.html");
            _fallbackReason = File.Exists(page)
                ? "Встроенный браузер Microsoft Edge WebView2 не запустился. Установите WebView2 Runtime и перезапустите лаунчер."
                : "Файл интерфейса launcher-dashboard.html не найден рядом с лаунчером. Переустановите лаунчер.";
            _fallback = new BufferedPanel { Dock = DockStyle.Fill, BackColor = Theme.Background };
            _fallback.Paint += PaintFallback;
            ContextMenuStrip menu = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), ShowImageMargin = false, ForeColor = Theme.Text, Font = Theme.Font(10f, FontStyle.Bold) };
            AddMenuItem(menu, "Играть", "play");
            AddMenuItem(menu, "Установить моды", "install");
            AddMenuItem(menu, "Карта Сахала", "map");
            AddMenuItem(menu, "Открыть Steam", "steam");
            Button menuButton = new Button
            {
                Text = "МЕНЮ  ▾",
                FlatStyle = FlatStyle.Flat,
                ForeColor = Theme.Text,
                BackColor = Color.FromArgb(34, 39, 42),
                Font = Theme.Font(9f, FontStyle.Bold),
                Size = new Size(140, 40),
                Location = new Point(40, 36)
            };
            menuButton.FlatAppearance.BorderColor = Theme.Amber;
            // The menu opens at the button's bottom-left corner; with the 40-pixel height it
            // appears 40 pixels below the button's top.
            menuButton.Click += delegate { menu.Show(menuButton, new Point(0, menuButton.Height)); };
            _fallback.Controls.Add(menuButton);
            Controls.Add(_fallback);
            _fallback.BringToFront();
            // An open map overlay is kept above the newly added fallback panel.
            if (_overlay != null) _overlay.BringToFront();
        }

        /// <summary>
        /// Each item routes through HandleAction, so the fallback menu follows the same rules as
        /// the page, including being ignored before the config loads.
        /// </summary>
        private void AddMenuItem(ContextMenuStrip menu, string text, string action)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text) { ForeColor = Theme.Text };
            item.Click += delegate { HandleAction(action); };
            menu.Items.Add(item);
        }

        /// <summary>
        /// The text blocks are stacked from y = 220, and each present block moves y down: 36 for
        /// the status, 56 for the message. With both present, the progress line starts at 312. The
        /// width leaves a 40-pixel margin on each side. The bar clamps the percent to 0 to 100, so
        /// on a 1000-pixel width, 45 fills 450 pixels and 130 fills all 1000.
        /// </summary>
        private void PaintFallback(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int width = _fallback.ClientSize.Width - 80;
            TextRenderer.DrawText(g, "SYTALIN  //  ИНТЕРФЕЙС НЕДОСТУПЕН", Theme.DisplayFont(20f, FontStyle.Bold), new Rectangle(40, 100, width, 40), Theme.Text, TextFormatFlags.Left);
            TextRenderer.DrawText(g, _fallbackReason, Theme.Font(10f, FontStyle.Regular), new Rectangle(40, 150, width, 50), Theme.Muted, TextFormatFlags.WordBreak);
            int y = 220;
            if (_config != null)
            {
                ServerConfig server = _config.Servers[0];
                // A null status means no query has answered yet. Otherwise the Online flag picks
                // between the player and ping line and the offline text.
                string status = _status == null ? "проверка…" : _status.Online ? "онлайн, игроков " + _status.Players + " / " + _status.MaxPlayers + ", пинг " + _status.Ping + " мс" : "оффлайн";
                TextRenderer.DrawText(g, server.Name + ": " + status, Theme.Font(10f, FontStyle.Bold), new Rectangle(40, y, width, 24), Theme.Text, TextFormatFlags.Left);
                y += 36;
            }
            if (!string.IsNullOrEmpty(_message))
            {
                TextRenderer.DrawText(g, _message, Theme.Font(10f, FontStyle.Bold), new Rectangle(40, y, width, 48), _error ? Theme.RedBright : Theme.Green, TextFormatFlags.WordBreak);
                y += 56;
            }
            if (_progress != null)
            {
                TextRenderer.DrawText(g, _progress.CurrentMod + "  •  " + _progress.Status + "  •  " + _progress.Percent + "%", Theme.Font(9f, FontStyle.Regular), new Rectangle(40, y, width, 24), Theme.Text, TextFormatFlags.Left);
                using (SolidBrush track = new SolidBrush(Color.FromArgb(32, 38, 40)))
                using (SolidBrush fill = new SolidBrush(Theme.Amber))
                {
                    g.FillRectangle(track, 40, y + 30, width, 6);
                    g.FillRectangle(fill, 40, y + 30, width * Math.Max(0, Math.Min(100, _progress.Percent)) / 100, 6);
                }
            }
        }

        /// <summary>
        /// Clears the error flag, so the page and the fallback show the message as normal rather
        /// than as a failure.
        /// </summary>
        private void ShowMessage(string message)
        {
            _message = message;
            _error = false;
            PushState();
        }

        /// <summary>
        /// The log gets the full exception text, while the user sees only its Message.
        /// </summary>
        private void ShowError(Exception exception)
        {
            LauncherDashboard.Log("Launcher job failed: " + exception);
            _message = exception.Message;
            _error = true;
            PushState();
        }

        /// <summary>
        /// Runs the action synchronously on the calling thread and turns any exception into a shown
        /// error instead of letting it escape an event handler.
        /// </summary>
        private void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                ShowError(exception);
            }
        }

        /// <summary>
        /// Starts a long job unless one is running: a second install, play or update is ignored.
        /// </summary>
        private void RunJob(string message, Func<Action> work)
        {
            // _busy is set and the old progress cleared before ShowMessage pushes the state, so
            // the page sees Busy with the job's first message.
            if (_busy) return;
            _busy = true;
            _progress = null;
            ShowMessage(message);
            RunInBackground(work, true);
        }

        /// <summary>
        /// Runs work off the UI thread, then the step it returns on the UI thread; an exception is
        /// shown instead.
        /// </summary>
        private void RunInBackground(Func<Action> work, bool job)
        {
            // The work returns the step to run on the UI thread. A thrown exception is replaced
            // with a step that shows it. For jobs, _busy is cleared before that step runs, on
            // success and failure alike, so the step's own PushState already reports the job as
            // finished.
            ThreadPool.QueueUserWorkItem(delegate
            {
                Action done;
                try
                {
                    done = work();
                }
                catch (Exception exception)
                {
                    Exception error = exception;
                    done = delegate { ShowError(error); };
                }
                Post(delegate
                {
                    if (job) _busy = false;
                    done();
                });
            });
        }

        /// <summary>
        /// BeginInvoke throws InvalidOperationException when the window handle is missing or being
        /// torn down, and that call is then dropped. IsDisposed is checked again when the queued
        /// delegate runs, because the form may close in between, for example after the updater
        /// starts.
        /// </summary>
        private void Post(Action action)
        {
            try
            {
                if (!IsDisposed) BeginInvoke((Action)delegate { if (!IsDisposed) action(); });
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// The fallback panel repaints on every call. The page gets the state only once it has
        /// loaded and the config exists. The dictionary keys are the names the page's launcherState
        /// function receives.
        /// </summary>
        private void PushState()
        {
            if (_fallback != null) _fallback.Invalidate();
            if (!_pageLoaded || _config == null) return;
            Dictionary<string, object> state = new Dictionary<string, object>();
            state["Version"] = _config.LauncherVersion;
            state["WebsiteUrl"] = _config.WebsiteUrl;
            state["DiscordUrl"] = _config.DiscordUrl;
            state["Server"] = _config.Servers[0];
            state["Status"] = _status;
            state["News"] = _news;
            state["Mods"] = _mods;
            state["Steam"] = _account;
            state["Nickname"] = _settings.Nickname;
            state["Progress"] = _progress;
            state["Busy"] = _busy;
            state["Message"] = _message;
            state["Error"] = _error;
            state["Update"] = _update;
            state["Account"] = _profile;
            _dashboard.Execute("window.launcherState(" + Json.Serialize(state) + ");");
        }

        /// <summary>
        /// The status timer is disposed with the form, so no tick can run against a disposed
        /// window.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) _statusTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
