// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms 1.0.2903.40), for machines
// without Edge's runtime. It renders no page: it shows the current document's text in a read-only box and,
// beside it, the document's links and message buttons as items that a click follows.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Panel // a Control; Mono lays out docked children only in a container
    {
        private static readonly Regex Item = new Regex("<(a|button)\\b([^>]*)>(.*?)</\\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Href = new Regex("href\\s*=\\s*[\"']([^\"']*)", RegexOptions.IgnoreCase);
        private static readonly Regex Blank = new Regex("target\\s*=\\s*[\"']?_blank", RegexOptions.IgnoreCase);
        private static readonly Regex Message = new Regex("postMessage\\('([^']*)'\\)");
        private static readonly Regex Hidden = new Regex("<(head|script|style)\\b.*?</\\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Break = new Regex("<br\\b[^>]*>|</(p|div|h\\d|li|tr|title)>", RegexOptions.IgnoreCase);

        private readonly TextBox _text = new TextBox();
        private readonly ListBox _items = new ListBox();
        private readonly List<Action> _actions = new List<Action>();

        public WebView2()
        {
            _text.Multiline = true;
            _text.ReadOnly = true;
            _text.ScrollBars = ScrollBars.Vertical;
            _text.Dock = DockStyle.Fill;
            _items.Dock = DockStyle.Right;
            _items.Width = 320;
            _items.Click += (s, e) =>
            {
                int i = _items.SelectedIndex;
                if (i >= 0 && i < _actions.Count)
                    _actions[i]();
            };
            Controls.Add(_text);
            Controls.Add(_items);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set
            {
                BackColor = _text.BackColor = _items.BackColor = value;
                ForeColor = _text.ForeColor = _items.ForeColor = value.GetBrightness() < 0.5f ? Color.White : Color.Black;
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // Completes at once and stores a null environment as given. The real method starts the
            // browser process asynchronously and creates a default environment when null is
            // passed.
            if (CoreWebView2 == null)
                CoreWebView2 = new CoreWebView2(this, environment);
            return Task.FromResult(0);
        }

        public void Reload()
        {
            CoreWebView2.Reload();
        }

        internal void ShowDocument(string html, string source)
        {
            _items.Items.Clear();
            _actions.Clear();
            foreach (Match m in Item.Matches(html))
            {
                string label = PlainText(m.Groups[3].Value).Trim();
                string attrs = m.Groups[2].Value;
                bool link = m.Groups[1].Value.ToLowerInvariant() == "a";
                Match target = link ? Href.Match(attrs) : Message.Match(attrs);
                if (!target.Success)
                    continue;
                string value = WebUtility.HtmlDecode(target.Groups[1].Value);
                if (link)
                {
                    Uri baseUri, uri;
                    if (!Uri.TryCreate(source, UriKind.Absolute, out baseUri) || !Uri.TryCreate(baseUri, value, out uri))
                        Uri.TryCreate(value, UriKind.Absolute, out uri);
                    if (uri == null)
                        continue;
                    bool newWindow = Blank.IsMatch(attrs);
                    _items.Items.Add(label + "  \u2192 " + uri.AbsoluteUri + (newWindow ? " (new window)" : ""));
                    _actions.Add(() => CoreWebView2.FollowLink(uri.AbsoluteUri, newWindow));
                }
                else
                {
                    _items.Items.Add("[ " + label + " ]");
                    _actions.Add(() => CoreWebView2.PostMessage(value));
                }
            }
            _text.Text = PlainText(Hidden.Replace(html, "")).Trim();
        }

        private static string PlainText(string html)
        {
            string s = Break.Replace(html, "\n");
            s = WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", ""));
            s = Regex.Replace(s, "[ \\t\\r\\f\\v]+", " ");
            return Regex.Replace(s, "\\s*\\n\\s*", "\r\n");
        }
    }
}
