using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class JobTests
{
    static string Temp()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    }
    // A folder for WEBVIEW2_SITES: each host, then the HTML of its index.html.
    static string Site(params string[] pages)
    {
        string sites = Temp();
        for (int i = 0; i < pages.Length; i += 2) File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(sites, pages[i])).FullName, "index.html"), pages[i + 1]);
        return sites;
    }
    // Runs GWIdle.exe alone in a folder, as it ships, in verify mode, and returns the report.
    static string Verify(string data, string sites)
    {
        string dir = Temp();
        foreach (string file in new[] { "GWIdle.exe", "libkernel32.so" }) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(dir, file));
        var start = new ProcessStartInfo("mono", "GWIdle.exe --verify report.txt") { WorkingDirectory = dir, UseShellExecute = false };
        // The program's data lands under this folder, which the test checks afterwards; passing a
        // file here makes the start fail.
        start.EnvironmentVariables["XDG_DATA_HOME"] = data;
        start.EnvironmentVariables["WEBVIEW2_SITES"] = sites;
        Process.Start(start).WaitForExit();
        return File.ReadAllText(Path.Combine(dir, "report.txt"));
    }
    // Creates GameWindow as Entry.Run does, with its own data folder, and shows it.
    static Form Open(string sites, string root = null)
    {
        Environment.SetEnvironmentVariable("WEBVIEW2_SITES", sites);
        // With a root given, Open does not wait for a page, because that root may be chosen to
        // stop the game from starting.
        Type.GetType("Entry, GWIdle").GetField("Root").SetValue(null, root ?? Temp());
        var window = (Form)Activator.CreateInstance(Type.GetType("GameWindow, GWIdle"), true);
        Assert.Equal("Connexion au jeu officiel…", Status(window));
        window.Show();
        if (root == null) Until(() => Page(window) != null);
        return window;
    }
    /// <summary>
    /// Both helpers rely on control order: the view is the window's first control, and the status
    /// text is the first child of its second control.
    /// </summary>
    static string Page(Form window) { return ((WebView2)window.Controls[0]).Source?.AbsoluteUri; }
    static string Status(Form window) { return window.Controls[1].Controls[0].Text; }
    static void Until(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(20);
        // Pumping messages lets the awaited load in Navigate resume and raise its events on this
        // thread; the assert fails the test after 20 seconds.
        while (!done()) { Assert.True(DateTime.Now < end); Application.DoEvents(); Thread.Sleep(10); }
    }
    // Clicks link number i of the page in the view, then gives what it started a second to finish.
    static void Click(Form window, int i)
    {
        var page = (LinkLabel)window.Controls[0].Controls[0];
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { new LinkLabelLinkClickedEventArgs(page.Links[i]) });
        var end = DateTime.Now.AddSeconds(1);
        // A fixed wait is used because a dropped link leaves the page as it was, so there is
        // nothing to poll for.
        Until(() => DateTime.Now > end);
    }

    [Fact]
    public void PlayShowsTheOfficialPage()
    {
        var window = Open(Site("play.example", "Jeu"));
        Assert.Equal("GW IDLE fan game — Officiel", window.Text);
        Assert.Equal("https://play.example/", Page(window));
        Assert.Equal("GW IDLE • Serveur officiel", Status(window));
        window.Close();
    }

    [Fact]
    public void VerifyWritesTheReport()
    {
        string data = Temp();
        string report = Verify(data, Site("play.example", "<head><title>Jeu</title></head><body>Bienvenue</body>"));
        Assert.EndsWith("\nNavigation=True\nStatus=200\nURL=https://play.example/\n\"{\\\"title\\\":\\\"Jeu\\\",\\\"body\\\":\\\"Bienvenue\\\"}\"", report);
        Assert.True(File.Exists(Path.Combine(data, "GWIdleOfficial/Runtime/1.0.4258.31/WebView2Loader.dll")));
        Assert.True(Directory.Exists(Path.Combine(data, "GWIdleOfficial/Verification")));
        Assert.Contains("\nNavigation=False\n", Verify(data, Temp()));
    }

    [Fact]
    public void StartFailuresAreReported()
    {
        string file = Path.Combine(Temp(), "file");
        File.WriteAllText(file, "");
        Assert.StartsWith("System.IO.IOException", Verify(file, Temp()));
        var window = Open(Temp(), file);
        Until(() => Status(window).StartsWith("Le jeu n’a pas pu démarrer : "));
        window.Close();
    }

    [Fact]
    public void LinkRuleKeepsFacebookAndPlainHttpOutOfTheView()
    {
        var window = Open(Site("play.example", "<a href=\"http://play.example/\">1</a><a href=\"https://www.facebook.com/\">2</a><a href=\"https://other.example/\">3</a>", "other.example", "", "www.facebook.com", ""));
        // Mono can't hand a URL to the default browser, so the code's own message box shows; it is closed here.
        bool box = false;
        var closer = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
        closer.Tick += delegate { foreach (var shown in Application.OpenForms.Cast<Form>().Where(f => f.Text == "GW IDLE fan game").ToList()) { box = true; shown.Close(); } };
        Click(window, 0);
        Click(window, 1);
        closer.Dispose();
        Assert.True(box);
        Assert.Equal("https://play.example/", Page(window));
        Click(window, 2);
        Assert.Equal("https://other.example/", Page(window));
        Assert.Equal("Connexion sécurisée • other.example", Status(window));
        window.Close();
    }

    [Fact]
    public void PopupRuleLoadsHttpsInTheViewAndDropsTheRest()
    {
        var window = Open(Site("play.example", "<a href=\"http://other.example/\" target=\"_blank\">1</a><a href=\"https://other.example/\" target=\"_blank\">2</a>", "other.example", ""));
        Click(window, 0);
        Assert.Equal("https://play.example/", Page(window));
        Click(window, 1);
        Assert.Equal("https://other.example/", Page(window));
        window.Close();
    }

    [Fact]
    public void FailedLoadSetsTheStatus()
    {
        var window = Open(Temp());
        Assert.Equal("Connexion indisponible — ferme puis rouvre le jeu pour réessayer.", Status(window));
        window.Close();
    }
}
