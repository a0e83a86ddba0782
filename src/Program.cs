/*
 * Runs a Windows desktop PDF toolbox: a WinForms window hosts a WebView2 page that is unpacked
 * from an embedded zip and served from a virtual host, and page script reaches the machine through
 * the HostBridge object. Startup unpacks the page if needed, loads the offline activation code and
 * the saved account session, refreshes account entitlements over HTTP, builds the window and tray
 * icon, then starts a one-minute scheduler that asks the page to run due tasks. Licence state
 * lives in shared static fields: Sku and Exp are filled by Verify from a signed TLK1 or EXEC1
 * code, and the Ent fields are filled by ParseEntitlements from server replies. Licensed combines
 * both sources, and UpdateTitle and ProState read it. Closing the window hides it to the tray
 * unless ReallyExit has been set first, so every real exit path sets that flag before closing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System.Drawing;

// 现阶段：注册账号即可免费使用全部功能；专业授权政策另行公告

namespace ToolkitApp
{
    public static class Program
    {
        /// <summary>
        /// Base64url X and Y coordinates of the P-256 public key; Verify packs them into a CNG
        /// public blob to check TLK1 signatures.
        /// </summary>
        const string PUB_X = "sRuRg5h-jIpo77wFnwfZsnFuvg7OFVodcs24lFtVSlA";
        const string PUB_Y = "dJFjj0wtI78wdWUtA-76OGULwpQGgqq9FDW3m2al4xM";
        const string APP_NAME = "PDF工具箱（合并 / 拆分 / 转图 / 压缩）";
        const string APP_DIR = "pdfbox";
        const string APP_VER = "1.0.2";
        const string SKU_ID = "pdfbox";
        const string COMPANY = "蜂维办公";
        const string COMPANY_FULL = "蜂维科技";
        const string SITE_URL = "";
        const string DESC = "7 个 PDF 与图片工具装在一个窗口，合并、拆分、转图、压缩全部本机处理，不上传。";
        /// <summary>
        /// The environment variable overrides the licensing server base; every account, order and
        /// password-reset URL is built by appending a path to this value.
        /// </summary>
        static readonly string API_BASE = Environment.GetEnvironmentVariable("PDFBOX_API_BASE") ?? "https://licensing.example/lic";
        const bool IS_FREE = false;
        const int TRIAL_PER_DAY = 3;
        const string LIC_KEY = "<LICENSE_HMAC_KEY>";   // 仅本地兜底验签用
        /// <summary>已开通：本地激活码有效，或账号授权有效。</summary>
        static bool Licensed
        {
            // True when either source grants access: a verified offline code has set Sku, or the
            // server reported an active entitlement for this product.
            get { return Sku.Length > 0 || AccountEntitled; }
        }
        static bool AccountEntitled
        {
            // Both parts must hold, so an entitlement row for another product counts as not
            // entitled even when its status is "active".
            get { return EntStatus == "active" && EntSkuMatch; }
        }
        static bool EntSkuMatch
        {
            // An empty EntSku is accepted here, but AccountEntitled also needs EntStatus "active",
            // and MeClear resets both together.
            get { return EntSku == "*" || EntSku.Length == 0 || EntSku == SKU_ID; }
        }
        /// <summary>
        /// Per-user data folder shared by the unpacked page, the WebView2 profile, the licence
        /// file, the session file, tasks and logs.
        /// </summary>
        static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TaldeNoOffice", APP_DIR);
        /// <summary>
        /// Sku and Exp hold the offline-code result (Exp in Unix seconds); Account and Token are
        /// the saved login; the Ent fields hold the entitlement row picked from the last server
        /// reply.
        /// </summary>
        static string Sku = "", Account = "", Token = "", EntStatus = "", EntExpire = "", EntLicense = "", EntSku = "";
        static long Exp = 0;
        /// <summary>
        /// ReallyExit lets FormClosing tell a real exit from the user closing the window, which
        /// only hides it; Selftest is set by the --selftest argument.
        /// </summary>
        static bool ReallyExit = false, Selftest = false;

        [STAThread]
        static void Main()
        {
            // .NET 4.x 客户端默认没启用 TLS 1.2；先把协议开起来（含 TLS 1.3）。
            // 证书校验只豁免吊销信息取不到的情况，链本身、有效期、签名仍要通过。
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; } catch { }
            // Validation succeeds when there are no errors at all, or when the only problem is
            // chain status that is revocation-unknown or offline-revocation; name mismatches and
            // any other chain flag are rejected.
            try
            {
                ServicePointManager.ServerCertificateValidationCallback = delegate(object s, X509Certificate cert,
                    X509Chain chain, SslPolicyErrors err)
                {
                    if (err == SslPolicyErrors.None) return true;
                    try
                    {
                        // Any error besides chain errors, such as a name mismatch or a missing
                        // certificate, combined or alone, fails here.
                        if (err != SslPolicyErrors.RemoteCertificateChainErrors || chain == null) return false;
                        foreach (X509ChainStatus st in chain.ChainStatus)
                            if (st.Status != X509ChainStatusFlags.NoError
                                && st.Status != X509ChainStatusFlags.RevocationStatusUnknown
                                && st.Status != X509ChainStatusFlags.OfflineRevocation)
                                return false;
                        // Every chain element was either clean or only lacked revocation data.
                        return true;
                    }
                    catch { return false; }
                };
            }
            catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Any exception that escapes Run is shown as a full stack trace in an error box
            // instead of ending the process silently.
            try { Run(); }
            catch (Exception e) { MessageBox.Show(e.ToString(), APP_NAME + " 启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        static Form MainForm; static WebView2 View;
        static NotifyIcon Tray; static Timer SchedTimer;

        /// <summary>
        /// Order matters: the licence and session are loaded before BuildWindow so the first
        /// UpdateTitle already shows the right state. MeRefresh is a blocking network call made
        /// before any window appears.
        /// </summary>
        static void Run()
        {
            try { Directory.CreateDirectory(DataDir); } catch { }
            // The unpack folder name includes APP_VER, so a new version unpacks into a fresh
            // folder instead of reusing old page files.
            string root = Path.Combine(DataDir, "app-" + APP_VER);
            // index.html is used as the marker that unpacking finished earlier; if it is missing,
            // the whole zip is extracted again over the folder.
            if (!File.Exists(Path.Combine(root, "index.html"))) Extract(root);
            LoadLicense();
            LoadSession();
            // Only an existing token triggers a server refresh; without it the Ent fields stay
            // empty.
            if (Token.Length > 0) MeRefresh();
            string[] args = Environment.GetCommandLineArgs();
            foreach (string arg in args)
            {
                if (arg == "--selftest") Selftest = true;
            }
            BuildWindow(root);
            StartScheduler();
            // --tray, the argument AutoStart writes into the Run key, starts minimized and out of
            // the taskbar while the tray icon and scheduler keep running.
            if (Array.IndexOf(args, "--tray") >= 0) { MainForm.ShowInTaskbar = false; MainForm.WindowState = FormWindowState.Minimized; }
            Application.Run(MainForm);
        }

        /// <summary>
        /// Builds the form, menus and tray synchronously; the WebView2 setup is deferred to the
        /// Shown event because it needs the window handle and async initialisation.
        /// </summary>
        static void BuildWindow(string root)
        {
            MainForm = new Form();
            MainForm.Width = 1200;
            MainForm.Height = 880;
            MainForm.MinimumSize = new Size(880, 620);
            MainForm.StartPosition = FormStartPosition.CenterScreen;
            MainForm.BackColor = Color.White;
            MainForm.Icon = LoadIcon();

            var menu = new MenuStrip();
            var acc = new ToolStripMenuItem("账号 / Account");
            acc.DropDownItems.Add(new ToolStripMenuItem("登录 / 注册…", null, delegate { ShowAccountDialog(true); }));
            // Logging out deletes auth.json and clears both the session and the entitlement
            // fields, so Licensed then depends only on an offline code.
            acc.DropDownItems.Add(new ToolStripMenuItem("退出登录", null, delegate { ClearSession(); MeClear(); UpdateTitle(); }));
            acc.DropDownItems.Add(new ToolStripSeparator());
            acc.DropDownItems.Add(new ToolStripMenuItem("输入激活码（兜底）…", null, delegate { AskForCode(false); }));
            acc.DropDownItems.Add(new ToolStripSeparator());
            // ReallyExit must be set before Close, otherwise the FormClosing handler would cancel
            // the close and hide the window instead.
            acc.DropDownItems.Add(new ToolStripMenuItem("退出 / Exit", null, delegate { ReallyExit = true; if (Tray != null) Tray.Visible = false; MainForm.Close(); }));
            menu.Items.Add(acc);
            var help = new ToolStripMenuItem("帮助 / Help");
            help.DropDownItems.Add(new ToolStripMenuItem("使用说明", null, delegate { ShowHelp(); }));
            // The website item is added only when SITE_URL is non-empty.
            if (SITE_URL.Length > 0)
                help.DropDownItems.Add(new ToolStripMenuItem("打开官网", null, delegate { OpenUrl(SITE_URL); }));
            help.DropDownItems.Add(new ToolStripMenuItem("关于 / About", null, delegate {
                MessageBox.Show(
                    APP_NAME + "  v" + APP_VER + "\n" + COMPANY + "\n" + COMPANY_FULL + "\n" + DESC + "\n\n所有处理都在本机完成，文件不出这台电脑。",
                    "关于 " + APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }));
            menu.Items.Add(help);
            MainForm.MainMenuStrip = menu;

            var host = new Panel(); host.Dock = DockStyle.Fill; host.BackColor = Color.White;
            MainForm.Controls.Add(host);
            WebView2 view = new WebView2(); view.Dock = DockStyle.Fill;
            host.Controls.Add(view);
            // The menu is added after the fill panel so WinForms docking places it at the top and
            // the fill panel takes the rest.
            MainForm.Controls.Add(menu);
            InitTray();

            // Only a user close is intercepted; closes with other reasons, such as Windows
            // shutting down or Application.Exit, go through.
            MainForm.FormClosing += delegate(object o, FormClosingEventArgs e) {
                if (!ReallyExit && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; MainForm.Hide(); ShowBalloon(APP_NAME, "已最小化到托盘，定时任务继续运行。右键托盘图标可退出。"); }
            };
            UpdateTitle();

            MainForm.Shown += async delegate
            {
                try
                {
                    // The WebView2 profile is kept under DataDir\wv2 rather than beside the
                    // executable.
                    var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(DataDir, "wv2"));
                    await view.EnsureCoreWebView2Async(env);
                    var s = view.CoreWebView2.Settings;
                    s.AreDefaultContextMenusEnabled = false;
                    s.AreDevToolsEnabled = false;
                    s.IsStatusBarEnabled = false;
                    view.CoreWebView2.NavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs a)
                    {
                        string u = a.Uri ?? "";
                        if (u.IndexOf("https://app.local/", StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            a.Cancel = true;
                            if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                                || u.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                                OpenUrl(u);
                        }
                    };
                    // Pop-ups never open a second WebView window; a non-empty target is sent to
                    // OpenUrl in the same way.
                    view.CoreWebView2.NewWindowRequested += delegate(object o, CoreWebView2NewWindowRequestedEventArgs a)
                    {
                        a.Handled = true; if (!string.IsNullOrEmpty(a.Uri)) OpenUrl(a.Uri);
                    };
                    view.CoreWebView2.SetVirtualHostNameToFolderMapping(
                        "app.local", root, CoreWebView2HostResourceAccessKind.Allow);
                    // The style is injected on every document once the DOM is ready and hides
                    // elements with those class names and the site header.
                    await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                        "document.addEventListener('DOMContentLoaded',function(){var s=document.createElement('style');s.textContent='.ad,.cta,.cps,.sitedl,header.site{display:none!important}';document.head.appendChild(s);});");
                    // JS <-> C# 桥
                    try { view.CoreWebView2.AddHostObjectToScript("host", new HostBridge()); }
                    catch (Exception ex2) { WriteLog("host bridge fail: " + ex2.Message); }
                    // View is assigned only after setup, so CheckTasks and RunSelftest return
                    // early until then.
                    View = view;
                    // In self-test mode each finished navigation waits 2.5 seconds to let the page
                    // script initialise, then runs RunSelftest; the timer stops itself after one
                    // tick.
                    view.CoreWebView2.NavigationCompleted += delegate {
                        if (!Selftest) return; Timer st = new Timer(); st.Interval = 2500;
                        st.Tick += delegate { st.Stop(); RunSelftest(); }; st.Start();
                    };
                    view.CoreWebView2.Navigate("https://app.local/index.html");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("WebView2 初始化失败：\r\n" + ex.Message +
                        "\r\n\r\n请先安装 Microsoft Edge WebView2 运行时（Win11 自带，Win10 多数已预装）。",
                        APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
        }

        // ------------------- 日常任务引擎（应用内 / 托盘常驻）
        static string TasksFile { get { return Path.Combine(DataDir, "tasks.json"); } }
        /// <summary>
        /// Shared by the scheduler, the self-test, the bridge's write failures and the page's Log
        /// calls; every entry is appended as a timestamped UTF-8 line.
        /// </summary>
        static string LogFile { get { return Path.Combine(DataDir, "schedule.log"); } }

        static void WriteLog(string s)
        {
            try { File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + "\r\n", Encoding.UTF8); }
            catch { }
        }

        /// <summary>
        /// Escapes only backslash and double quote so a value can be placed inside a JSON string
        /// literal; control characters such as line breaks pass through unchanged.
        /// </summary>
        static string Esc(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Adds or removes this app's value under the per-user Run key; the stored command quotes
        /// the executable path and adds --tray so logon starts hidden.
        /// </summary>
        static void AutoStart(bool on)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    // A missing Run key is left alone rather than created.
                    if (k == null) return;
                    string val = "TaldeNo_pdfbox";
                    if (on) k.SetValue(val, "\"" + Application.ExecutablePath + "\" --tray");
                    else k.DeleteValue(val, false);
                }
            }
            catch { }
        }

        static void InitTray()
        {
            try
            {
                Tray = new NotifyIcon();
                // Falls back to the stock application icon when the embedded app.ico cannot be
                // loaded, because a NotifyIcon without an icon is not shown.
                Tray.Icon = LoadIcon() ?? SystemIcons.Application;
                Tray.Text = APP_NAME;
                Tray.Visible = true;
                ContextMenuStrip cm = new ContextMenuStrip();
                cm.Items.Add("打开主界面", null, delegate { ShowMain(); });
                cm.Items.Add(new ToolStripSeparator());
                // Application.Exit ends the message loop, and ReallyExit is set first so the
                // closing handler does not cancel it.
                cm.Items.Add("退出（定时任务停止）", null, delegate {
                    ReallyExit = true;
                    if (Tray != null) Tray.Visible = false;
                    Application.Exit();
                });
                Tray.ContextMenuStrip = cm;
                Tray.DoubleClick += delegate { ShowMain(); };
                Tray.BalloonTipTitle = APP_NAME;
            }
            catch { }
        }

        /// <summary>
        /// Undoes both the hide-to-tray and the --tray minimize: Show makes the form visible, then
        /// Normal restores its size.
        /// </summary>
        static void ShowMain()
        {
            if (MainForm == null) return;
            MainForm.Show();
            MainForm.WindowState = FormWindowState.Normal;
            MainForm.Activate();
        }

        /// <summary>
        /// Null title or text fall back to the app name and an empty string; the balloon is
        /// requested for 4000 ms.
        /// </summary>
        static void ShowBalloon(string title, string msg)
        {
            try
            {
                if (Tray == null) return;
                Tray.BalloonTipTitle = title == null ? APP_NAME : title;
                Tray.BalloonTipText = msg == null ? "" : msg;
                Tray.ShowBalloonTip(4000);
            }
            catch { }
        }

        /// <summary>
        /// The timer runs on the UI thread, so CheckTasks can call into WebView2 directly; the
        /// immediate call checks tasks without waiting a full minute.
        /// </summary>
        static void StartScheduler()
        {
            try
            {
                SchedTimer = new Timer(); SchedTimer.Interval = 60000;
                SchedTimer.Tick += delegate { CheckTasks(); };
                SchedTimer.Start();
                CheckTasks();
            }
            catch { }
        }

        /// <summary>
        /// Reads the first "key":"value" string pair by plain text search with no JSON parsing; a
        /// backslash makes the next character literal, so \" is kept as a quote, and the value ends
        /// at the first unescaped quote. Example: Field("{\"id\":\"a\\\"b\"}", "id") returns a"b.
        /// The pattern allows no spaces around the colon, and a missing key returns "".
        /// </summary>
        static string Field(string obj, string key)
        {
            string pat = "\"" + key + "\":\"";
            int i = obj.IndexOf(pat, StringComparison.Ordinal);
            if (i < 0) return "";
            i += pat.Length;
            StringBuilder sb = new StringBuilder();
            // Running off the end of the text without a closing quote returns whatever was
            // collected so far.
            for (; i < obj.Length && obj[i] != '"'; i++)
            {
                if (obj[i] == '\\' && i + 1 < obj.Length) i++;
                sb.Append(obj[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Runs once a minute. Each task is read as the text from one '{' to the next '}', so task
        /// objects must be flat, with no nested braces. A task fires when it has an id, contains
        /// "enabled":true exactly, its "time" is at or before the current HH:mm, and its lastDate
        /// is not today.
        /// </summary>
        static void CheckTasks()
        {
            try
            {
                // Returns early until the Shown handler has finished WebView2 setup and assigned
                // View.
                if (View == null || View.CoreWebView2 == null) return;
                if (!File.Exists(TasksFile)) return;
                string body = File.ReadAllText(TasksFile, Encoding.UTF8);
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                string now = DateTime.Now.ToString("HH:mm");
                string rest = body;
                while (true)
                {
                    int bs = rest.IndexOf('{');
                    if (bs < 0) break;
                    int be = rest.IndexOf('}', bs);
                    if (be < 0) break;
                    string obj = rest.Substring(bs, be - bs + 1);
                    rest = rest.Substring(be + 1);
                    string id = Field(obj, "id");
                    if (id.Length == 0) continue;
                    if (obj.IndexOf("\"enabled\":true", StringComparison.Ordinal) < 0) continue;
                    string time = Field(obj, "time");
                    if (time.Length < 4) continue;
                    // Compared as plain strings, so times must be zero-padded HH:mm: with now
                    // "09:05", a task at "09:00" fires and one at "09:30" waits.
                    if (string.CompareOrdinal(now, time) < 0) continue;
                    string last = Field(obj, "lastDate");
                    // Once tasks.json records today's date for a task, it stops firing for the
                    // rest of the day.
                    if (last == today) continue;
                    // Keeps the minute ticks from firing the same task again before lastDate has
                    // been saved; only the most recent id+date key is remembered.
                    if (LastTrigger == id + today) continue;
                    LastTrigger = id + today;
                    WriteLog("trigger " + id + " at " + now);
                    // Single quotes are removed from the id because it is placed inside a
                    // single-quoted script string; the call does nothing if the page has not
                    // defined __runScheduled.
                    View.CoreWebView2.ExecuteScriptAsync("window.__runScheduled && window.__runScheduled('" + id.Replace("'", "") + "');");
                }
            }
            catch (Exception ex)
            {
                WriteLog("sched fail: " + ex.Message);
            }
        }
        /// <summary>
        /// Holds the id plus date of the task last sent to the page, compared in CheckTasks.
        /// </summary>
        static string LastTrigger = "";

        /// <summary>
        /// The first script reports whether the chrome.webview bridge, its host object and
        /// __selftest exist, and logs that result; the second starts the page's self-test with an
        /// output folder. The app then exits on its own after 12 seconds.
        /// </summary>
        static void RunSelftest()
        {
            try
            {
                if (View != null && View.CoreWebView2 != null)
                {
                    string st = Path.Combine(DataDir, "selftest");
                    // Backslashes are doubled because the path is placed inside a single-quoted
                    // JavaScript string literal.
                    st = st.Replace("\\", "\\\\");
                    View.CoreWebView2.ExecuteScriptAsync(
                        "(function(){try{return JSON.stringify({cw:typeof chrome.webview,ho:(chrome.webview&&chrome.webview.hostObjects)?1:0,host:(chrome.webview&&chrome.webview.hostObjects&&chrome.webview.hostObjects.host)?1:0,fn:typeof window.__selftest});}catch(e){return 'ERR '+e.message}})()")
                        .ContinueWith(delegate(System.Threading.Tasks.Task<string> tt) { WriteLog("probe " + (tt.Result ?? "null")); });
                    View.CoreWebView2.ExecuteScriptAsync("window.__selftest && window.__selftest('" + st + "')");
                }
                Timer t = new Timer(); t.Interval = 12000;
                t.Tick += delegate { t.Stop(); WriteLog("SELFTEST END"); ReallyExit = true; if (Tray != null) Tray.Visible = false; Application.Exit(); };
                t.Start();
            }
            catch { }
        }

        static Icon LoadIcon()
        {
            try
            {
                // Reads the icon from the manifest resource named exactly "app.ico"; any failure
                // returns null and callers choose their own fallback.
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico");
                if (s != null) return new Icon(s);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Only absolute http, https and mailto URIs are passed to the shell; anything else, or a
        /// string that cannot be parsed, is ignored without a message.
        /// </summary>
        static void OpenUrl(string url)
        {
            try
            {
                Uri u;
                if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return;
                if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeMailto) return;
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// An offline-code expiry takes precedence over the account expiry in the title; a
        /// logged-in but unentitled account shows its raw EntStatus.
        /// </summary>
        static void UpdateTitle()
        {
            if (MainForm == null) return;
            if (Licensed)
            {
                string exp = Exp > 0 ? FmtDate(Exp) : EntExpire;
                MainForm.Text = APP_NAME + (exp.Length > 0 ? " — 已开通（" + exp + "）" : " — 已开通");
            }
            else if (Account.Length > 0)
                MainForm.Text = APP_NAME + " — 免费版（" + EntStatus + "）";
            else
                MainForm.Text = APP_NAME + " — 免费版（专业功能需登录）";
        }

        static void ShowHelp()
        {
            MessageBox.Show(
                "现阶段注册账号即可免费使用全部功能；登录后软件内显示授权状态与注册码。\n" +
                "\n登录方式：菜单「账号 → 登录 / 注册」，输入账号密码；首次使用选「注册并登录」。\n" +
                "授权与账号绑定，可换机重装；离线激活码作为兜底方式保留。\n" +
                "所有处理都在本机完成，不联网、不上传文件。",
                "使用说明", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ------------------- 本机注册码
        internal static string DeviceCode()
        {
            // Builds a short per-machine, per-product code: SHA-256 over the Windows MachineGuid
            // (or the computer name if that is unreadable), APP_DIR and a fixed suffix. The first
            // 6 hash bytes become 12 uppercase hex digits in groups of four, such as
            // ABCD-EF01-2345. The same code is sent at login, matched against EXEC1 bindings and
            // reported to the page.
            try
            {
                string mg = "";
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Cryptography", false))
                    if (k != null) mg = ((string)k.GetValue("MachineGuid")) ?? "";
                // Without a MachineGuid the computer name is used, so the code then changes if the
                // machine is renamed.
                if (mg.Length == 0) mg = Environment.MachineName;
                byte[] h;
                using (SHA256 s = SHA256.Create())
                    h = s.ComputeHash(Encoding.UTF8.GetBytes(mg + "|" + APP_DIR + "|rallator"));
                string hx = BitConverter.ToString(h, 0, 6).Replace("-", "").ToUpperInvariant();
                return hx.Substring(0, 4) + "-" + hx.Substring(4, 4) + "-" + hx.Substring(8, 4);
            }
            catch { return "UNKNOWN-DEVICE"; }
        }

        // ------------------- EXEC1 授权码（本地兜底验签：HMAC-SHA256 前 8 字节）
        // 码格式：  EXEC1.<uribase64(payload)>.<hex 16 字符>
        // payload:  v1|<sku>|<*|绑定注册码>|<到期 YYYY-MM-DD>
        static bool VerifyExec1(string code, out string err)
        {
            // EXEC1 check: base64url-decode the payload, compute HMAC-SHA256 over the decoded
            // text, and compare the first 8 bytes as 16 hex digits with the third part, ignoring
            // case. Then check the fields in order: version, expiry, device binding and product.
            // Only on success are Sku and Exp set.
            err = "";
            try
            {
                string[] p = code.Split('.');
                if (p.Length != 3) { err = "格式不对，应为 EXEC1.载荷.签名"; return false; }
                // Restores standard base64 from the URL-safe alphabet and pads to a multiple of 4
                // before decoding.
                string b = p[1].Replace('-', '+').Replace('_', '/');
                while (b.Length % 4 != 0) b += "=";
                string text = Encoding.UTF8.GetString(Convert.FromBase64String(b));
                byte[] key = Encoding.UTF8.GetBytes(LIC_KEY);
                HMACSHA256 h = new HMACSHA256(key);
                byte[] h0; try { h0 = h.ComputeHash(Encoding.UTF8.GetBytes(text)); } finally { if (h != null) ((IDisposable)h).Dispose(); }
                // Keeps 8 of the 32 HMAC bytes, for example bytes 0x1A 0x2B ... becoming
                // "1a2b...", 16 lowercase hex characters.
                string sig = BitConverter.ToString(h0, 0, 8).Replace("-", "").ToLowerInvariant();
                if (sig != p[2].ToLowerInvariant()) { err = "签名不符（码被改过）"; return false; }
                string[] f = text.Split('|');
                if (f.Length != 4 || f[0] != "v1") { err = "载荷异常"; return false; }
                string sku = f[1], bind = f[2], expS = f[3];
                DateTime ex;
                // The date is read with the current culture and extended to 23:59:59 local time,
                // so a code stays valid through its whole last day.
                if (DateTime.TryParse(expS + " 23:59:59", out ex) == false) { err = "到期日无法解析"; return false; }
                if (ex < DateTime.Now) { err = "这枚码已过期（" + expS + "）"; return false; }
                // "*" binds to any machine; otherwise dashes and case are ignored, so
                // "abcd-ef01-2345" matches ABCD-EF01-2345.
                if (bind != "*" && bind.Replace("-", "").ToUpperInvariant() !=
                    DeviceCode().Replace("-", "").ToUpperInvariant())
                { err = "这枚码绑定的是 " + bind + "，与本机 " + DeviceCode() + " 不符"; return false; }
                // Besides an exact match or "*", any sku that starts with SKU_ID is accepted; for
                // example "pdfbox-pro" passes for this product.
                if (SKU_ID.Length > 0 && sku != "*" && sku != SKU_ID && sku.StartsWith(SKU_ID) == false)
                { err = "这枚码对应的是「" + sku + "」，不适配当前产品"; return false; }
                // Exp is stored as Unix seconds of the local end-of-day converted to UTC, the same
                // unit Verify uses for TLK1 codes, so FmtDate shows both the same way.
                Sku = sku; double epoch = (ex.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                Exp = (long)epoch;
                return true;
            }
            catch (Exception e) { err = "解析失败：" + e.Message; return false; }
        }

        static string LicensePath { get { return Path.Combine(DataDir, "license.txt"); } }
        static string AuthPath { get { return Path.Combine(DataDir, "auth.json"); } }

        // ------------------- 账号 / 会话
        static string SafeRead(string path)
        {
            // Returns the trimmed text, or "" when the file is missing or cannot be read, so
            // callers test only for length.
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Restores the account name and token written by SaveSession; a missing or empty auth.json
        /// leaves both empty, so no server refresh follows.
        /// </summary>
        static void LoadSession()
        {
            try
            {
                string raw = SafeRead(AuthPath);
                if (raw.Length == 0) return;
                Account = Field(raw, "account");
                Token = Field(raw, "token");
            }
            catch { }
        }

        static void SaveSession()
        {
            // Writes the file by hand with Esc so values containing quotes or backslashes still
            // read back through Field.
            try { File.WriteAllText(AuthPath, "{\"account\":\"" + Esc(Account) + "\",\"token\":\"" + Esc(Token) + "\"}", Encoding.UTF8); }
            catch { }
        }

        static void ClearSession()
        {
            try { File.Delete(AuthPath); } catch { }
            Account = ""; Token = "";
        }

        static void MeClear()
        {
            EntSku = ""; EntStatus = ""; EntExpire = ""; EntLicense = "";
        }

        // /me 返回里只读与本品相关的授权行
        //   {"sku":"*","status":"active","source":"order","expire":"2027-05-14","license":"..."}
        static string HttpGetStatic(string url)
        {
            // Never throws: any failure comes back as a JSON-like reply with "ok": false and the
            // error text in msg, so callers only test the ok marker and can show msg through
            // Field.
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers.Add("User-Agent", "TaldeNoOffice/1.0");
                    return wc.DownloadString(url);
                }
            }
            catch (Exception ex) { return "{\"ok\": false, \"msg\": \"" + Esc(ex.Message) + "\"}"; }
        }

        /// <summary>
        /// Same failure contract as HttpGetStatic; a null body is sent as "{}".
        /// </summary>
        static string HttpPostStatic(string url, string body)
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers.Add("Content-Type", "application/json");
                    return wc.UploadString(url, "POST", body == null ? "{}" : body);
                }
            }
            catch (Exception ex) { return "{\"ok\": false, \"msg\": \"" + Esc(ex.Message) + "\"}"; }
        }

        /// <summary>
        /// Finds every brace-free {...} fragment in the reply and keeps only rows whose sku is "*"
        /// or this product. The first active row wins; if none is active, the last applicable row
        /// stays in the Ent fields, which keeps AccountEntitled false. MeClear runs first so rows
        /// from an earlier reply never carry over.
        /// </summary>
        static void ParseEntitlements(string json)
        {
            MeClear();
            Regex objs = new Regex(@"\{[^{}]*\}");
            foreach (Match mt in objs.Matches(json))
            {
                string obj = mt.Value;
                string sku = Field(obj, "sku");
                if (sku.Length == 0) continue;
                bool applies = sku == "*" || SKU_ID.Length == 0 || sku == SKU_ID;
                if (!applies) continue;
                EntSku = sku;
                EntStatus = Field(obj, "status");
                EntExpire = Field(obj, "expire");
                EntLicense = Field(obj, "license");
                if (EntStatus == "active") break;
            }
        }

        // 用 Token 拉一次 /me；返回是否有可用授权
        static bool MeRefresh()
        {
            // Returns false without a network call when no token is saved.
            if (Token.Length == 0) return false;
            try
            {
                string raw = HttpGetStatic(API_BASE + "/api/accounts/me?token=" + Uri.EscapeDataString(Token));
                // Both spellings of the ok marker are accepted because Field-style text matching
                // cannot tolerate spacing differences.
                if (raw.Contains("\"ok\": true") == false && raw.Contains("\"ok\":true") == false) return false;
                Account = Field(raw, "account");
                ParseEntitlements(raw);
                // The session is rewritten because the reply may carry an updated account name.
                SaveSession();
                return AccountEntitled;
            }
            catch { return false; }
        }

        /// <summary>
        /// Sends the account, password and device code as one JSON body; when registerFirst is set,
        /// the same body goes to register before login. The result is whether the account is
        /// entitled, not whether login succeeded: a successful login without an active entitlement
        /// still saves the session and returns false.
        /// </summary>
        static bool DoLogin(string account, string password, bool registerFirst)
        {
            try
            {
                string device = DeviceCode();
                string body = "{\"account\":\"" + Esc(account) + "\",\"password\":\"" + Esc(password)
                    + "\",\"device\":\"" + Esc(device) + "\"}";
                if (registerFirst)
                {
                    string r = HttpPostStatic(API_BASE + "/api/accounts/register", body);
                    if (r.Contains("\"ok\": true") == false && r.Contains("\"ok\":true") == false)
                    {
                        string msg = Field(r, "msg"); if (msg.Length == 0) msg = "注册失败";
                        MessageBox.Show(msg, "注册失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                }
                string raw = HttpPostStatic(API_BASE + "/api/accounts/login", body);
                if (raw.Contains("\"ok\": true") == false && raw.Contains("\"ok\":true") == false)
                {
                    string msg2 = Field(raw, "msg"); if (msg2.Length == 0) msg2 = "账号或密码错误";
                    MessageBox.Show(msg2, "登录失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                Account = Field(raw, "account");
                Token = Field(raw, "token");
                ParseEntitlements(raw);
                SaveSession();
                UpdateTitle();
                return AccountEntitled;
            }
            catch (Exception ex)
            {
                MessageBox.Show("网络请求失败：" + ex.Message, "登录失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Modal login dialog; the form is disposed after it closes, and the title is refreshed
        /// whether the user logged in or cancelled.
        /// </summary>
        static void ShowAccountDialog(bool fromMenu)
        {
            using (Form f = new Form())
            {
                f.Text = "登录 / 注册 · " + APP_NAME;
                f.Width = 520; f.Height = 300; f.StartPosition = FormStartPosition.CenterScreen;
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false;
                Label info = new Label();
                info.Left = 16; info.Top = 14; info.Width = 470; info.Height = 44;
                info.Text = (Account.Length > 0
                    ? ("当前账号：" + Account + "\n登录后拉取本机授权；现阶段免费使用，后续政策以公司公告为准。")
                    : "输入账号与密码；首次使用点「注册并登录」。免费功能不用登录，专业功能才需要。授权与账号绑定，可换机重装。");
                Label l1 = new Label(); l1.Left = 16; l1.Top = 66; l1.Text = "账号"; l1.Width = 80;
                TextBox ta = new TextBox(); ta.Left = 100; ta.Top = 62; ta.Width = 370;
                if (Account.Length > 0) ta.Text = Account;
                Label l2 = new Label(); l2.Left = 16; l2.Top = 102; l2.Text = "密码"; l2.Width = 80;
                TextBox tp = new TextBox(); tp.Left = 100; tp.Top = 98; tp.Width = 370; tp.PasswordChar = '•';
                Button bLogin = new Button(); bLogin.Text = "登录"; bLogin.Left = 250; bLogin.Top = 150; bLogin.Width = 105; bLogin.Height = 32;
                Button bReg = new Button(); bReg.Text = "注册并登录"; bReg.Left = 365; bReg.Top = 150; bReg.Width = 105; bReg.Height = 32;
                Button bCancel = new Button(); bCancel.Text = "取消"; bCancel.Left = 16; bCancel.Top = 150; bCancel.Width = 80; bCancel.Height = 32;
                bCancel.DialogResult = DialogResult.Cancel;
                Action<bool> run = delegate(bool reg)
                {
                    string a = (ta.Text ?? "").Trim(), p = (tp.Text ?? "");
                    // Checked locally before any request: the account must be non-empty after
                    // trimming, and the password must have at least 6 characters.
                    if (a.Length == 0 || p.Length < 6)
                    {
                        MessageBox.Show("账号不能为空，密码至少 6 位。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // The dialog closes only when DoLogin reports an entitlement; if login works
                    // but no entitlement is found, the dialog stays open.
                    if (DoLogin(a, p, reg))
                    {
                        MessageBox.Show("登录成功，授权状态："
                            + (EntStatus.Length > 0 ? EntStatus : "已开通")
                            + (EntExpire.Length > 0 ? "（" + EntExpire + "）" : ""),
                            "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        f.DialogResult = DialogResult.OK; f.Close();
                    }
                };
                bLogin.Click += delegate { run(false); };
                bReg.Click += delegate { run(true); };
                Button fg = new Button(); fg.Text = "忘记口令？"; fg.Left = 100; fg.Top = 150;
                fg.Width = 110; fg.Height = 32; fg.FlatStyle = FlatStyle.Flat; fg.ForeColor = Color.FromArgb(0xAA, 0x6E, 0x14);
                fg.Click += delegate {
                    // Opens the reset page under the licensing base through the shell directly
                    // rather than through OpenUrl.
                    try { Process.Start(API_BASE.TrimEnd('/') + "/pub/reset.html"); } catch { }
                };
                f.Controls.AddRange(new Control[] { info, l1, ta, l2, tp, bLogin, bReg, bCancel, fg });
                f.AcceptButton = bLogin; f.CancelButton = bCancel;
                f.ShowDialog();
            }
            UpdateTitle();
        }

        /// <summary>
        /// Verifies the code saved in license.txt; on success Verify fills Sku and Exp as a side
        /// effect. A failed check overwrites license_error.log with the latest reason instead of
        /// appending.
        /// </summary>
        static bool LoadLicense()
        {
            try
            {
                if (File.Exists(LicensePath) == false) return false;
                string code = File.ReadAllText(LicensePath).Trim();
                if (code.Length == 0) return false;
                string err;
                bool ok = Verify(code, out err);
                if (ok == false)
                    try { File.WriteAllText(Path.Combine(DataDir, "license_error.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + err + Environment.NewLine); } catch { }
                return ok;
            }
            catch { return false; }
        }

        static bool AskForCode(bool force)
        {
            // Clears the offline state and reloads it from license.txt, so the dialog starts from
            // what is stored on disk.
            Sku = ""; Exp = 0; LoadLicense();
            using (Form f = new Form())
            {
                f.Text = "输入激活码 · " + APP_NAME;
                f.Width = 660; f.Height = 320; f.StartPosition = FormStartPosition.CenterScreen;
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false;
                Label info = new Label();
                info.Text = "粘贴后台发放的激活码（EXEC1. 或 TLK1. 开头）；一般用「账号 → 登录 / 注册」即可。";
                info.Left = 16; info.Top = 14; info.Width = 610; info.Height = 34;
                TextBox box = new TextBox();
                box.Left = 16; box.Top = 50; box.Width = 610; box.Height = 140;
                box.Multiline = true; box.ScrollBars = ScrollBars.Vertical; box.Font = new Font("Consolas", 9);
                Button ok = new Button(); ok.Text = "激活"; ok.Left = 420; ok.Top = 210; ok.Width = 100; ok.Height = 32;
                Button cancel = new Button(); cancel.Text = (force ? "退出" : "取消"); cancel.Left = 526; cancel.Top = 210; cancel.Width = 100; cancel.Height = 32;
                cancel.DialogResult = DialogResult.Cancel;
                ok.Click += delegate
                {
                    // Line breaks and spaces are removed so a code pasted across several lines
                    // still verifies.
                    string code = (box.Text ?? "").Replace("\r", "").Replace("\n", "").Replace(" ", "").Trim();
                    string err;
                    if (!Verify(code, out err))
                    {
                        MessageBox.Show("激活码无效：" + err, "激活失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // The code has already verified, so Sku and Exp stay set for this run even if
                    // saving fails.
                    try { File.WriteAllText(LicensePath, code); }
                    catch (Exception ex) { MessageBox.Show("码有效但写入失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                    MessageBox.Show("激活成功。\n产品：" + APP_NAME + "\n到期：" + FmtDate(Exp), "激活成功",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    f.DialogResult = DialogResult.OK; f.Close();
                };
                f.Controls.Add(info); f.Controls.Add(box); f.Controls.Add(ok); f.Controls.Add(cancel);
                f.AcceptButton = ok; f.CancelButton = cancel;
                DialogResult res = f.ShowDialog();
                // On cancel or close, the offline state is rebuilt from license.txt so the result
                // matches what is stored on disk.
                if (res != DialogResult.OK) { Sku = ""; Exp = 0; LoadLicense(); }
            }
            UpdateTitle();
            return Sku.Length > 0;
        }

        // ------------------- 激活码验签（TLK1.payload.sign / EXEC1.payload.hex）
        static bool Verify(string code, out string err)
        {
            // Routes EXEC1 codes to VerifyExec1; everything else must be TLK1.payload.signature.
            // The ECDSA signature is checked over the still-encoded payload text, the part between
            // the dots, before that text is decoded as JSON for sku and exp. On success Sku and
            // Exp are set; every failure returns false with a reason in err.
            err = "";
            try
            {
                code = (code ?? "").Trim();
                if (code.StartsWith("EXEC1.")) return VerifyExec1(code, out err);
                string[] parts = code.Split('.');
                if (parts.Length != 3 || parts[0] != "TLK1") { err = "格式不对，应为 TLK1.载荷.签名"; return false; }
                byte[] payload = Encoding.UTF8.GetBytes(parts[1]);
                byte[] sig = B64u(parts[2]);
                // A P-256 signature here is the raw r and s values of 32 bytes each, 64 in total,
                // not a DER structure.
                if (sig.Length != 64) { err = "签名长度异常（应为 64 字节）"; return false; }

                // 用 BCrypt blob 导入 P-256 公钥
                MemoryStream blob = new MemoryStream();
                // CNG public-key blob layout: a 4-byte magic, a 4-byte key length of 32, then the
                // 32-byte X and Y coordinates taken from PUB_X and PUB_Y.
                BinaryWriter bw = new BinaryWriter(blob);
                bw.Write(0x314B4345);         // 魔数 "ECK1"
                bw.Write(32);                 // cbKey
                bw.Write(B64u(PUB_X));
                bw.Write(B64u(PUB_Y));
                bw.Flush();

                // The ECDsaCng object is disposed in the finally block below whether or not the
                // signature check passes.
                ECDsaCng ecdsa = new ECDsaCng(CngKey.Import(blob.ToArray(),
                    CngKeyBlobFormat.EccPublicBlob));
                try
                {
                    if (ecdsa.VerifyData(payload, sig) == false)
                    {
                        err = "签名校验失败（码被改过，或不是官方发出的码）";
                        return false;
                    }
                }
                finally { if (ecdsa != null) ((IDisposable)ecdsa).Dispose(); }
                string json = Encoding.UTF8.GetString(B64u(parts[1]));
                string sku = StrField(json, "sku");
                // exp must be an integer of Unix seconds written as "exp":123 with no space after
                // the colon; anything else leaves exp at 0 and the code is rejected.
                long exp = 0; long.TryParse(NumField(json, "exp"), out exp);
                if (exp <= 0) { err = "码里没有到期时间"; return false; }
                if (exp < Now()) { err = "这枚码已过期（" + FmtDate(exp) + "）"; return false; }
                // Unlike EXEC1, a TLK1 sku must be "*" or match SKU_ID exactly; prefixes are not
                // accepted.
                if (sku != "*" && sku != SKU_ID)
                { err = "这枚码对应的是「" + (sku.Length > 0 ? sku : "未知产品") + "」，不适配当前产品"; return false; }
                Sku = sku; Exp = exp; return true;
            }
            catch (Exception e) { err = "解析失败：" + e.Message; return false; }
        }

        // ------------------- 免费版：每日额度（遗留接口，当前阶段全部放开）
        static string TrialPath { get { return Path.Combine(DataDir, "trial.txt"); } }

        /// <summary>
        /// The file holds "yyyy-MM-dd=N"; a date other than today, a malformed file or a missing
        /// file all count as 0, so the count starts again each day.
        /// </summary>
        static int TrialCountToday()
        {
            try
            {
                if (File.Exists(TrialPath) == false) return 0;
                string[] p = File.ReadAllText(TrialPath).Trim().Split('=');
                if (p.Length != 2 || p[0] != DateTime.Now.ToString("yyyy-MM-dd")) return 0;
                int n = 0; int.TryParse(p[1], out n); return n;
            }
            catch { return 0; }
        }

        static void BumpTrial()
        {
            // Stores today's date with the count plus one, replacing any earlier day's line.
            try { File.WriteAllText(TrialPath, DateTime.Now.ToString("yyyy-MM-dd") + "=" + (TrialCountToday() + 1)); } catch { }
        }

        // ------------------- 小工具
        static long Now()
        {
            // Current time as whole Unix seconds in UTC, the unit used by TLK1 exp and Exp.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
        static string FmtDate(long utcSec)
        {
            // Turns Unix seconds into a local calendar date; for example 0 gives 1970-01-01 or
            // 1969-12-31, depending on the local time zone.
            DateTime d = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(utcSec);
            return d.ToLocalTime().ToString("yyyy-MM-dd");
        }
        static byte[] B64u(string s)
        {
            // Base64url to bytes: swap the URL-safe characters back and restore padding, so "AQ"
            // becomes "AQ=="; a length leaving remainder 1 is invalid and makes FromBase64String
            // throw, which Verify reports as a parse failure.
            s = s.Replace('-', '+').Replace('_', '/');
            int m = s.Length % 4; if (m == 2) s += "=="; else if (m == 3) s += "=";
            return Convert.FromBase64String(s);
        }
        // 只认 payload 本身带的 sku 字段（exp 是数字）
        static string StrField(string json, string name)
        {
            // Unlike Field, no escapes are handled: the value is the text up to the next double
            // quote, and a missing closing quote gives "".
            string key = "\"" + name + "\":\"";
            int i = json.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) return "";
            i += key.Length;
            int j = json.IndexOf('"', i);
            return j < 0 ? "" : json.Substring(i, j - i);
        }
        static string NumField(string json, string name)
        {
            // Collects digits and minus signs right after the colon; whitespace or a quoted number
            // stops it at once and gives "".
            string key = "\"" + name + "\":";
            int i = json.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) return "";
            i += key.Length;
            StringBuilder sb = new StringBuilder();
            for (; i < json.Length && (char.IsDigit(json[i]) || json[i] == '-'); i++) sb.Append(json[i]);
            return sb.ToString();
        }

        /// <summary>
        /// Unpacks every file entry of the embedded app.zip under root, creating subfolders as
        /// needed and overwriting existing files; directory entries, which end in '/', are skipped.
        /// </summary>
        static void Extract(string root)
        {
            Directory.CreateDirectory(root);
            using (Stream rs = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.zip"))
            {
                if (rs == null) throw new IOException("内置资源 app.zip 缺失");
                using (ZipArchive za = new ZipArchive(rs, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry e in za.Entries)
                    {
                        if (e.FullName.EndsWith("/")) continue;
                        // Zip entry names always use '/', so they are converted to the local
                        // separator before being joined to root.
                        string dest = Path.Combine(root, e.FullName.Replace('/', Path.DirectorySeparatorChar));
                        string dir = Path.GetDirectoryName(dest); if (dir != null) Directory.CreateDirectory(dir);
                        using (Stream s = e.Open()) using (FileStream f = File.Create(dest)) s.CopyTo(f);
                    }
                }
            }
        }

        // 给 JS 提供的宿主桥
        [ComVisible(true)]
        public class HostBridge
        {
            /// <summary>
            /// ComVisible is required for WebView2 to expose this object to script as
            /// chrome.webview.hostObjects.host. The page's task list is stored as raw JSON text,
            /// and a missing or unreadable tasks.json is reported as an empty array.
            /// </summary>
            public string Tasks() { try { return File.Exists(TasksFile) ? File.ReadAllText(TasksFile, Encoding.UTF8) : "[]"; } catch { return "[]"; } }
            public void SaveTasks(string json) { try { File.WriteAllText(TasksFile, json, Encoding.UTF8); } catch { } }

            // ---- 文件系统桥
            public string PickFolder(string title)
            {
                // Returns the chosen folder path, or "" when the dialog is cancelled or fails.
                try { using (FolderBrowserDialog d = new FolderBrowserDialog()) { d.Description = string.IsNullOrEmpty(title) ? "选择文件夹" : title; d.ShowNewFolderButton = true; return d.ShowDialog() == DialogResult.OK ? d.SelectedPath : ""; } }
                catch { return ""; }
            }
            // 列出文件夹里的指定后缀文件（后缀逗号分隔，如 .pdf,.jpg），超过 200 个即截断
            public string ListFiles(string dir, string exts)
            {
                // Lists only the top level of dir. Extensions are matched case-insensitively after
                // trimming, so ".PDF, .jpg" accepts x.pdf and y.JPG, and an empty filter accepts
                // every file. Each entry carries name, size in bytes, last-write time in Unix
                // milliseconds and full path. On an error the entries collected so far are still
                // closed with ']'.
                StringBuilder sb = new StringBuilder("[");
                try
                {
                    string[] allow = (exts ?? "").ToLowerInvariant().Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
                    DirectoryInfo d = new DirectoryInfo(dir);
                    int n = 0;
                    foreach (FileInfo f in d.GetFiles())
                    {
                        string e = f.Extension.ToLowerInvariant();
                        bool ok = allow.Length == 0;
                        foreach (string a in allow) if (a.Trim() == e) { ok = true; break; }
                        if (!ok) continue;
                        // The comma goes before every entry except the first, and the
                        // post-increment makes n the number of entries written.
                        if (n++ > 0) sb.Append(',');
                        sb.Append("{\"name\":\"").Append(Esc(f.Name)).Append("\",\"size\":").Append(f.Length)
                          .Append(",\"mtime\":").Append((long)(f.LastWriteTimeUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds)
                          .Append(",\"path\":\"").Append(Esc(f.FullName)).Append("\"}");
                        // Stops after the 200th matching entry.
                        if (n >= 200) break;
                    }
                }
                catch { }
                sb.Append(']');
                return sb.ToString();
            }
            // 读文件为 base64
            public string ReadB64(string path)
            {
                // Returns the whole file as base64, or "" on any failure, so an empty file and a
                // failed read look the same to the page.
                try { return Convert.ToBase64String(File.ReadAllBytes(path)); }
                catch { return ""; }
            }
            // 写 base64 到文件，同名则加时间后缀，返回实际写入的完整路径
            public string WriteB64(string dir, string name, string b64)
            {
                // Creates dir if needed. Characters that are invalid in file names, including path
                // separators, become '_', so the output stays inside dir. An existing name gets a
                // time-of-day suffix before the extension: "a.pdf" at 14:03:09 becomes
                // "a_140309.pdf". Returns the final path, or "" after logging the error.
                try
                {
                    Directory.CreateDirectory(dir);
                    string safe = name ?? "output";
                    foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
                    string full = Path.Combine(dir, safe);
                    if (File.Exists(full)) full = Path.Combine(dir, Path.GetFileNameWithoutExtension(safe) + "_" + DateTime.Now.ToString("HHmmss") + Path.GetExtension(safe));
                    File.WriteAllBytes(full, Convert.FromBase64String(b64));
                    return full;
                }
                catch (Exception ex) { WriteLog("write fail: " + ex.Message); return ""; }
            }

            public string DeviceId()
            {
                return DeviceCode();
            }

            // 安全线程打开账号对话框（WebView2 的 JS 回调通常在非 UI 线程）
            public void OpenAccount()
            {
                try
                {
                    // Script calls may arrive off the UI thread, so the dialog is posted to the
                    // form's thread; BeginInvoke returns at once without waiting for the dialog.
                    if (MainForm != null && MainForm.InvokeRequired)
                        MainForm.BeginInvoke((Action)delegate { ShowAccountDialog(true); });
                    else
                        ShowAccountDialog(true);
                }
                catch { }
            }

            // 授权状态：{"pro":bool,"account":..,"status":..,"device":..,"sku":..,"expire":..,"license":..}
            public string ProState()
            {
                // Re-reads license.txt on each call so a code saved by ActivateCode is reflected.
                // Offline-code values take precedence for expire and sku, and the licence text
                // comes from the account row or else from license.txt. The device code is written
                // without Esc because it holds only hex digits, dashes or letters.
                LoadLicense();
                bool ok = Licensed;
                string exp = Exp > 0 ? FmtDate(Exp) : (EntExpire.Length > 0 ? EntExpire : "");
                string lic = EntLicense.Length > 0 ? EntLicense : (File.Exists(LicensePath) ? SafeRead(LicensePath) : "");
                return "{\"pro\":" + (ok ? "true" : "false")
                    + ",\"account\":\"" + Esc(Account) + "\""
                    + ",\"status\":\"" + Esc(EntStatus) + "\""
                    + ",\"device\":\"" + DeviceCode() + "\""
                    + ",\"sku\":\"" + Esc(Sku.Length > 0 ? Sku : EntSku) + "\""
                    + ",\"expire\":\"" + Esc(exp) + "\""
                    + ",\"license\":\"" + Esc(lic) + "\"}";
            }

            // 把授权码落进 license.txt 并验签；返回 "OK|到期日" 或 "FAIL|原因"
            public string ActivateCode(string code)
            {
                // Verifies first and writes license.txt only for a valid code, so an invalid paste
                // never replaces a stored code. The reply is "OK|date" using the Exp just set, or
                // "FAIL|reason".
                code = (code ?? "").Trim();
                string err;
                if (!Verify(code, out err)) return "FAIL|" + err;
                try { File.WriteAllText(LicensePath, code); }
                catch (Exception ex) { return "FAIL|写入失败：" + ex.Message; }
                UpdateTitle();
                return "OK|" + FmtDate(Exp);
            }

            // 按本机设备码查订单，取到授权码后激活
            // 返回 "OK|到期日" | "WAIT|原因" | "ERR|原因"
            public string AutoActivate()
            {
                try
                {
                    // Asks the server for orders paid for this device code; a reply without the ok
                    // marker, including a network failure turned into an ok-false reply by
                    // HttpGet, is reported as WAIT.
                    string url = (API_BASE ?? "") + "/api/orders/by_device?device="
                        + System.Uri.EscapeDataString(DeviceCode());
                    string raw = HttpGet(url);
                    if (raw == null || (raw.Contains("\"ok\": true") == false && raw.Contains("\"ok\":true") == false))
                        return "WAIT|还没有查到这台设备的已支付订单";
                    // Takes the first "license" string value in the reply, allowing spaces around
                    // the colon, and passes it to the same verification path as a manual entry.
                    Match m = Regex.Match(raw, "\"license\"\\s*:\\s*\"([^\"]+)\"");
                    if (m.Success == false) return "WAIT|订单里没有授权码";
                    string code = m.Groups[1].Value;
                    string r = ActivateCode(code);
                    if (r.StartsWith("OK|")) return "OK|" + r.Substring(3);
                    return r;
                }
                catch (Exception ex) { return "ERR|" + ex.Message; }
            }

            // 代理 GET/POST（访问外网的请求经本机，避免浏览器 CORS）
            public string HttpGet(string url)
            {
                try
                {
                    // Same contract as HttpGetStatic: the page gets the response text or an
                    // ok-false JSON reply carrying the error message, and nothing is thrown back
                    // into script.
                    using (WebClient wc = new WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        wc.Headers.Add("User-Agent", "TaldeNoOffice/1.0");
                        return wc.DownloadString(url);
                    }
                }
                catch (Exception ex) { return "{\"ok\": false, \"msg\": \"" + Esc(ex.Message) + "\"}"; }
            }
            public string HttpPost(string url, string body)
            {
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        wc.Headers.Add("Content-Type", "application/json");
                        return wc.UploadString(url, "POST", body == null ? "{}" : body);
                    }
                }
                catch (Exception ex) { return "{\"ok\": false, \"msg\": \"" + Esc(ex.Message) + "\"}"; }
            }
            /// <summary>
            /// Goes through Program.OpenUrl, so the page can open only http, https and mailto
            /// targets.
            /// </summary>
            public void OpenUrl(string url) { try { Program.OpenUrl(url); } catch { } }

            // JS 日志写进宿主日志
            public void Log(string s) { WriteLog("[js] " + s); }
            /// <summary>
            /// Shows a tray balloon, or nothing if the tray icon could not be created.
            /// </summary>
            public void Notify(string title, string msg) { ShowBalloon(title, msg); }
            public void SetAutoStart(bool on) { AutoStart(on); }
            /// <summary>
            /// Reports "1" when the Run value written by AutoStart exists and "0" otherwise,
            /// including when the key cannot be read.
            /// </summary>
            public string AutoStartState()
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                        "Software\\Microsoft\\Windows\\CurrentVersion\\Run", false))
                    { return k != null && k.GetValue("TaldeNo_pdfbox") != null ? "1" : "0"; }
                }
                catch { return "0"; }
            }
        }
    }
}
