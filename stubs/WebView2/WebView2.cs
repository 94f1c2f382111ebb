/*
 * Stand-in for Microsoft Edge WebView2, for machines where neither Windows nor the WebView2 runtime
 * can be had. Only the members MainForm calls are here. Navigate serves the navigated file's folder
 * over HTTP on the loopback address, gives each HTML page a window.chrome.webview that carries its
 * messages to and from the form, prints the page's URL and opens it in a browser, which does the
 * rendering. Settings (environment variables):
 *   WEBVIEW2_PORT     the port to serve on (default: a free one);
 *   WEBVIEW2_BROWSER  the browser command line (default "chromium"); "none" opens no browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Completes at once, with the core object ready before the task returns, whereas the real
        /// control sets up its runtime asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this, environment);
            return Task.FromResult(true);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal string UserDataFolder;

        /// <summary>
        /// Ignores browserExecutableFolder and options, which WebView2 uses to choose the runtime
        /// and its settings; only the user data folder is kept, and Navigate later passes it to the
        /// browser as --user-data-dir.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        {
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// Both flags start false here and change nothing, whereas in WebView2 they default to true
        /// and turn the page's context menu and status bar on or off.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message) { _message = message; }

        /// <summary>
        /// Returns the posted body as text in every case, whereas WebView2 throws when the page
        /// posted something other than a string.
        /// </summary>
        public string TryGetWebMessageAsString() { return _message; }
    }

    public class CoreWebView2
    {
        // Posts wait until the reply stream is open, so no reply can be missed.
        private const string BridgeScript = "<script>(function(){var h=[],q=[],o=0,s=new EventSource('/webview2/events');"
            + "function p(m){fetch('/webview2/post',{method:'POST',body:m})}"
            + "s.onopen=function(){o=1;q.splice(0).forEach(p)};"
            + "s.onmessage=function(e){var d=JSON.parse(e.data);h.forEach(function(f){f({data:d})})};"
            + "window.chrome=window.chrome||{};window.chrome.webview={postMessage:function(m){o?p(m):q.push(m)},"
            + "addEventListener:function(t,f){if(t==='message')h.push(f)}}})();</script>";

        private readonly Control _owner;
        private readonly CoreWebView2Environment _environment;
        private readonly List<Stream> _pages = new List<Stream>();
        private HttpListener _http;
        private string _prefix;
        private string _root;

        internal CoreWebView2(Control owner, CoreWebView2Environment environment)
        {
            _owner = owner;
            _environment = environment;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void Navigate(string uri)
        {
            string path = new Uri(uri).LocalPath;
            _root = Path.GetDirectoryName(path);
            if (_http == null)
            {
                int port;
                if (!int.TryParse(Environment.GetEnvironmentVariable("WEBVIEW2_PORT"), out port))
                {
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    port = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                }
                _prefix = "http://127.0.0.1:" + port + "/";
                _http = new HttpListener();
                _http.Prefixes.Add(_prefix);
                _http.Start();
                Serve();
            }
            string url = _prefix + Uri.EscapeDataString(Path.GetFileName(path));
            Console.WriteLine("WebView2 stand-in: " + url);

            string browser = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER") ?? "chromium";
            if (browser == "none") return;
            string[] command = browser.Split(new[] { ' ' }, 2);
            string args = (command.Length > 1 ? command[1] + " " : "") + "--user-data-dir=\"" + _environment.UserDataFolder + "\" --app=" + url;
            Process.Start(new ProcessStartInfo(command[0], args) { UseShellExecute = false });
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            byte[] data = Encoding.UTF8.GetBytes("data: " + webMessageAsJson.Replace("\n", "\ndata: ") + "\n\n");
            lock (_pages)
            {
                foreach (Stream page in _pages.ToArray())
                {
                    try { page.Write(data, 0, data.Length); page.Flush(); }
                    catch { _pages.Remove(page); }
                }
            }
        }

        private async void Serve()
        {
            while (_http.IsListening)
            {
                HttpListenerContext context = await _http.GetContextAsync();
                try { Answer(context); }
                catch { context.Response.Abort(); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            string name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            if (name == "webview2/events")
            {
                response.ContentType = "text/event-stream";
                response.SendChunked = true;
                byte[] hello = Encoding.UTF8.GetBytes(": open\n\n");
                response.OutputStream.Write(hello, 0, hello.Length);
                response.OutputStream.Flush();
                lock (_pages) _pages.Add(response.OutputStream);
                return;
            }
            if (name == "webview2/post")
            {
                string message;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) message = reader.ReadToEnd();
                response.Close();
                _owner.BeginInvoke((Action)(() =>
                {
                    var handler = WebMessageReceived;
                    if (handler != null) handler(this, new CoreWebView2WebMessageReceivedEventArgs(message));
                }));
                return;
            }
            string file = Path.Combine(_root, name);
            if (!File.Exists(file))
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }
            byte[] body = File.ReadAllBytes(file);
            if (file.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
            {
                response.ContentType = "text/html; charset=utf-8";
                body = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(body).Replace("<head>", "<head>" + BridgeScript));
            }
            response.Close(body, false);
        }
    }
}
