/*
 * Hosts one website in an embedded WebView2 browser inside a window with its own toolbar of back,
 * forward, refresh and home buttons and an address label. The constructor builds the controls, and
 * OnLoad starts InitAsync, which makes sure the WebView2 runtime exists (running an embedded
 * installer if needed), creates the browser under local app data and attaches all browser event
 * handlers. The _ready flag gates every browser call until that setup succeeds. Each successful
 * site navigation saves the rendered HTML to a hashed file cache. While the network is down, page
 * requests and failed navigations are answered from HTML pages embedded in the assembly or from
 * that cache, and a built-in offline page is the last resort.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BellaBex
{
    internal sealed class MainForm : Form
    {
        private const string HomeUrl = "https://nooguls.com/";
        private const string SitePrefix = "https://nooguls.com";

        /// <summary>
        /// One static tooltip shared by every toolbar button, because the static MakeToolButton
        /// registers each button's tip on it.
        /// </summary>
        private static readonly ToolTip Tip = new ToolTip();
        /// <summary>
        /// Last-resort page for ShowOfflineFallback. Its button posts 'retry' through the WebView2
        /// message channel, which the WebMessageReceived handler turns into a navigation home. If
        /// postMessage throws, the page just reloads itself.
        /// </summary>
        private const string OfflineHtml =
            "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
            "<title>Elnebex</title><style>" +
            "body{margin:0;background:#0A0F1C;color:#fff;font-family:'Segoe UI',Arial,sans-serif;display:flex;align-items:center;justify-content:center;height:100vh;text-align:center}" +
            ".c{max-width:440px;padding:24px}h1{font-size:22px;letter-spacing:3px;color:#a855f7;margin:0 0 12px}" +
            "p{color:#9aa1c7;line-height:1.7;font-size:14px}" +
            "button{margin-top:20px;background:#6c5ce7;color:#fff;border:0;border-radius:50px;padding:12px 32px;font-size:14px;font-weight:600;cursor:pointer}" +
            "button:hover{background:#7d6ef0}" +
            "</style></head><body><div class=\"c\"><h1>ELNEBEX</h1>" +
            "<p>You appear to be offline. Check your internet connection and try again - your books, " +
            "orders and dashboard will load right away.</p>" +
            "<button onclick=\"try{chrome.webview.postMessage('retry')}catch(e){location.reload()}\">Try again</button>" +
            "</div></body></html>";

        private readonly Panel _bar;
        private readonly WebView2 _web;
        private readonly PictureBox _logo;
        private readonly Button _back;
        private readonly Button _fwd;
        private readonly Button _reload;
        private readonly Button _home;
        private readonly Label _brand;
        private readonly Label _addr;
        /// <summary>
        /// Becomes true only after CoreWebView2 exists and its handlers are attached. Buttons,
        /// shortcut keys and the update methods check it because _web.CoreWebView2 is null before
        /// then.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// True while the address label shows the offline notice. SetOfflineState uses it to ignore
        /// repeated calls with the same state, and ShowHost leaves the label alone while it is set.
        /// </summary>
        private bool _offlineShown;

        public MainForm()
        {
            Text = "Elnebex";
            if (Program.AppIcon != null)
                Icon = Program.AppIcon;

            Width = 1320;
            Height = 880;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(720, 480);
            BackColor = Color.FromArgb(10, 15, 28);
            Font = new Font("Segoe UI", 9f);

            // ---- toolbar -----------------------------------------------
            _bar = new Panel();
            _bar.Dock = DockStyle.Top;
            _bar.Height = 46;
            _bar.BackColor = Color.FromArgb(15, 12, 41);

            _logo = new PictureBox();
            _logo.SizeMode = PictureBoxSizeMode.Zoom;
            _logo.Size = new Size(26, 26);
            _logo.BackColor = Color.FromArgb(15, 12, 41);
            Image logo = Program.LoadResourceImage("Elnebex.logo.png");
            if (logo != null)
                _logo.Image = logo;

            _brand = new Label();
            _brand.Text = "ELNEBEX";
            _brand.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            _brand.ForeColor = Color.FromArgb(168, 85, 247);
            _brand.AutoSize = true;

            _back = MakeToolButton("\uE72B", "Back");
            _fwd = MakeToolButton("\uE72A", "Forward");
            _reload = MakeToolButton("\uE72C", "Refresh");
            _home = MakeToolButton("\uE80F", "Home");

            _addr = new Label();
            _addr.Text = "nooguls.com";
            _addr.ForeColor = Color.FromArgb(150, 155, 190);
            _addr.TextAlign = ContentAlignment.MiddleLeft;

            _bar.Controls.Add(_logo);
            _bar.Controls.Add(_brand);
            _bar.Controls.Add(_back);
            _bar.Controls.Add(_fwd);
            _bar.Controls.Add(_reload);
            _bar.Controls.Add(_home);
            _bar.Controls.Add(_addr);
            // Re-runs the fixed layout on every resize so the address label keeps stretching to
            // the bar's right edge.
            _bar.Resize += (s, e) => LayoutBar();

            // ---- web view ----------------------------------------------
            _web = new WebView2();
            _web.Dock = DockStyle.Fill;
            // Sets the browser background to the form's own dark colour; any exception here is
            // ignored so construction still finishes.
            try { _web.DefaultBackgroundColor = Color.FromArgb(10, 15, 28); }
            catch { }

            // The Fill-docked browser is added before the Top-docked bar so WinForms docks the bar
            // first and gives the browser only the remaining area.
            Controls.Add(_web);
            Controls.Add(_bar);

            // Each button does nothing until _ready is set, so clicks during initialisation are
            // dropped.
            _back.Click += (s, e) => { if (_ready) _web.CoreWebView2.GoBack(); };
            _fwd.Click += (s, e) => { if (_ready) _web.CoreWebView2.GoForward(); };
            _reload.Click += (s, e) => { if (_ready) _web.Reload(); };
            _home.Click += (s, e) => { if (_ready) _web.CoreWebView2.Navigate(HomeUrl); };

            LayoutBar();
        }

        /// <summary>
        /// Builds a flat, borderless 32x32 button whose text is a glyph from the Segoe MDL2 Assets
        /// icon font, with hover and pressed colours, and registers its tooltip on the shared Tip.
        /// </summary>
        private static Button MakeToolButton(string glyph, string tip)
        {
            Button b = new Button();
            b.Text = glyph;
            b.Font = new Font("Segoe MDL2 Assets", 12f);
            b.Size = new Size(32, 32);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(40, 40, 74);
            b.FlatAppearance.MouseDownBackColor = Color.FromArgb(55, 55, 96);
            b.ForeColor = Color.FromArgb(185, 189, 232);
            b.BackColor = Color.FromArgb(15, 12, 41);
            b.Cursor = Cursors.Hand;
            b.UseVisualStyleBackColor = false;
            Tip.SetToolTip(b, tip);
            return b;
        }

        /// <summary>
        /// Places controls at fixed x offsets. pad centres the 32-pixel-high controls vertically:
        /// with a bar height of 46, pad = (46 - 32) / 2 = 7. The address label starts at x 326 and
        /// keeps a 14-pixel right margin, so a 1000-pixel bar gives it 660 pixels; it never gets
        /// narrower than 80.
        /// </summary>
        private void LayoutBar()
        {
            int pad = (_bar.Height - 32) / 2;
            _logo.Location = new Point(10, (_bar.Height - _logo.Height) / 2);
            _brand.Location = new Point(44, (_bar.Height - _brand.Height) / 2);
            _back.Location = new Point(170, pad);
            _fwd.Location = new Point(206, pad);
            _reload.Location = new Point(242, pad);
            _home.Location = new Point(278, pad);
            int ax = 326;
            _addr.Location = new Point(ax, pad);
            _addr.Size = new Size(Math.Max(80, _bar.Width - ax - 14), 32);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // InitAsync is async void and is not awaited, so the form is shown while the browser
            // is still being set up.
            InitAsync();
        }

        /// <summary>
        /// If the runtime is missing, it shows a message and returns with _ready still false, which
        /// leaves the browser empty and every control inert. The user data folder is
        /// LocalApplicationData\BellaBex, which is also the parent of the page cache. If any setup
        /// step throws, the user can retry, which runs the whole method again from the runtime
        /// check.
        /// </summary>
        private async void InitAsync()
        {
            if (!EnsureWebView2Runtime())
            {
                MessageBox.Show(this,
                    "The Microsoft Edge WebView2 Runtime is required and could not be installed automatically.\n\n" +
                    "Install it from Microsoft (search \"WebView2 Runtime\"), then start Elnebex again.",
                    "Elnebex - Runtime required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string data = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BellaBex");

            try
            {
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, data);
                await _web.EnsureCoreWebView2Async(env);

                CoreWebView2 c = _web.CoreWebView2;
                c.Settings.AreDefaultContextMenusEnabled = false;
                c.Settings.IsStatusBarEnabled = false;
                c.Settings.AreDevToolsEnabled = false;
                // Pop-up requests are marked handled and loaded in this same view instead, so no
                // second browser window opens.
                c.NewWindowRequested += (s, a) => { a.Handled = true; try { _web.CoreWebView2.Navigate(a.Uri); } catch { } };

                // Offline: serve bundled or cached copies for page requests.
                c.AddWebResourceRequestedFilter(SitePrefix + "/*", CoreWebView2WebResourceContext.All);
                c.WebResourceRequested += OnResourceRequested;
                c.NavigationCompleted += (s, a) => { UpdateButtons(); string src = ""; try { src = _web.CoreWebView2.Source; } catch {} if (a.IsSuccess) { SetOfflineState(IsOffline()); SavePage(src); return; } if (a.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled || a.HttpStatusCode != 0) { SetOfflineState(IsOffline()); return; } string fb = null; string k = KeyForUrl(src); if (k != null) fb = ReadBundled(k) ?? ReadCache(src); if (fb == null) fb = ReadCache(src); if (fb == null) fb = ReadBundled("index"); if (fb != null) { try { _web.CoreWebView2.NavigateToString(fb); } catch { ShowOfflineFallback(); } } else ShowOfflineFallback(); SetOfflineState(IsOffline()); };
                // Keeps the back and forward buttons and the address label in step with each
                // change of the current URL.
                c.SourceChanged += (s, a) => { UpdateButtons(); ShowHost(); };
                c.DocumentTitleChanged += (s, a) => ApplyTitle();
                // Answers the 'retry' message posted by OfflineHtml. The JSON text is only checked
                // with Contains, so any message that includes that word navigates home.
                c.WebMessageReceived += (s, a) =>
                {
                    string json = string.Empty;
                    try { json = a.WebMessageAsJson; } catch { }
                    if (json != null && json.Contains("retry"))
                        try { _web.CoreWebView2.Navigate(HomeUrl); } catch { }
                };

                // Set before the first Navigate so the handlers fired by that navigation already
                // pass their _ready checks.
                _ready = true;
                c.Navigate(HomeUrl);
                UpdateButtons();
            }
            catch (Exception ex)
            {
                DialogResult r = MessageBox.Show(this,
                    "Elnebex could not start its browser component.\n\n" + ex.Message + "\n\nRetry?",
                    "Elnebex", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                if (r == DialogResult.Retry)
                    InitAsync();
            }
        }

        // ------------------------------------------------------------------
        // Offline: cache the loaded page in local app-data, and fall back to
        // bundled or cached copies when a navigation fails.
        // ------------------------------------------------------------------

        private static string CacheRoot
        {
            // Lives inside the same BellaBex folder that WebView2 uses as its user data folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BellaBex", "pagecache"); }
        }

        private static bool IsOffline()
        {
            // GetIsNetworkAvailable only reports whether some network interface is up, not whether
            // the site can be reached. An exception is treated as online, so no fallback is served
            // in that case.
            try { return !NetworkInterface.GetIsNetworkAvailable(); }
            catch { return false; }
        }

        /// <summary>
        /// Serves a document request from an embedded page first, then from the cache, as a 200
        /// UTF-8 HTML response. If neither exists, Response stays unset, so the request goes ahead
        /// normally and its failure reaches the NavigationCompleted fallback. Any exception is
        /// swallowed for the same effect.
        /// </summary>
        private void OnResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                if (e.ResourceContext != CoreWebView2WebResourceContext.Document)
                    return;
                if (!IsOffline())
                    return;
                string url = e.Request.Uri;
                string html = null;
                string key = KeyForUrl(url);
                if (key != null)
                    html = ReadBundled(key);
                if (html == null)
                    html = ReadCache(url);
                if (html == null)
                    return;
                MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(html));
                e.Response = _web.CoreWebView2.Environment.CreateWebResourceResponse(ms, 200, "OK", "Content-Type: text/html; charset=utf-8");
            }
            catch { }
        }

        private static string KeyForUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return null;
            if (url.Contains("://") && !url.Contains("nooguls.com"))
                return null;
            if (url.Contains("wp-content") || url.Contains("wp-includes") || url.Contains("wp-json") ||
                url.Contains("wp-login") || url.Contains(".php") || url.Contains("uploads"))
                return null;

            string rest = url;
            int sch = rest.IndexOf("://");
            if (sch >= 0)
                rest = rest.Substring(sch + 3);
            int slash = rest.IndexOf('/');
            string path = slash >= 0 ? rest.Substring(slash) : "/";
            string p = path.ToLowerInvariant();
            int cut = p.IndexOfAny(new char[] { '?', '#' });
            if (cut >= 0)
                p = p.Substring(0, cut);
            if (p.Length == 0 || p == "/") return "index";
            if (p.StartsWith("/faq") || p.StartsWith("/f-a-q") || p.StartsWith("/frequently")) return "faq";
            if (p.StartsWith("/terms") || p.StartsWith("/term")) return "terms";
            if (p.StartsWith("/ixnora-policy") || p.StartsWith("/policy") || p.StartsWith("/privacy")) return "policy";
            if (p.StartsWith("/publisher-agreement") || p.StartsWith("/agreement")) return "agreement";
            if (p.StartsWith("/custom-services") || p.StartsWith("/custom_services") || p.StartsWith("/services")) return "services";
            if (p.StartsWith("/book-isbn")) return "book-isbn";
            if (p.StartsWith("/book-cover-design")) return "book-cover-design";
            if (p.StartsWith("/book-proofreading")) return "book-proofreading";
            if (p.StartsWith("/book-formatting")) return "book-formatting";
            if (p.StartsWith("/book-marketing")) return "book-marketing";
            if (p.StartsWith("/book-translation")) return "book-translation";
            return null;
        }

        private static string ReadBundled(string key)
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("BellaBex.Www." + key + ".html"))
                {
                    if (s == null)
                        return null;
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                        return r.ReadToEnd();
                }
            }
            catch { return null; }
        }

        private static string ReadCache(string url)
        {
            if (string.IsNullOrEmpty(url))
                return null;
            try
            {
                // The file name is the SHA-1 hex of the full URL, query string included, so each
                // query variant is its own entry. It must match the name SavePage writes.
                string f = Path.Combine(CacheRoot, Hash(url) + ".cache");
                if (File.Exists(f))
                    return File.ReadAllText(f, Encoding.UTF8);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Runs without being awaited from NavigationCompleted. It stores only site URLs and only
        /// once the browser is ready. ExecuteScriptAsync returns the script result JSON-encoded, so
        /// it is deserialised back into a plain string. Pages shorter than 200 characters are not
        /// saved.
        /// </summary>
        private async void SavePage(string url)
        {
            if (!_ready || string.IsNullOrEmpty(url) || !url.StartsWith(SitePrefix))
                return;
            try
            {
                string json = await _web.CoreWebView2.ExecuteScriptAsync("document.documentElement.outerHTML");
                string html = new JavaScriptSerializer().Deserialize<string>(json);
                if (string.IsNullOrEmpty(html) || html.Length < 200)
                    return;

                string dir = CacheRoot;
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, Hash(url) + ".cache"), html, Encoding.UTF8);

                // keep the cache small: drop the oldest pages beyond 80
                DirectoryInfo di = new DirectoryInfo(dir);
                FileInfo[] files = di.GetFiles("*.cache");
                // Sorts newest first by last write time and deletes from index 80 onward; with 83
                // files, the three oldest are removed. A file that fails to delete is skipped.
                if (files.Length > 80)
                {
                    Array.Sort(files, delegate(FileInfo a, FileInfo b) { return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); });
                    for (int i = 80; i < files.Length; i++)
                    {
                        try { files[i].Delete(); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns 40 lowercase hex characters, two for each of SHA-1's 20 bytes.
        /// </summary>
        private static string Hash(string s)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
                StringBuilder sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private void ShowOfflineFallback()
        {
            try { _web.CoreWebView2.NavigateToString(OfflineHtml); } catch { }
        }

        /// <summary>
        /// Acts only when the state actually changes. Going offline shows an amber notice in the
        /// address label. Going online clears the flag before calling ShowHost, because ShowHost
        /// returns early while _offlineShown is true.
        /// </summary>
        private void SetOfflineState(bool offline)
        {
            if (offline == _offlineShown)
                return;
            _offlineShown = offline;
            if (offline)
            {
                _addr.ForeColor = Color.FromArgb(251, 191, 36);
                _addr.Text = "📱 You’re offline — showing saved content";
            }
            else
            {
                _addr.ForeColor = Color.FromArgb(150, 155, 190);
                ShowHost();
            }
        }

        /// <summary>
        /// Mirrors the browser's history state onto the back and forward buttons. Errors are
        /// ignored.
        /// </summary>
        private void UpdateButtons()
        {
            if (!_ready)
                return;
            try
            {
                _back.Enabled = _web.CoreWebView2.CanGoBack;
                _fwd.Enabled = _web.CoreWebView2.CanGoForward;
            }
            catch { }
        }

        private void ShowHost()
        {
            if (!_ready || _offlineShown)
                return;
            try
            {
                string url = _web.CoreWebView2.Source;
                Uri u;
                if (Uri.TryCreate(url, UriKind.Absolute, out u) && u.Host.Length > 0)
                    _addr.Text = u.Host + u.PathAndQuery;
                else
                    _addr.Text = "nooguls.com";
            }
            catch { }
        }

        /// <summary>
        /// An empty title, or one equal to the app name, gives just the app name. A title already
        /// containing the app name, in any case, is used as is. Any other title gets " - " and the
        /// app name appended.
        /// </summary>
        private void ApplyTitle()
        {
            if (!_ready)
                return;
            try
            {
                string t = _web.CoreWebView2.DocumentTitle;
                if (string.IsNullOrEmpty(t) || t == "Elnebex")
                    Text = "Elnebex";
                else if (t.IndexOf("Elnebex", StringComparison.OrdinalIgnoreCase) >= 0)
                    Text = t;
                else
                    Text = t + " - Elnebex";
            }
            catch { }
        }

        /// <summary>
        /// F5 reloads, Alt+Left and Alt+Right move through history, and Alt+Home goes home. Each of
        /// these keys returns true even when the browser is not ready, so it is consumed rather
        /// than passed on.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F5)
            {
                if (_ready)
                    _web.Reload();
                return true;
            }
            if (keyData == (Keys.Alt | Keys.Left))
            {
                if (_ready && _web.CoreWebView2.CanGoBack)
                    _web.CoreWebView2.GoBack();
                return true;
            }
            if (keyData == (Keys.Alt | Keys.Right))
            {
                if (_ready && _web.CoreWebView2.CanGoForward)
                    _web.CoreWebView2.GoForward();
                return true;
            }
            if (keyData == (Keys.Alt | Keys.Home))
            {
                if (_ready)
                    _web.CoreWebView2.Navigate(HomeUrl);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ------------------------------------------------------------------
        // WebView2 runtime bootstrap (embedded installer)
        // ------------------------------------------------------------------

        private static bool EnsureWebView2Runtime()
        {
            // A throw from GetAvailableBrowserVersionString is treated as the runtime being
            // missing.
            try
            {
                CoreWebView2Environment.GetAvailableBrowserVersionString();
                return true;
            }
            catch { }

            // Writes the embedded bootstrapper to a temp file, runs it with /silent /install and
            // waits up to 180000 ms (three minutes). It then deletes the file and checks again. If
            // that second check throws, the method returns false.
            byte[] setup = Program.ReadResource("BellaBex.Bootstrapper.exe");
            if (setup == null)
                return false;

            try
            {
                string tmpDir = Path.Combine(Path.GetTempPath(), "BellaBex");
                Directory.CreateDirectory(tmpDir);
                string tmpFile = Path.Combine(tmpDir, "MicrosoftEdgeWebview2Setup.exe");
                File.WriteAllBytes(tmpFile, setup);
                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(tmpFile, "/silent /install") { UseShellExecute = false }))
                    if (p != null)
                        p.WaitForExit(180000);
                try { File.Delete(tmpFile); } catch { }
                CoreWebView2Environment.GetAvailableBrowserVersionString();
                return true;
            }
            catch { }
            return false;
        }
    }
}
