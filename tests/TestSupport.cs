/*
 * Helpers the tests share: a small HTTP or HTTPS server on this machine that answers each path from a
 * table, a launcher window started as Program starts it (with launcher-config.json beside the test
 * assembly and the page's states read from standard output), and a message pump that waits for a
 * condition. The tests touch one home folder, registry and config, so they run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SytaLin.Launcher.Tests
{
    /// <summary>
    /// Shared test plumbing. TestWeb is a loopback HTTP server, plain or HTTPS with a self-signed
    /// certificate, that answers one GET per connection from its Routes table. LauncherRun writes
    /// launcher-config.json beside the test assembly, captures console output, opens a
    /// LauncherForm, and rebuilds the page's states from the window.launcherState lines in that
    /// output. Pump.Until waits on the test's own thread while pumping window messages, so the form
    /// keeps working. The assembly attribute turns off parallel runs because every test shares the
    /// home folder, the registry, the config file and the console.
    /// </summary>
    internal sealed class TestResponse
    {
        /// <summary>
        /// Sent as UTF-8 when Bytes is null; when Bytes is set, it is sent as it is.
        /// </summary>
        public string Body = "";
        public byte[] Bytes;
        /// <summary>
        /// Each entry becomes one Set-Cookie header.
        /// </summary>
        public List<string> Cookies = new List<string>();
    }

    /// <summary>
    /// Answers GET requests from Routes (path without the query → handler given the Cookie header).
    /// </summary>
    internal sealed class TestWeb : IDisposable
    {
        /// <summary>
        /// The key is the request path without its query, and the handler receives the Cookie
        /// header value, or "" when there is none; a path with no route gets a 404.
        /// </summary>
        public readonly Dictionary<string, Func<string, TestResponse>> Routes = new Dictionary<string, Func<string, TestResponse>>();
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly X509Certificate2 _certificate;
        /// <summary>
        /// Valid once the listener has started, which the constructor does.
        /// </summary>
        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public TestWeb(bool https)
        {
            if (https)
            {
                _certificate = new X509Certificate2(CertificateFile(), "test");
                // Only the tests trust the certificate they made.
                ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
            }
            // Starting binds port 0, which picks a free port, before the accept thread runs.
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Json(string path, object value)
        {
            // The value is serialized once here, so later changes to it are not served.
            string text = new JavaScriptSerializer().Serialize(value);
            Routes[path] = delegate { return new TestResponse { Body = text }; };
        }

        private static string CertificateFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sytalin-test-cert");
            string pfx = Path.Combine(folder, "cert.pfx");
            // Reused when already present; otherwise it is generated with openssl in the same
            // folder.
            if (File.Exists(pfx)) return pfx;
            Directory.CreateDirectory(folder);
            // Makes a self-signed certificate whose subjectAltName lists the host names the HTTPS
            // tests use; the next command packs the key and certificate into the pfx with the
            // password the constructor opens it with.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -addext subjectAltName=DNS:localhost,DNS:sytalin.com -keyout key.pem -out cert.pem", folder);
            Run("openssl", "pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass:test -inkey key.pem -in cert.pem -out cert.pfx", folder);
            return pfx;
        }

        private static void Run(string file, string arguments, string folder)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true }))
            {
                // Standard error is drained before waiting, so a full pipe can't block the child
                // process.
                process.StandardError.ReadToEnd();
                process.WaitForExit();
            }
        }

        private void Serve()
        {
            // The loop ends when Dispose stops the listener and AcceptTcpClient throws.
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch { return; }
                TcpClient accepted = client;
                // Each connection is answered on its own thread, so a slow client doesn't hold up
                // the others.
                new Thread(delegate () { Answer(accepted); }) { IsBackground = true }.Start();
            }
        }

        private void Answer(TcpClient client)
        {
            // An IOException, as when the client hangs up mid-exchange, ends this connection
            // without an error.
            try
            {
                using (client)
                {
                    // With a certificate, TLS is set up over the same stream before the request is
                    // read.
                    Stream stream = client.GetStream();
                    if (_certificate != null)
                    {
                        SslStream ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(_certificate);
                        stream = ssl;
                    }
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    // The request line "GET /news.json?x=1 HTTP/1.1" splits to "/news.json".
                    string path = reader.ReadLine().Split(' ')[1].Split('?')[0];
                    string cookie = "", line;
                    // Headers run up to the first empty line, and a later Cookie line replaces an
                    // earlier one.
                    while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                    {
                        if (line.StartsWith("Cookie:", StringComparison.OrdinalIgnoreCase)) cookie = line.Substring(7).Trim();
                    }
                    Func<string, TestResponse> route;
                    TestResponse response = Routes.TryGetValue(path, out route) ? route(cookie) : null;
                    byte[] body = response == null ? new byte[0] : response.Bytes ?? Encoding.UTF8.GetBytes(response.Body);
                    StringBuilder head = new StringBuilder(response == null ? "HTTP/1.1 404 Not Found\r\n" : "HTTP/1.1 200 OK\r\n");
                    // Content-Length together with Connection: close tells the client where the
                    // body ends and that no further request follows on this connection.
                    head.Append("Content-Length: " + body.Length + "\r\nConnection: close\r\n");
                    if (response != null) foreach (string set in response.Cookies) head.Append("Set-Cookie: " + set + "\r\n");
                    byte[] headBytes = Encoding.ASCII.GetBytes(head.Append("\r\n").ToString());
                    stream.Write(headBytes, 0, headBytes.Length);
                    stream.Write(body, 0, body.Length);
                    stream.Flush();
                }
            }
            catch (IOException)
            {
            }
        }

        public void Dispose()
        {
            // Stopping the listener ends the accept loop; connection threads already running
            // finish on their own.
            _listener.Stop();
        }
    }

    /// <summary>
    /// The launcher's main window as Program runs it, with its config written beside the tests and
    /// the page's states taken from the WebView2 stand-in's standard output.
    /// </summary>
    internal sealed class LauncherRun : IDisposable
    {
        /// <summary>
        /// The test assembly folder, where the config is written and where the launcher page is
        /// expected.
        /// </summary>
        public static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Home = Environment.GetEnvironmentVariable("HOME");
        /// <summary>
        /// The launcher's data folder under HOME, which CleanData removes.
        /// </summary>
        public static readonly string Data = Path.Combine(Home, ".local", "share", "SytaLin Launcher");
        private readonly StringWriter _output = new StringWriter();
        /// <summary>
        /// Saved so Dispose can restore console output.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        public readonly LauncherForm Form;

        public LauncherRun(string configJson)
        {
            // Written before the form is created, so the form's startup reads this config.
            File.WriteAllText(Path.Combine(Base, "launcher-config.json"), configJson);
            // Synchronized because output may be written from more than one thread while the test
            // reads it.
            Console.SetOut(TextWriter.Synchronized(_output));
            Form = new LauncherForm();
            Form.Show();
        }

        /// <summary>
        /// extra is pasted in front of "Servers", so it must be empty or end with a comma;
        /// queryPort sets the query port of the only server.
        /// </summary>
        public static string Config(string extra, int queryPort)
        {
            return "{ \"LauncherVersion\": \"1.0.0\", " + extra + " \"Servers\": [ { \"Name\": \"TEST SERVER\", \"Host\": \"127.0.0.1\", \"GamePort\": 2302, \"QueryPort\": " + queryPort + ", \"Map\": \"SAKHAL\" } ], "
                + "\"Mods\": [ { \"Name\": \"Test Mod\", \"WorkshopId\": \"4242\", \"Required\": true } ] }";
        }

        /// <summary>
        /// The page's states so far, each as the JavaScriptSerializer reads it back.
        /// </summary>
        public List<Dictionary<string, object>> States
        {
            get
            {
                List<Dictionary<string, object>> states = new List<Dictionary<string, object>>();
                // Every read parses all output captured so far.
                foreach (string line in _output.ToString().Split('\n'))
                {
                    string text = line.Trim();
                    if (!text.StartsWith("window.launcherState(")) continue;
                    // Removes the prefix and the last two characters, the closing ");":
                    // "window.launcherState({\"A\":1});" becomes "{\"A\":1}".
                    text = text.Substring("window.launcherState(".Length, text.Length - "window.launcherState(".Length - 2);
                    states.Add(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text));
                }
                return states;
            }
        }

        public Dictionary<string, object> WaitForState(Func<Dictionary<string, object>, bool> condition)
        {
            Dictionary<string, object> found = null;
            Pump.Until(delegate
            {
                // Every state is scanned and the last match wins, so the newest matching state is
                // returned; the test fails after 30 s with no match.
                foreach (Dictionary<string, object> state in States) if (condition(state)) found = state;
                return found != null;
            }, 30000);
            return found;
        }

        public static void CleanData()
        {
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
        }

        public static bool HasMessage(Dictionary<string, object> state, string message)
        {
            // Equals is called on message, so a null Message gives false instead of throwing.
            return message.Equals(state["Message"]);
        }

        public void Dispose()
        {
            // The form is disposed before the console is restored, so output written during
            // disposal is still captured.
            Form.Dispose();
            Console.SetOut(_console);
            File.Delete(Path.Combine(Base, "launcher-config.json"));
        }
    }

    internal static class Pump
    {
        public static void Until(Func<bool> condition, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked first, so one that is already true returns without pumping.
            while (!condition())
            {
                // Fails the test with "timed out waiting" once the time limit has passed.
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out waiting");
                // DoEvents runs queued window messages on this thread, letting the form's events
                // and invokes proceed while the test waits.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
