// Stand-in for Microsoft Edge WebView2 (Microsoft.Web.WebView2), which has no runtime outside Windows.
// It is no browser: it shows a page's text, a button for each send('x') in the page, and the address
// it was sent to. Only the members that ValriTro's MainForm uses are here.
using System;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, object options)
        {
            return "stand-in";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;
        public CoreWebView2WebMessageReceivedEventArgs(string source, string message) { Source = source; this.message = message; }
        public string Source { get; private set; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly Label text = new Label { Dock = DockStyle.Fill, Padding = new Padding(12) };
        private readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        private readonly Label status = new Label { Dock = DockStyle.Bottom, AutoSize = true };
        private string html, url;

        internal CoreWebView2(Control view)
        {
            Settings = new CoreWebView2Settings();
            view.Controls.Add(text);
            view.Controls.Add(buttons);
            view.Controls.Add(status);
        }

        public CoreWebView2Settings Settings { get; private set; }
        public string DocumentTitle { get; private set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> DocumentTitleChanged;

        public void NavigateToString(string page)
        {
            html = page; url = null;
            buttons.Controls.Clear();
            string body = Regex.Replace(page, "<(style|script)[^>]*>.*?</\\1>", "", RegexOptions.Singleline);
            body = Regex.Replace(body, "<(\\w+)[^>]*onclick=\"send\\('([^']*)'\\)\"[^>]*>(.*?)</\\1>", m =>
            {
                string message = m.Groups[2].Value;
                Button b = new Button { Text = Plain(m.Groups[3].Value), AutoSize = true };
                b.Click += (s, e) => Raise(WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs("about:blank", message));
                buttons.Controls.Add(b);
                return "";
            }, RegexOptions.Singleline);
            text.Text = Plain(body);
            Match title = Regex.Match(page, "<title>(.*?)</title>", RegexOptions.Singleline);
            Titled(title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value) : "");
        }

        public void Navigate(string address)
        {
            html = null; url = address;
            buttons.Controls.Clear();
            text.Text = address;
            Titled(address);
        }

        public void Reload()
        {
            if (html != null) NavigateToString(html);
            else if (url != null) Navigate(url);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            status.Text = javaScript;
            return Task.FromResult("null");
        }

        private void Titled(string title)
        {
            DocumentTitle = title;
            Raise(DocumentTitleChanged, null);
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null) handler(this, args);
        }

        private static string Plain(string markup)
        {
            string t = Regex.Replace(markup, "<(br|/h1|/p|/b|/span|/div)[^>]*>", "\n");
            t = WebUtility.HtmlDecode(Regex.Replace(t, "<[^>]*>", ""));
            return Regex.Replace(t, "\n\\s*\n+", "\n").Trim();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private double zoom = 1.0;
        private readonly float baseSize;

        public WebView2() { baseSize = Font.Size; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public double ZoomFactor
        {
            get { return zoom; }
            set { zoom = value; Font = new Font(Font.FontFamily, (float)(baseSize * value)); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(true);
        }
    }
}
