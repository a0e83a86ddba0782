// 经 Program 自己的代码测各项工作；私有静态成员用反射取。每次运行 HOME 是新的，DataDir 从空开始。
// 账号服务替身由测试命令启动，地址在 PDFBOX_API_BASE 里。
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using ToolkitApp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The tests share Program's static state, such as View, the session and the licence fields, so
/// they run one at a time and reset what they change.
/// </summary>
public class ProgramTests
{
    const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// Finds a non-public static method by name and invokes it without an instance; exceptions
    /// thrown inside arrive wrapped in TargetInvocationException, and an unknown name fails with a
    /// NullReferenceException.
    /// </summary>
    static object Call(string name, params object[] args) { return typeof(Program).GetMethod(name, Static).Invoke(null, args); }
    /// <summary>
    /// Tries a field first and falls back to a property of the same name, so callers need not know
    /// which one a member is.
    /// </summary>
    static object Get(string name)
    {
        FieldInfo f = typeof(Program).GetField(name, Static);
        return f != null ? f.GetValue(null) : typeof(Program).GetProperty(name, Static).GetValue(null);
    }
    static void Set(string name, object value) { typeof(Program).GetField(name, Static).SetValue(null, value); }
    static string DataDir { get { return (string)Get("DataDir"); } }
    static string Api { get { return Environment.GetEnvironmentVariable("PDFBOX_API_BASE"); } }
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own HostBridge.
    /// </summary>
    readonly Program.HostBridge host = new Program.HostBridge();

    static string NewDir()
    {
        // A GUID name gives every call a separate empty directory, so tests never see each other's
        // files.
        string d = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    [Fact]
    public void SelftestStartUnpacksThePageAndEndsByItself()
    {
        string home = NewDir();
        // Runs the built assembly in a child mono process, so the self-test's startup and exit are
        // seen from outside; the quotes keep a path with spaces as one argument.
        var psi = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" --selftest") { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = home;
        // With HOME fresh and XDG_DATA_HOME removed, the data folder must fall under
        // home/.local/share, which is where the checks below look.
        psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        using (Process p = Process.Start(psi))
        {
            // Waits up to 90 seconds; a child that is still running is killed so it does not
            // outlive the test, and the assertion then fails.
            bool ended = p.WaitForExit(90000);
            if (!ended) p.Kill();
            Assert.True(ended, "--selftest 没有自己结束");
        }
        string data = Path.Combine(home, ".local", "share", "TaldeNoOffice", "pdfbox");
        Assert.True(File.Exists(Path.Combine(data, "app-1.0.2", "index.html")));
        Assert.Contains("SELFTEST END", File.ReadAllText(Path.Combine(data, "schedule.log")));
    }

    [Fact]
    public async Task DueTaskTriggersOnceAndOthersNot()
    {
        var view = new WebView2();
        // The view gets its CoreWebView2 before it is placed in View, so CheckTasks finds a ready
        // control.
        await view.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, NewDir()));
        Set("View", view);
        Directory.CreateDirectory(DataDir);
        // The same yyyy-MM-dd form as lastDate, so the task "done" counts as already run today.
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        // Only "due" should fire: 00:00 has passed at any time of day, 24:00 is never reached,
        // "off" is disabled and "done" already ran today.
        host.SaveTasks("[{\"id\":\"due\",\"tool\":\"merge\",\"time\":\"00:00\",\"enabled\":true,\"lastDate\":\"\"},"
            + "{\"id\":\"later\",\"time\":\"24:00\",\"enabled\":true,\"lastDate\":\"\"},"
            + "{\"id\":\"off\",\"time\":\"00:00\",\"enabled\":false,\"lastDate\":\"\"},"
            + "{\"id\":\"done\",\"time\":\"00:00\",\"enabled\":true,\"lastDate\":\"" + today + "\"}]");
        // Two passes prove a triggered task is not triggered again on the same day; the finally
        // block clears View so later tests do not use this control.
        try
        {
            Call("CheckTasks");
            Call("CheckTasks");
        }
        finally { Set("View", null); }
        string log = File.ReadAllText((string)Get("LogFile"));
        // Exactly one log line may hold the trigger text, so a second firing fails the test.
        Assert.Single(log.Split('\n'), l => l.Contains("trigger due at "));
        Assert.DoesNotContain("trigger later", log);
        Assert.DoesNotContain("trigger off", log);
        Assert.DoesNotContain("trigger done", log);
    }

    [Fact]
    public void ClosingHidesToTrayButShutdownCloses()
    {
        Call("BuildWindow", NewDir());
        var form = (System.Windows.Forms.Form)Get("MainForm");
        // OnFormClosing is protected, so it is called through reflection with hand-made event
        // arguments.
        MethodInfo closing = typeof(System.Windows.Forms.Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance);
        var user = new System.Windows.Forms.FormClosingEventArgs(System.Windows.Forms.CloseReason.UserClosing, false);
        var shutdown = new System.Windows.Forms.FormClosingEventArgs(System.Windows.Forms.CloseReason.WindowsShutDown, false);
        // UserClosing is expected to end with Cancel set, which means hiding to the tray;
        // WindowsShutDown is expected to leave Cancel false.
        closing.Invoke(form, new object[] { user });
        closing.Invoke(form, new object[] { shutdown });
        ((System.Windows.Forms.NotifyIcon)Get("Tray")).Dispose();
        // Tray and form are disposed before the assertions, so they are released even when an
        // assertion fails.
        form.Dispose();
        Assert.True(user.Cancel, "关窗应只隐藏到托盘");
        Assert.False(shutdown.Cancel, "注销 / 关机时不该拦住关窗");
    }

    [Fact]
    public void FilesBridgeListsReadsAndWrites()
    {
        string d = NewDir();
        // The name holds a quote and a backslash, which Linux allows, so the listing must escape
        // them as \" and \\.
        File.WriteAllText(Path.Combine(d, "a\"b\\c.pdf"), "x");
        File.WriteAllText(Path.Combine(d, "note.txt"), "y");
        string list = host.ListFiles(d, ".pdf");
        Assert.Contains("\"name\":\"a\\\"b\\\\c.pdf\"", list);
        Assert.DoesNotContain("note.txt", list);

        string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("PDF 内容"));
        // The slash becomes an underscore, so the file lands directly in d as x_y.pdf.
        string first = host.WriteB64(d, "x/y.pdf", b64);
        Assert.Equal(Path.Combine(d, "x_y.pdf"), first);
        // A second write of the same name does not overwrite the first; it gets an underscore and
        // six digits before .pdf.
        string second = host.WriteB64(d, "x/y.pdf", b64);
        Assert.Matches(@"x_y_\d{6}\.pdf$", second);
        Assert.Equal(b64, host.ReadB64(second));
        // A missing file reads as an empty string rather than an exception.
        Assert.Equal("", host.ReadB64(Path.Combine(d, "missing.pdf")));
    }

    [Fact]
    public void TasksRoundTrip()
    {
        Directory.CreateDirectory(DataDir);
        // Without the tasks file Tasks gives "[]"; whatever SaveTasks stores comes back unchanged.
        File.Delete((string)Get("TasksFile"));
        Assert.Equal("[]", host.Tasks());
        host.SaveTasks("[{\"id\":\"t1\"}]");
        Assert.Equal("[{\"id\":\"t1\"}]", host.Tasks());
    }

    [Fact]
    public void AutoStartWritesTheRunKey()
    {
        // The Run key is created first, so SetAutoStart finds it in place.
        Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run").Dispose();
        host.SetAutoStart(true);
        Assert.Equal("1", host.AutoStartState());
        host.SetAutoStart(false);
        Assert.Equal("0", host.AutoStartState());
    }

    [Fact]
    public void RegisterLoginRefreshAndLogout()
    {
        Directory.CreateDirectory(DataDir);
        string account = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
        // The session is kept even though the result is false: Account, Token and the file at
        // AuthPath are all checked next.
        Assert.False((bool)Call("DoLogin", account, "secret1", true));   // 替身从不给授权
        Assert.Equal(account, Get("Account"));
        string token = (string)Get("Token");
        Assert.NotEqual("", token);
        Assert.Contains(token, File.ReadAllText((string)Get("AuthPath")));

        // Blanking the fields in memory forces LoadSession to read them back from AuthPath, and
        // MeRefresh then confirms the token with the server.
        Set("Account", ""); Set("Token", "");
        Call("LoadSession");
        Call("MeRefresh");
        Assert.Equal(account, Get("Account"));
        Assert.Equal("unpaid", Get("EntStatus"));

        Call("ClearSession"); Call("MeClear");
        Assert.False(File.Exists((string)Get("AuthPath")));
        Assert.Equal("", Get("Account"));
        Assert.Equal("", Get("EntStatus"));
    }

    [Fact]
    public void EntitlementRowsDecideTheLicenceState()
    {
        // Each parse replaces the earlier state, as the final false after a true shows: another
        // app's sku does not count, "*" and "pdfbox" do when active, and expired rows do not;
        // MeClear in finally resets the state for later tests.
        try
        {
            Call("ParseEntitlements", "{\"ok\":true,\"entitlements\":[{\"sku\":\"otherapp\",\"status\":\"active\",\"expire\":\"2099-01-01\"}]}");
            Assert.Contains("\"pro\":false", host.ProState());
            Call("ParseEntitlements", "{\"entitlements\":[{\"sku\":\"*\",\"status\":\"active\",\"expire\":\"2099-01-01\"}]}");
            Assert.Contains("\"pro\":true", host.ProState());
            Assert.Contains("\"expire\":\"2099-01-01\"", host.ProState());
            Call("ParseEntitlements", "{\"entitlements\":[{\"sku\":\"pdfbox\",\"status\":\"active\",\"expire\":\"2099-02-02\"}]}");
            Assert.Contains("\"pro\":true", host.ProState());
            Call("ParseEntitlements", "{\"entitlements\":[{\"sku\":\"pdfbox\",\"status\":\"expired\",\"expire\":\"2020-01-01\"}]}");
            Assert.Contains("\"pro\":false", host.ProState());
        }
        finally { Call("MeClear"); }
    }

    [Fact]
    public void ActivationCodesAreRefused()
    {
        Directory.CreateDirectory(DataDir);
        // The payload is built without '=' padding, so only the "EXEC1." prefix and the
        // sixteen-zero signature differ from what a valid code would need.
        string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("v1|pdfbox|*|2099-12-31")).TrimEnd('=');
        Assert.StartsWith("FAIL|格式不对", host.ActivateCode("hello"));
        Assert.StartsWith("FAIL|签名不符", host.ActivateCode("EXEC1." + payload + ".0000000000000000"));
        Assert.StartsWith("FAIL|签名长度异常", host.ActivateCode("TLK1.e30.AAAA"));
        // A refused code must leave no licence file behind and must not switch pro on.
        Assert.False(File.Exists((string)Get("LicensePath")));
        Assert.Contains("\"pro\":false", host.ProState());
    }

    [Fact]
    public void OrderStandInAnswersUnpaid()
    {
        Assert.StartsWith("WAIT|", host.AutoActivate());
    }

    [Fact]
    public void HttpBridgeReachesTheServerAndReportsFailures()
    {
        string account = "h" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Assert.Equal("{\"ok\":true}", host.HttpPost(Api + "/api/accounts/register", "{\"account\":\"" + account + "\",\"password\":\"secret1\"}"));
        Assert.Contains("\"ok\":false", host.HttpGet(Api + "/api/accounts/me?token=nope"));
        Assert.StartsWith("{\"ok\": false, \"msg\": ", host.HttpGet("http://127.0.0.1:1/api/accounts/me"));
    }
}
