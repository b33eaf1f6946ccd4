/*
 * Builds complete HTML pages as strings for a WebView2 window, covering mode choice, a status
 * spinner, download progress and errors. Each public method passes its body and optional script to
 * Page, which adds the shared styles, the cached logo and a send function that posts a string
 * message back through window.chrome.webview. Status and Download also define stage and progress
 * functions that update their elements in place without rebuilding the page.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace ValriTro {
    internal static class Pages {
        /// <summary>
        /// Inlined into every page head, so pages load no external styles; the progress bar's inner
        /// div starts at zero width and only the progress script widens it.
        /// </summary>
        const string Css = "<style>*{box-sizing:border-box}body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;background:#f6f6f6;font-family:'Segoe UI',system-ui,sans-serif;color:#18181b}" +
            ".card{width:min(760px,92vw);background:#fff;border:1px solid #e4e4e7;border-radius:20px;padding:36px;box-shadow:0 30px 60px -40px rgba(0,0,0,.35)}" +
            ".logo{display:flex;align-items:center;gap:10px;font-weight:700;font-size:22px}.logo img{width:34px;height:34px;border-radius:9px}" +
            "h1{font-size:26px;margin:22px 0 6px}p{color:#52525b;line-height:1.55;margin:0}.grid{display:grid;grid-template-columns:1fr 1fr;gap:16px;margin-top:24px}" +
            "button{font:inherit;cursor:pointer}" +
            ".opt{text-align:left;border:1px solid #e4e4e7;border-radius:16px;background:#fff;padding:20px}.opt:hover{border-color:#18181b}.opt b{display:block;font-size:17px;margin-bottom:6px}.opt span{display:block;color:#52525b;font-size:14px;line-height:1.5}" +
            ".opt .tag{display:inline-block;margin-top:12px;font-size:12px;font-weight:600;color:#e11d48;background:#ffe4e6;border-radius:99px;padding:3px 10px}" +
            ".bar{height:10px;background:#f4f4f5;border-radius:99px;overflow:hidden;margin-top:22px}.bar div{height:100%;width:0;background:#e11d48;transition:width .2s}" +
            ".muted{color:#71717a;font-size:13px;margin-top:10px}" +
            ".btn{background:#e11d48;color:#fff;border:0;border-radius:10px;padding:10px 18px;font-weight:600;margin-top:20px;margin-right:8px}.btn.ghost{background:#f4f4f5;color:#18181b}" +
            ".spin{width:28px;height:28px;border:3px solid #fecdd3;border-top-color:#e11d48;border-radius:50%;animation:s 1s linear infinite;margin-top:22px}@keyframes s{to{transform:rotate(360deg)}}</style>";

        /// <summary>
        /// Null until the first Logo call, then reused for every later page, even when it holds the
        /// text-only fallback.
        /// </summary>
        static string logoTag;
        static string Logo() {
            if (logoTag != null) return logoTag;
            string src = "";
            try {
                // Takes the icon tied to the running executable, scales it to 64x64 and
                // PNG-encodes it into a data URI so the image is embedded in the HTML itself; any
                // failure leaves src empty.
                using (Icon icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath))
                using (Icon big = new Icon(icon, new Size(64, 64)))
                using (Bitmap bmp = big.ToBitmap()) {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
                        bmp.Save(ms, ImageFormat.Png);
                        src = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                    }
                }
            } catch { }
            // With an empty src no img element is emitted, leaving just the product name.
            logoTag = "<div class='logo'>" + (src.Length > 0 ? "<img alt='' src='" + src + "'>" : "") + "ValriTro</div>";
            return logoTag;
        }

        /// <summary>
        /// A null script becomes empty, and send is defined before the page script in the same
        /// block, so button handlers and page functions can call it.
        /// </summary>
        static string Page(string body, string script) {
            return "<!doctype html><html><head><meta charset='utf-8'>" + Css + "</head><body><div class='card'>" + Logo() + body + "</div><script>" + "function send(m){window.chrome.webview.postMessage(m)}" + (script ?? "") + "</script></body></html>";
        }

        /// <summary>
        /// Null becomes empty, and characters like &lt; and &amp; are encoded so caller text is
        /// shown literally rather than parsed as markup.
        /// </summary>
        static string Esc(string s) { return System.Net.WebUtility.HtmlEncode(s ?? ""); }

        /// <summary>
        /// Clicking an option posts 'online' or 'local'.
        /// </summary>
        public static string Choose() {
            return Page("<h1>How do you want to use ValriTro?</h1><p>You can switch later from the File menu.</p>" +
                "<div class='grid'>" +
                "<button class='opt' onclick=\"send('online')\"><b>Use ValriTro online</b><span>Sign in with your ValriTro account. Your data is the same on the web, Android and this computer. Needs internet.</span><span class='tag'>Ready now</span></button>" +
                "<button class='opt' onclick=\"send('local')\"><b>Keep data on this computer</b><span>Works without internet; everything stays on this PC. ValriTro downloads its offline engine once (about 250 MB).</span><span class='tag'>One-time download</span></button>" +
                "</div>", null);
        }

        public static string Status(string text) {
            // stage sets textContent, so later heading text is not parsed as HTML.
            return Page("<h1 id='t'>" + Esc(text) + "</h1><p id='s'>This takes a few seconds.</p><div class='spin'></div>", "function stage(t){document.getElementById('t').textContent=t}");
        }

        public static string Download(long size) {
            // Integer division truncates: 262144000 bytes gives 250, so " (250 MB)"; a size of
            // zero or below omits the figure.
            string total = size > 0 ? " (" + (size / (1024 * 1024)) + " MB)" : "";
            // For a=52428800 and b=262144000, p is 20 and the label reads "50.0 MB of 250 MB ·
            // 20%"; b of zero or below keeps the bar at 0%.
            return Page("<h1 id='t'>Downloading the offline engine" + total + "</h1><p>One time only. After this ValriTro works without internet.</p><div class='bar'><div id='b'></div></div><p class='muted' id='m'>Starting…</p>",
                "function progress(a,b){var p=b>0?Math.round(a*100/b):0;document.getElementById('b').style.width=p+'%';document.getElementById('m').textContent=(a/1048576).toFixed(1)+' MB of '+(b/1048576).toFixed(0)+' MB · '+p+'%'}function stage(t){document.getElementById('t').textContent=t}");
        }

        /// <summary>
        /// The retry button appears only when retry is true; 'choose' and 'logs' are always
        /// offered.
        /// </summary>
        public static string Error(string message, bool retry) {
            return Page("<h1>Something went wrong</h1><p>" + Esc(message) + "</p>" +
                (retry ? "<button class='btn' onclick=\"send('retry')\">Try again</button>" : "") +
                "<button class='btn ghost' onclick=\"send('choose')\">Choose online or offline</button>" +
                "<button class='btn ghost' onclick=\"send('logs')\">Open log folder</button>", null);
        }
    }
}
