using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class Entry
{
    public static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GWIdleOfficial");
    /// <summary>
    /// Stays null in normal runs. Each diagnostic path writes with WriteAllText, so a later write
    /// replaces an earlier one.
    /// </summary>
    public static string Diagnostic;
    [DllImport("kernel32", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern bool SetDllDirectory(string path);
    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            // Only exactly two arguments with "--verify" first enable verification; any other
            // arguments are ignored.
            if (args.Length == 2 && args[0] == "--verify") Diagnostic = Path.GetFullPath(args[1]);
            string dir = Path.Combine(Root, "Runtime", "1.0.4258.31");
            Directory.CreateDirectory(dir);
            string loader = Path.Combine(dir, "WebView2Loader.dll");
            // The loader is extracted only once per folder, and an existing file is reused without
            // checks.
            if (!File.Exists(loader))
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WebView2Loader.dll"))
                using (var output = File.Create(loader)) stream.CopyTo(output);
            }
            // Adding this folder to the native DLL search path lets the WebView2 library find the
            // extracted loader.
            SetDllDirectory(dir);
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e)
            {
                // For example, a request for "Microsoft.Web.WebView2.Core, Version=…,
                // Culture=neutral" looks up the resource "Microsoft.Web.WebView2.Core.dll".
                string name = new AssemblyName(e.Name).Name + ".dll";
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    // Returning null leaves the runtime to report its usual load failure.
                    if (stream == null) return null;
                    using (var buffer = new MemoryStream()) { stream.CopyTo(buffer); return Assembly.Load(buffer.ToArray()); }
                }
            };
            Run();
        }
        catch (Exception ex) { if (Diagnostic != null) File.WriteAllText(Diagnostic, ex.ToString()); else MessageBox.Show("Impossible de démarrer le jeu.\n" + ex.Message, "GW IDLE fan game"); }
    }
    /// <summary>
    /// NoInlining keeps Run, and the WebView2 types reached through GameWindow, from being compiled
    /// into Main. Those assemblies must be resolved only after the AssemblyResolve handler in Main is
    /// attached.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Run()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new GameWindow());
    }
}

internal class GameWindow : Form
{
    const string Official = "https://play.example/";
    WebView2 view = new WebView2();
    Label status = new Label();
    Timer timeout = new Timer();
    /// <summary>
    /// Accepts only absolute https URLs whose host is facebook.com or ends with ".facebook.com". It
    /// returns true even when launching the browser fails, so callers still keep the link out of
    /// the game view.
    /// </summary>
    static bool OpenFacebook(string address)
    {
        Uri uri;
        if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || uri.Scheme != "https" || (uri.Host != "facebook.com" && !uri.Host.EndsWith(".facebook.com", StringComparison.OrdinalIgnoreCase))) return false;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception) { MessageBox.Show("Impossible d’ouvrir le navigateur par défaut.", "GW IDLE fan game"); }
        return true;
    }
    public GameWindow()
    {
        Text = "GW IDLE fan game — Officiel";
        Width = 1360; Height = 900; MinimumSize = new Size(900, 650);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = Color.FromArgb(15, 22, 27);
        var top = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Color.FromArgb(23, 32, 38) };
        status.Dock = DockStyle.Fill; status.Text = "Connexion au jeu officiel…"; status.ForeColor = Color.FromArgb(225, 210, 160); status.TextAlign = ContentAlignment.MiddleLeft; status.Padding = new Padding(14, 0, 0, 0);
        top.Controls.Add(status);
        view.Dock = DockStyle.Fill; view.DefaultBackgroundColor = BackColor; Controls.Add(view); Controls.Add(top);
        Shown += async delegate
        {
            try
            {
                // Separate user-data folders keep verification runs from sharing cookies and
                // storage with the normal play profile.
                string profile = Path.Combine(Entry.Root, Entry.Diagnostic == null ? "Profil" : "Verification");
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile, null);
                await view.EnsureCoreWebView2Async(environment);
                view.CoreWebView2.Settings.IsStatusBarEnabled = false;
                view.CoreWebView2.Settings.AreDevToolsEnabled = false;
                view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                view.CoreWebView2.NavigationStarting += OnNavigating;
                view.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
                {
                    // Marking the request handled suppresses the popup window. Facebook targets go
                    // to the system browser, other https targets load in this view, and anything
                    // else is dropped.
                    e.Handled = true;
                    if (OpenFacebook(e.Uri)) return;
                    Uri uri;
                    if (Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && uri.Scheme == "https") view.CoreWebView2.Navigate(e.Uri);
                };
                view.CoreWebView2.NavigationCompleted += async delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
                {
                    if (!e.IsSuccess) status.Text = "Connexion indisponible — ferme puis rouvre le jeu pour réessayer.";
                    if (Entry.Diagnostic == null) return;
                    string report = "WebView2=" + view.CoreWebView2.Environment.BrowserVersionString + "\nNavigation=" + e.IsSuccess + "\nStatus=" + e.HttpStatusCode + "\nURL=" + view.Source + "\n";
                    // ExecuteScriptAsync returns its result JSON-encoded, so the page's JSON text
                    // arrives as a quoted JSON string. The body text is cut to its first 1200
                    // characters.
                    string page = await view.CoreWebView2.ExecuteScriptAsync("JSON.stringify({title:document.title,body:document.body.innerText.slice(0,1200)})");
                    File.WriteAllText(Entry.Diagnostic, report + page);
                    // The first completed navigation ends a verification run, whether it succeeded
                    // or not.
                    Close();
                };
                if (Entry.Diagnostic != null)
                {
                    // 45000 ms is 45 s. If no navigation completes by then, only "TIMEOUT" is
                    // written.
                    timeout.Interval = 45000;
                    timeout.Tick += delegate { File.WriteAllText(Entry.Diagnostic, "TIMEOUT"); Close(); };
                    timeout.Start();
                }
                // Setting Source starts the first navigation, which passes through OnNavigating
                // like every later one.
                view.Source = new Uri(Official);
            }
            catch (Exception ex)
            {
                status.Text = "Le jeu n’a pas pu démarrer : " + ex.Message;
                if (Entry.Diagnostic != null) { File.WriteAllText(Entry.Diagnostic, ex.ToString()); Close(); }
            }
        };
        FormClosed += delegate { timeout.Dispose(); view.Dispose(); };
    }
    /// <summary>
    /// Cancels Facebook links after handing them to the system browser, and cancels any unparsable
    /// or non-https URL. For other URLs it labels the official host separately from any other https
    /// host.
    /// </summary>
    void OnNavigating(object s, CoreWebView2NavigationStartingEventArgs e)
    {
        if (OpenFacebook(e.Uri)) { e.Cancel = true; return; }
        Uri uri;
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || uri.Scheme != "https") { e.Cancel = true; return; }
        status.Text = uri.Host == new Uri(Official).Host ? "GW IDLE • Serveur officiel" : "Connexion sécurisée • " + uri.Host;
    }
}
