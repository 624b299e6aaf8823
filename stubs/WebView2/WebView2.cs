/*
 * STAND-IN for the WebView2 control and browser, used by builds off Windows, where the real runtime
 * cannot start. It holds only the members the launcher calls. It renders no HTML: the control
 * paints the address it shows. Initialisation succeeds; a virtual host name maps to its folder; a
 * navigation raises NavigationStarting (Cancel honoured), then NavigationCompleted: a mapped file
 * succeeds when it exists, any other http(s) address is fetched with a cookie container whose
 * cookies CookieManager returns and which is kept in the user data folder. ExecuteScriptAsync
 * prints the script as one line on standard output, and each line typed on standard input reaches
 * the host as a web message from the page shown, so a person drives the page by typing its actions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public bool AllowExternalDrop { get; set; }
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        private Uri _source;

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Uri Source
        {
            get { return _source; }
            // In this stub, setting Source before CoreWebView2 exists is ignored. Setting Source
            // on the WebView2 control starts initialisation and then navigates.
            set { if (CoreWebView2 != null && value != null) CoreWebView2.Navigate(value.ToString()); }
        }

        /// <summary>
        /// This stub creates the core at once, returns a finished task and always reports success.
        /// EnsureCoreWebView2Async in WebView2 can fail, for example when no runtime is installed.
        /// </summary>
        public Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 == null)
            {
                string folder = CreationProperties == null ? null : CreationProperties.UserDataFolder;
                CoreWebView2 = new CoreWebView2(this, folder, SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
            }
            CoreWebView2.Post(delegate
            {
                EventHandler<CoreWebView2InitializationCompletedEventArgs> handler = CoreWebView2InitializationCompleted;
                if (handler != null) handler(this, new CoreWebView2InitializationCompletedEventArgs(true, null));
            });
            return Task.FromResult(true);
        }

        internal void RaiseNavigationStarting(CoreWebView2NavigationStartingEventArgs args)
        {
            EventHandler<CoreWebView2NavigationStartingEventArgs> handler = NavigationStarting;
            if (handler != null) handler(this, args);
        }

        internal void RaiseNavigationCompleted(Uri source, bool success)
        {
            _source = source;
            Invalidate();
            EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = NavigationCompleted;
            if (handler != null) handler(this, new CoreWebView2NavigationCompletedEventArgs(success));
        }

        /// <summary>
        /// This stub draws the current address as text instead of rendering the page.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            string text = "WebView2 stand-in: " + (_source == null ? "" : _source.ToString());
            TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, Color.Gainsboro, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    /// <summary>
    /// In this stub these settings have no effect and start as false. In WebView2 all four default
    /// to true.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    /// <summary>
    /// The cookies this stub returns carry only a name and a value. WebView2 cookies also give
    /// domain, path, expiry and flags.
    /// </summary>
    public class CoreWebView2Cookie
    {
        public string Name { get; internal set; }
        public string Value { get; internal set; }
    }

    public class CoreWebView2CookieManager
    {
        private readonly CookieContainer _cookies;
        internal CoreWebView2CookieManager(CookieContainer cookies) { _cookies = cookies; }

        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            List<CoreWebView2Cookie> result = new List<CoreWebView2Cookie>();
            lock (_cookies)
            {
                foreach (Cookie cookie in _cookies.GetCookies(new Uri(uri))) result.Add(new CoreWebView2Cookie { Name = cookie.Name, Value = cookie.Value });
            }
            return Task.FromResult(result);
        }
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; private set; }
        public Exception InitializationException { get; private set; }
        internal CoreWebView2InitializationCompletedEventArgs(bool success, Exception exception) { IsSuccess = success; InitializationException = exception; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; private set; }
        internal CoreWebView2NavigationCompletedEventArgs(bool success) { IsSuccess = success; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message, Uri source) { _message = message; Source = source == null ? null : source.ToString(); }
        /// <summary>
        /// The address of the document that sent the message: the page the browser shows.
        /// </summary>
        public string Source { get; private set; }
        /// <summary>
        /// This stub returns any typed line. WebView2 throws here when the page did not post its
        /// message as a string.
        /// </summary>
        public string TryGetWebMessageAsString() { return _message; }
    }

    public class CoreWebView2
    {
        /// <summary>
        /// The browsers that are open; a line typed on standard input goes to each of them.
        /// </summary>
        private static readonly List<CoreWebView2> Open = new List<CoreWebView2>();
        private static Thread _input;

        private readonly WinForms.WebView2 _owner;
        private readonly SynchronizationContext _context;
        private readonly Dictionary<string, string> _hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly CookieContainer _cookies = new CookieContainer();
        private readonly string _cookieFile;
        private readonly List<Uri> _origins = new List<Uri>();
        private bool _closed;

        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2CookieManager CookieManager { get; private set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal CoreWebView2(WinForms.WebView2 owner, string userDataFolder, SynchronizationContext context)
        {
            _owner = owner;
            _context = context;
            Settings = new CoreWebView2Settings();
            CookieManager = new CoreWebView2CookieManager(_cookies);
            if (!string.IsNullOrWhiteSpace(userDataFolder))
            {
                Directory.CreateDirectory(userDataFolder);
                _cookieFile = Path.Combine(userDataFolder, "cookies.txt");
                LoadCookies();
            }
            lock (Open)
            {
                Open.Add(this);
                if (_input == null)
                {
                    _input = new Thread(ReadInput) { IsBackground = true, Name = "WebView2 stand-in input" };
                    _input.Start();
                }
            }
        }

        internal void Post(Action action)
        {
            _context.Post(delegate { action(); }, null);
        }

        internal void Close()
        {
            _closed = true;
            lock (Open) Open.Remove(this);
        }

        private static void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string message = line.Trim();
                List<CoreWebView2> targets;
                lock (Open) targets = new List<CoreWebView2>(Open);
                foreach (CoreWebView2 core in targets) core.PostWebMessage(message);
            }
        }

        /// <summary>
        /// Sends a message from the page the browser shows, as the page's script would.
        /// </summary>
        internal void PostWebMessage(string message)
        {
            Post(delegate
            {
                EventHandler<CoreWebView2WebMessageReceivedEventArgs> handler = WebMessageReceived;
                if (handler != null) handler(this, new CoreWebView2WebMessageReceivedEventArgs(message, _owner.Source));
            });
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // This stub ignores accessKind. In WebView2 it decides whether pages from other
            // origins may use the folder's files.
            _hosts[hostName] = folderPath;
        }

        public void Navigate(string uri)
        {
            if (_closed) throw new ObjectDisposedException("CoreWebView2");
            Uri target = new Uri(uri);
            Post(delegate
            {
                CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(uri);
                _owner.RaiseNavigationStarting(starting);
                if (starting.Cancel) return;
                string folder;
                if (_hosts.TryGetValue(target.Host, out folder))
                {
                    string path = Path.Combine(folder, Uri.UnescapeDataString(target.AbsolutePath).TrimStart('/'));
                    _owner.RaiseNavigationCompleted(target, File.Exists(path));
                    return;
                }
                ThreadPool.QueueUserWorkItem(delegate
                {
                    bool success = Fetch(target);
                    Post(delegate { _owner.RaiseNavigationCompleted(target, success); });
                });
            });
        }

        private bool Fetch(Uri target)
        {
            if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps) return false;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(target);
                request.CookieContainer = _cookies;
                request.Timeout = 10000;
                lock (_cookies)
                {
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream())) reader.ReadToEnd();
                    SaveCookies(target);
                }
                return true;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("WebView2 stand-in: " + target + ": " + exception.Message);
                return false;
            }
        }

        private void LoadCookies()
        {
            if (!File.Exists(_cookieFile)) return;
            foreach (string line in File.ReadAllLines(_cookieFile))
            {
                string[] parts = line.Split('\t');
                if (parts.Length != 4) continue;
                Uri origin = new Uri(parts[0]);
                if (!_origins.Contains(origin)) _origins.Add(origin);
                _cookies.Add(origin, new Cookie(parts[2], parts[3], parts[1]));
            }
        }

        /// <summary>
        /// CookieContainer lists cookies only by address, so the file keeps the address of each site
        /// that this browser fetched beside its cookies.
        /// </summary>
        private void SaveCookies(Uri target)
        {
            Uri origin = new Uri(target.GetLeftPart(UriPartial.Authority) + "/");
            if (!_origins.Contains(origin)) _origins.Add(origin);
            if (_cookieFile == null) return;
            List<string> lines = new List<string>();
            foreach (Uri site in _origins)
            {
                foreach (Cookie cookie in _cookies.GetCookies(site)) lines.Add(site + "\t" + cookie.Path + "\t" + cookie.Name + "\t" + cookie.Value);
            }
            File.WriteAllLines(_cookieFile, lines.ToArray());
        }

        /// <summary>
        /// This stub does not run the script. It prints the script on one line and always returns
        /// the JSON text "null". WebView2 runs the script in the page and returns its result as
        /// JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            if (_closed) throw new ObjectDisposedException("CoreWebView2");
            Console.Out.WriteLine(javaScript.Replace("\r", " ").Replace("\n", " "));
            Console.Out.Flush();
            return Task.FromResult("null");
        }
    }
}
