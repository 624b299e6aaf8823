/*
 * Shows a local HTML map inside a Windows Forms control by serving the map folder to an embedded
 * WebView2 browser under a virtual HTTPS host name. The constructor checks the folder, builds a
 * header with a close button, a hidden browser, a status label and a hidden fallback button, and
 * then starts browser setup. Setup finishes later in WebViewInitialized, which sets browser
 * options, maps the folder and starts navigation. A successful navigation shows the browser, and
 * any failure along the way goes to ShowFailure. The host listens to CloseRequested and
 * FallbackRequested to close this view or switch to the simpler map.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SytaLin.Launcher
{
    /// <summary>
    /// Оверлей интерактивной HTML-карты на WebView2.
    /// Если WebView2 недоступен или карта не загрузилась, показывается
    /// кнопка перехода на облегчённую карту.
    /// </summary>
    public sealed class WebMapOverlay : UserControl
    {
        /// <summary>
        /// Set only in the constructor, after the check that it contains index.html, and later used
        /// as the root folder of the virtual host.
        /// </summary>
        private readonly string _mapRoot;
        private readonly WebView2 _webView;
        private readonly Label _status;
        private readonly Button _fallback;

        /// <summary>
        /// Both events are raised only by button clicks, with empty arguments, and the null checks
        /// make a missing subscriber harmless.
        /// </summary>
        public event EventHandler CloseRequested;
        public event EventHandler FallbackRequested;

        public WebMapOverlay(string mapRoot)
        {
            // Null, empty or whitespace paths are rejected before Path.Combine is reached, so the
            // navigation target exists when the control is created.
            if (string.IsNullOrWhiteSpace(mapRoot) || !File.Exists(Path.Combine(mapRoot, "index.html")))
                throw new DirectoryNotFoundException("Файлы интерактивной карты не найдены.");

            _mapRoot = mapRoot;
            BackColor = Color.FromArgb(4, 8, 11);
            SetStyle(
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);

            var header = new Panel
            {
                Dock=DockStyle.Top,
                Height=58,
                BackColor=Color.FromArgb(7, 12, 15)
            };
            Controls.Add(header);

            var title = new Label
            {
                Text="DAYZ JALRINO  //  ИНТЕРАКТИВНАЯ КАРТА САХАЛА",
                ForeColor=Theme.Text,
                Font=Theme.DisplayFont(13f,FontStyle.Bold),
                AutoSize=false,
                TextAlign=ContentAlignment.MiddleLeft,
                Location=new Point(22,7),
                Size=new Size(700,42)
            };
            header.Controls.Add(title);

            // Location is computed from the control's width at construction time, and the header
            // Resize handler later sets the real horizontal position.
            var acceleration = new Label
            {
                Text="АППАРАТНОЕ УСКОРЕНИЕ",
                ForeColor=Theme.Green,
                Font=Theme.Font(7.5f,FontStyle.Bold),
                AutoSize=false,
                TextAlign=ContentAlignment.MiddleRight,
                Anchor=AnchorStyles.Top | AnchorStyles.Right,
                Location=new Point(Width-360,11),
                Size=new Size(230,34)
            };
            header.Controls.Add(acceleration);

            var close = new Button
            {
                Text="×",
                FlatStyle=FlatStyle.Flat,
                ForeColor=Theme.Text,
                BackColor=Color.FromArgb(34,39,42),
                Font=Theme.DisplayFont(15f,FontStyle.Regular),
                TabStop=false,
                Anchor=AnchorStyles.Top | AnchorStyles.Right,
                Location=new Point(Width-62,10),
                Size=new Size(42,36)
            };
            close.FlatAppearance.BorderColor = Color.FromArgb(85, Theme.Amber);
            close.Click += delegate { if (CloseRequested != null) CloseRequested(this, EventArgs.Empty); };
            header.Controls.Add(close);

            // Keeps the close button 18 pixels from the right edge and the label 16 pixels to its
            // left; with a header width of 1000, close.Left is 1000-42-18=940 and
            // acceleration.Left is 940-230-16=694.
            header.Resize += delegate
            {
                close.Left=header.ClientSize.Width-close.Width-18;
                acceleration.Left=close.Left-acceleration.Width-16;
            };

            // The browser starts hidden, so the status label is what shows until a navigation
            // succeeds.
            _webView=new WebView2
            {
                Dock=DockStyle.Fill,
                BackColor=Color.FromArgb(4,8,11),
                DefaultBackgroundColor=Color.FromArgb(4,8,11),
                Visible=false
            };
            Controls.Add(_webView);
            _webView.BringToFront();
            // The header is brought to the front again after each addition so that it stays
            // visible above the browser, the status label and the fallback button.
            header.BringToFront();

            _status=new Label
            {
                Text="ПОДГОТОВКА ИНТЕРАКТИВНОЙ КАРТЫ…",
                ForeColor=Theme.Amber,
                BackColor=Color.Transparent,
                Font=Theme.DisplayFont(14f,FontStyle.Bold),
                TextAlign=ContentAlignment.MiddleCenter,
                Dock=DockStyle.Fill
            };
            Controls.Add(_status);
            _status.BringToFront();
            header.BringToFront();

            _fallback=new Button
            {
                Text="ОТКРЫТЬ ОБЛЕГЧЁННУЮ КАРТУ",
                FlatStyle=FlatStyle.Flat,
                ForeColor=Color.FromArgb(20,17,8),
                BackColor=Theme.Amber,
                Font=Theme.Font(9f,FontStyle.Bold),
                Size=new Size(300,48),
                Visible=false,
                Anchor=AnchorStyles.None
            };
            _fallback.FlatAppearance.BorderSize=0;
            _fallback.Click += delegate { if (FallbackRequested != null) FallbackRequested(this, EventArgs.Empty); };
            Controls.Add(_fallback);
            _fallback.BringToFront();
            header.BringToFront();

            Resize += delegate
            {
                // Centers the button and moves it 55 pixels lower so it sits below the status
                // text; for an 800x600 client area this gives (250, 331).
                _fallback.Location=new Point(
                    (ClientSize.Width-_fallback.Width)/2,
                    (ClientSize.Height-_fallback.Height)/2+55);
            };

            // Setup is only started here, and its result arrives later through the
            // CoreWebView2InitializationCompleted event.
            BeginInitialization();
        }

        private void BeginInitialization()
        {
            // The returned task is not awaited, so this catch sees only exceptions thrown while
            // starting, and later failures come through the completion event.
            try
            {
                _webView.CoreWebView2InitializationCompleted +=
                    WebViewInitialized;
                _webView.EnsureCoreWebView2Async();
            }
            catch (Exception exception)
            {
                ShowFailure(exception.Message);
            }
        }

        private void WebViewInitialized(
            object sender,
            CoreWebView2InitializationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                // A generic runtime message is used when the failure carries no exception.
                ShowFailure(e.InitializationException == null
                    ? "WebView2 Runtime недоступен."
                    : e.InitializationException.Message);
                return;
            }

            try
            {
                CoreWebView2 core=_webView.CoreWebView2;
                // Turns off developer tools, the context menu, the status bar and the zoom
                // controls so the page behaves like part of the window.
                core.Settings.AreDevToolsEnabled=false;
                core.Settings.AreDefaultContextMenusEnabled=false;
                core.Settings.IsStatusBarEnabled=false;
                core.Settings.IsZoomControlEnabled=false;
                // Requests to the virtual host are answered from files in _mapRoot, and DenyCors
                // blocks cross-origin requests to those files from other origins.
                core.SetVirtualHostNameToFolderMapping(
                    "sakhal.map.example",
                    _mapRoot,
                    CoreWebView2HostResourceAccessKind.DenyCors);
                // Attached before Source is set so the first result is not missed, and it also
                // runs for every later navigation inside the page.
                _webView.NavigationCompleted += delegate(
                    object navigationSender,
                    CoreWebView2NavigationCompletedEventArgs navigation)
                {
                    if (!navigation.IsSuccess)
                    {
                        ShowFailure("Карта не смогла загрузить локальные данные.");
                        return;
                    }
                    _status.Visible=false;
                    _fallback.Visible=false;
                    _webView.Visible=true;
                    _webView.Focus();
                };
                // Setting Source starts the navigation, which resolves to index.html in _mapRoot.
                _webView.Source=new Uri(
                    "https://sakhal.map.example/index.html");
            }
            catch (Exception exception)
            {
                ShowFailure(exception.Message);
            }
        }

        /// <summary>
        /// May run more than once, and each call replaces the status text. BringToFront keeps the
        /// fallback button above the full-size status label.
        /// </summary>
        private void ShowFailure(string detail)
        {
            _webView.Visible=false;
            _status.Text="АППАРАТНАЯ КАРТА НЕДОСТУПНА\n\n" + detail;
            _status.ForeColor=Theme.RedBright;
            _status.Visible=true;
            _fallback.Visible=true;
            _fallback.BringToFront();
        }
    }
}
