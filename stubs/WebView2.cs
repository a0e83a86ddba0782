// 替身（stand-in）：WebView2 浏览器控件。Linux / Mono 上没有 WebView2 运行时，这里只留 Program.cs 用到的成员。
// 它不显示页面、不运行脚本：Navigate 只触发 NavigationStarting，未被取消时再触发 NavigationCompleted；
// ExecuteScriptAsync 返回已完成的任务（结果 "null"）。Windows 上构建时换回真正的 NuGet 包 Microsoft.Web.WebView2。
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
#pragma warning disable CS0067   // 不显示页面，也就没有新窗口请求

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<EventArgs> NavigationCompleted;

        /// <summary>
        /// The mapping is ignored here, unlike WebView2, where pages can then load files from
        /// folderPath under hostName.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }
        /// <summary>
        /// Gives an empty string, not the script id that WebView2 returns.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { return Task.FromResult(""); }
        /// <summary>
        /// The object is dropped, so page script never sees it, unlike WebView2.
        /// </summary>
        public void AddHostObjectToScript(string name, object rawObject) { }
        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }

        public void Navigate(string uri)
        {
            var a = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, a);
            if (!a.Cancel) NavigationCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.FromResult(0);
        }
    }
}
