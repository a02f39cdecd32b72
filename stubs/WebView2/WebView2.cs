// Stand-in for the WebView2 runtime, which does not run under Mono: it loads pages, shows
// their text and links, raises the events that Entry.cs handles and runs scripts in Jint.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;
using Jint.Native.Json;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>
        /// Always a fixed text here, whereas WebView2 reports the version of the installed runtime.
        /// </summary>
        public string BrowserVersionString { get { return "WebView2 stand-in"; } }
        /// <summary>
        /// The browser folder and options are ignored and only the user data folder is created,
        /// whereas WebView2 uses them to find and start the runtime.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }
    public class CoreWebView2Settings { public bool IsStatusBarEnabled, AreDevToolsEnabled, AreDefaultContextMenusEnabled; }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri; public bool Cancel; }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri; public bool Handled; }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess; public int HttpStatusCode; }
    public class CoreWebView2
    {
        readonly Control view;
        string title = "", text = "";
        internal Uri Source;
        internal CoreWebView2(Control view, CoreWebView2Environment environment) { this.view = view; Environment = environment; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Environment Environment { get; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public async void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            var address = new Uri(uri);
            var page = await Task.Run(() => Load(address));
            string html = Regex.Replace(page.Item2, "(?is)<head.*?</head>", "");
            title = WebUtility.HtmlDecode(Regex.Match(page.Item2, "(?is)<title>(.*?)</title>").Groups[1].Value.Trim());
            text = string.Join("\n", Regex.Split(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")), @"\s*\n\s*")).Trim();
            var links = new List<Tuple<string, bool>>();
            foreach (Match link in Regex.Matches(html, "(?is)<a\\s[^>]*?href=\"([^\"]*)\"([^>]*)>"))
                links.Add(Tuple.Create(new Uri(address, WebUtility.HtmlDecode(link.Groups[1].Value)).AbsoluteUri, link.Groups[2].Value.Contains("_blank")));
            var shown = new LinkLabel { Dock = DockStyle.Fill, ForeColor = Color.Gainsboro, LinkColor = Color.SkyBlue, Text = text + string.Concat(links.Select(l => "\n" + l.Item1)) };
            shown.Links.Clear();
            int at = text.Length + 1;
            foreach (var link in links) { shown.Links.Add(at, link.Item1.Length, link); at += link.Item1.Length + 1; }
            // A target="_blank" link asks for a new window, which the stand-in never opens itself.
            shown.LinkClicked += (s, e) =>
            {
                var link = (Tuple<string, bool>)e.Link.LinkData;
                if (link.Item2) NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = link.Item1 }); else Navigate(link.Item1);
            };
            view.Controls.Clear();
            // Mono's LinkLabel fails on mouse moves when it has no text.
            if (shown.Text != "") view.Controls.Add(shown);
            Source = address;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = page.Item1 >= 200 && page.Item1 < 300, HttpStatusCode = page.Item1 });
        }
        // The answer's status code (0 when there is none) and text; WEBVIEW2_SITES points hosts at this machine.
        static Tuple<int, string> Load(Uri address)
        {
            string sites = System.Environment.GetEnvironmentVariable("WEBVIEW2_SITES"), host = sites == null ? null : Path.Combine(sites, address.Host);
            if (Directory.Exists(host))
            {
                string file = Path.Combine(host, address.AbsolutePath == "/" ? "index.html" : Uri.UnescapeDataString(address.AbsolutePath.Substring(1)));
                return File.Exists(file) ? Tuple.Create(200, File.ReadAllText(file)) : Tuple.Create(404, "");
            }
            try
            {
                using (var response = (HttpWebResponse)WebRequest.Create(address).GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream())) return Tuple.Create((int)response.StatusCode, reader.ReadToEnd());
            }
            catch (WebException ex) { return Tuple.Create((int?)((HttpWebResponse)ex.Response)?.StatusCode ?? 0, ""); }
        }
        /// <summary>
        /// Scripts see only document.title and document.body.innerText from the last loaded page,
        /// whereas WebView2 runs them in the page's full DOM.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script)
        {
            var engine = new Engine().SetValue("document", new { title, body = new { innerText = text } });
            return Task.FromResult(new JsonSerializer(engine).Serialize(engine.Evaluate(script)).ToString());
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source { get { return CoreWebView2?.Source; } set { CoreWebView2.Navigate(value.AbsoluteUri); } }
        /// <summary>
        /// Completes at once without starting any browser and keeps a null environment as given,
        /// whereas WebView2 waits for the runtime to start and uses a default environment for null.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this, environment);
            return Task.FromResult(0);
        }
    }
}
