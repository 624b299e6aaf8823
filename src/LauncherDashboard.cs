/*
 * Hosts a WebView2 browser that shows a local HTML dashboard and relays its events to the host
 * form. Start-up runs once, from the control's Load event or from InitializeWebView. It creates a
 * per-user data folder, starts a 30-second timeout, and waits for the core to finish. When the
 * core is ready, WebViewInitialized configures the browser, hooks message and navigation handlers,
 * and loads the page. The first successful navigation sets _ready, shows the browser and raises
 * Loaded. Any failure or timeout goes through Fail, which raises InitializationFailed at most
 * once. GetCookieHeaders reads the browser's cookie store and builds one header per distinct
 * session value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SytaLin.Launcher
{
    public sealed class LauncherDashboard : UserControl
    {
        /// <summary>
        /// Starts hidden and is shown only after the first successful navigation, so the themed
        /// background shows until then.
        /// </summary>
        private readonly WebView2 _webView;
        /// <summary>
        /// True once a navigation has succeeded and false again after Fail; Execute only runs
        /// scripts while it is set.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Guards BeginInitialization so that Load and InitializeWebView together start the browser
        /// only once.
        /// </summary>
        private bool _initializationStarted;
        /// <summary>
        /// Makes Fail idempotent, so a timeout and a later navigation error raise
        /// InitializationFailed only once.
        /// </summary>
        private bool _failureRaised;
        /// <summary>
        /// Keeps Loaded to the first successful navigation; later navigations raise only
        /// NavigationCompleted.
        /// </summary>
        private bool _loadedRaised;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread together with the WebView2
        /// callbacks and needs no locking.
        /// </summary>
        private readonly Timer _initializationTimeout;
        /// <summary>
        /// The application base folder, which holds the dashboard page and is served through the
        /// virtual host mapping.
        /// </summary>
        private readonly string _root;

        public event EventHandler Loaded;
        public event EventHandler<LauncherActionEventArgs> ActionRequested;
        public event EventHandler<LauncherNavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<LauncherNavigationEventArgs> NavigationCompleted;
        public event EventHandler InitializationFailed;

        public LauncherDashboard()
        {
            _root = AppDomain.CurrentDomain.BaseDirectory;
            BackColor = Theme.Background;
            Dock = DockStyle.Fill;
            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Theme.Background,
                BackColor = Theme.Background,
                AllowExternalDrop = false,
                Visible = false
            };
            Controls.Add(_webView);
            // Subscribed before any initialization call, so the completion callback cannot be
            // missed.
            _webView.CoreWebView2InitializationCompleted += WebViewInitialized;
            Load += delegate { BeginInitialization(); };
            // 30000 ms is 30 seconds, counted from the call to EnsureCoreWebView2Async.
            _initializationTimeout = new Timer { Interval = 30000 };
            _initializationTimeout.Tick += delegate
            {
                _initializationTimeout.Stop();
                // If a navigation has already succeeded the tick does nothing, because the success
                // path stops the timer and sets _ready.
                if (!_ready) Fail("Интерфейс лаунчера не успел запуститься. Проверьте Microsoft Edge WebView2 Runtime.");
            };
        }

        private void BeginInitialization()
        {
            // Does not set the flag on a disposed control, so there is nothing to start or to
            // retry.
            if (_initializationStarted || IsDisposed || _webView.IsDisposed) return;
            _initializationStarted = true;
            DebugLog("WebView2 initialization started. handle=" + IsHandleCreated + ", childHandle=" + _webView.IsHandleCreated);
            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string userData = Path.Combine(localAppData, "SytaLin Launcher", "WebView2");
                // CreateDirectory also creates missing parent folders and does nothing if the
                // folder already exists.
                Directory.CreateDirectory(userData);
                // CreationProperties must be set before EnsureCoreWebView2Async, because they
                // apply only when the core is created.
                _webView.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = userData };
                _initializationTimeout.Start();
                // Not awaited: the result comes through CoreWebView2InitializationCompleted, and
                // the catch only sees exceptions thrown synchronously.
                _webView.EnsureCoreWebView2Async();
                DebugLog("EnsureCoreWebView2Async called.");
            }
            catch (Exception exception)
            {
                DebugLog("Ensure exception: " + exception);
                Fail(exception.Message);
            }
        }

        public void InitializeWebView()
        {
            BeginInitialization();
        }

        private void WebViewInitialized(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            DebugLog("Initialization completed. success=" + e.IsSuccess + ", exception=" + (e.InitializationException == null ? "none" : e.InitializationException.ToString()));
            if (!e.IsSuccess)
            {
                // The no-argument Fail reports a generic message; the exception detail is kept
                // only in the log line above.
                Fail();
                return;
            }
            try
            {
                string page = Path.Combine(_root, "launcher-dashboard.html");
                // The page is checked before settings and handlers are set, so a missing dashboard
                // fails at once instead of waiting for a failed navigation.
                if (!File.Exists(page))
                {
                    Fail();
                    return;
                }
                CoreWebView2 core = _webView.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                // Requests to the virtual host name over HTTPS are served from files in _root, and
                // Allow lets those pages reach other resources.
                core.SetVirtualHostNameToFolderMapping("launcher.sytalin.local", _root, CoreWebView2HostResourceAccessKind.Allow);
                core.WebMessageReceived += delegate(object messageSender, CoreWebView2WebMessageReceivedEventArgs message)
                {
                    // Only the dashboard page on the virtual host may ask for launcher actions; a
                    // message from any other page, such as the website, is dropped.
                    Uri source;
                    if (!Uri.TryCreate(message.Source, UriKind.Absolute, out source) || source.Scheme != Uri.UriSchemeHttps || !string.Equals(source.Host, "launcher.sytalin.local", StringComparison.OrdinalIgnoreCase)) return;
                    EventHandler<LauncherActionEventArgs> handler = ActionRequested;
                    // The page's message text goes to ActionRequested as it is;
                    // LauncherActionEventArgs turns a null text into an empty string.
                    if (handler != null) handler(this, new LauncherActionEventArgs(message.TryGetWebMessageAsString()));
                };
                _webView.NavigationStarting += delegate(object navigationSender, CoreWebView2NavigationStartingEventArgs navigation)
                {
                    // Only the path part of the URL is logged, so query strings and fragments stay
                    // out of the log file.
                    DebugLog("Navigation starting: " + SafeUrlForLog(navigation.Uri));
                    EventHandler<LauncherNavigationStartingEventArgs> handler = NavigationStarting;
                    if (handler != null)
                    {
                        LauncherNavigationStartingEventArgs args = new LauncherNavigationStartingEventArgs(navigation.Uri);
                        handler(this, args);
                        // A subscriber can veto a navigation by setting Cancel; with no subscriber
                        // the navigation always proceeds.
                        navigation.Cancel = args.Cancel;
                    }
                };
                _webView.NavigationCompleted += delegate(object navigationSender, CoreWebView2NavigationCompletedEventArgs navigation)
                {
                    DebugLog("Navigation completed: success=" + navigation.IsSuccess + ", url=" + SafeUrlForLog(_webView.Source == null ? string.Empty : _webView.Source.ToString()));
                    if (!navigation.IsSuccess)
                    {
                        EventHandler<LauncherNavigationEventArgs> failedHandler = NavigationCompleted;
                        if (failedHandler != null) failedHandler(this, new LauncherNavigationEventArgs(_webView.Source == null ? string.Empty : _webView.Source.ToString(), false));
                        // A failed navigation after the dashboard has loaded is only reported; it
                        // counts as a start-up failure only before _ready is set.
                        if (!_ready) Fail();
                    }
                    else
                    {
                        _ready = true;
                        _webView.Visible = true;
                        _webView.BringToFront();
                        if (_initializationTimeout != null) _initializationTimeout.Stop();
                        EventHandler<LauncherNavigationEventArgs> navigationHandler = NavigationCompleted;
                        if (navigationHandler != null) navigationHandler(this, new LauncherNavigationEventArgs(_webView.Source == null ? string.Empty : _webView.Source.ToString(), true));
                        if (!_loadedRaised)
                        {
                            _loadedRaised = true;
                            EventHandler loadedHandler = Loaded;
                            if (loadedHandler != null) loadedHandler(this, EventArgs.Empty);
                        }
                    }
                };
                // Called after the handlers are attached, so the first navigation's starting and
                // completed events are observed.
                NavigateLocal();
            }
            catch (Exception exception)
            {
                DebugLog("WebView setup exception: " + exception);
                Fail(exception.Message);
            }
        }

        public void Navigate(string url)
        {
            // Returns silently before the core exists or for a blank URL, and exceptions from
            // Navigate are swallowed, so callers get no error signal.
            if (_webView.CoreWebView2 == null || string.IsNullOrWhiteSpace(url)) return;
            try
            {
                _webView.CoreWebView2.Navigate(url);
            }
            catch
            {
            }
        }

        public void NavigateLocal()
        {
            if (_webView.CoreWebView2 == null) return;
            string page = Path.Combine(_root, "launcher-dashboard.html");
            // The file's last-write ticks act as a cache-busting query value, so an edited
            // dashboard page gets a new URL and is fetched again.
            string stamp = File.GetLastWriteTimeUtc(page).Ticks.ToString();
            Navigate("https://launcher.sytalin.local/launcher-dashboard.html?v=" + stamp);
        }

        public void Execute(string script)
        {
            if (!_ready || _webView.CoreWebView2 == null || string.IsNullOrEmpty(script)) return;
            // Runs without waiting, and the script's result is discarded.
            try { _webView.CoreWebView2.ExecuteScriptAsync(script); }
            catch
            {
            }
        }

        public async Task<string> GetCookieHeader(string url)
        {
            string[] headers = await GetCookieHeaders(url);
            // Returns only the first header, or an empty string when there are no session or other
            // cookies.
            return headers != null && headers.Length > 0 ? headers[0] ?? string.Empty : string.Empty;
        }

        public async Task<string[]> GetCookieHeaders(string url)
        {
            if (_webView.CoreWebView2 == null || string.IsNullOrWhiteSpace(url)) return new string[0];
            try
            {
                DebugLog("Cookies request started for " + SafeUrlForLog(url));
                List<CoreWebView2Cookie> cookies = await _webView.CoreWebView2.CookieManager.GetCookiesAsync(url);
                if (cookies == null) return new string[0];
                // Cookies are keyed by exact name, so for two cookies with the same name (for
                // example on different paths) the later one wins.
                Dictionary<string, string> authCookies = new Dictionary<string, string>(StringComparer.Ordinal);
                List<string> sessionValues = new List<string>();
                foreach (CoreWebView2Cookie cookie in cookies)
                {
                    if (cookie == null || string.IsNullOrWhiteSpace(cookie.Name)) continue;
                    // Session cookies are matched case-insensitively and collected separately,
                    // with blank values and duplicate values dropped.
                    if (string.Equals(cookie.Name, "dhl_session", StringComparison.OrdinalIgnoreCase))
                    {
                        string sessionValue = cookie.Value ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(sessionValue) && !sessionValues.Contains(sessionValue)) sessionValues.Add(sessionValue);
                    }
                    else
                    {
                        authCookies[cookie.Name] = cookie.Value ?? string.Empty;
                    }
                }
                List<string> headers = new List<string>();
                // Builds one full header per session value. For cookies a=1, b=2, dhl_session=X
                // and dhl_session=Y the result is "a=1; b=2; dhl_session=X" and "a=1; b=2;
                // dhl_session=Y".
                foreach (string sessionValue in sessionValues)
                {
                    StringBuilder header = new StringBuilder();
                    foreach (KeyValuePair<string, string> item in authCookies)
                    {
                        if (header.Length > 0) header.Append("; ");
                        header.Append(item.Key).Append('=').Append(item.Value);
                    }
                    if (header.Length > 0) header.Append("; ");
                    header.Append("dhl_session=").Append(sessionValue);
                    headers.Add(header.ToString());
                }
                // With no session cookie, a single header holds the other cookies; with no cookies
                // at all, the array is empty.
                if (headers.Count == 0)
                {
                    StringBuilder fallback = new StringBuilder();
                    foreach (KeyValuePair<string, string> item in authCookies)
                    {
                        if (fallback.Length > 0) fallback.Append("; ");
                        fallback.Append(item.Key).Append('=').Append(item.Value);
                    }
                    if (fallback.Length > 0) headers.Add(fallback.ToString());
                }
                DebugLog("Cookies read for " + SafeUrlForLog(url) + ": total=" + cookies.Count + ", sessionHeaders=" + headers.Count);
                return headers.ToArray();
            }
            catch (Exception exception)
            {
                DebugLog("Cookies read failed for " + SafeUrlForLog(url) + ": " + exception.Message);
                // Errors are logged and an empty array is returned, so callers never see an
                // exception from reading cookies.
                return new string[0];
            }
        }

        private void Fail()
        {
            Fail("Не удалось загрузить интерфейс лаунчера.");
        }

        private void Fail(string detail)
        {
            if (_failureRaised) return;
            _failureRaised = true;
            DebugLog("WebView failed: " + detail);
            if (_initializationTimeout != null) _initializationTimeout.Stop();
            _ready = false;
            // Hides the whole control, not only the browser, so the host can show its own fallback
            // in its place.
            Visible = false;
            EventHandler handler = InitializationFailed;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            // The WebView2 is a child control and is disposed by the base class; the timer is not
            // in Controls, so it is disposed here.
            if (disposing && _initializationTimeout != null)
                _initializationTimeout.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lets other code write to the same diagnostic log file.
        /// </summary>
        public static void Log(string message)
        {
            DebugLog(message);
        }

        private static void DebugLog(string message)
        {
            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SytaLin Launcher");
                Directory.CreateDirectory(root);
                // Writes a local time stamp in sortable "s" format ahead of each line. Any I/O
                // error is swallowed, so logging never breaks the caller.
                File.AppendAllText(Path.Combine(root, "launcher-webview.log"), DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
            }
            catch
            {
            }
        }

        private static string SafeUrlForLog(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;
            try { return new Uri(url).GetLeftPart(UriPartial.Path); }
            catch { return "<invalid-url>"; }
        }
    }

    public sealed class LauncherActionEventArgs : EventArgs
    {
        public string Action { get; private set; }
        public LauncherActionEventArgs(string action) { Action = action ?? string.Empty; }
    }

    public sealed class LauncherNavigationEventArgs : EventArgs
    {
        public string Url { get; private set; }
        public bool IsSuccess { get; private set; }
        public LauncherNavigationEventArgs(string url, bool isSuccess)
        {
            Url = url ?? string.Empty;
            IsSuccess = isSuccess;
        }
    }

    public sealed class LauncherNavigationStartingEventArgs : EventArgs
    {
        public string Url { get; private set; }
        /// <summary>
        /// Set by a NavigationStarting subscriber; the dashboard copies it back to the browser to
        /// cancel the navigation.
        /// </summary>
        public bool Cancel { get; set; }
        public LauncherNavigationStartingEventArgs(string url)
        {
            Url = url ?? string.Empty;
        }
    }
}
