// Stand-in for Microsoft Edge's WebView2 runtime (Microsoft.Web.WebView2.Core 1.0.2903.40), for machines
// that lack it. It is no browser and renders nothing: it loads documents (answered by WebResourceRequested
// or fetched over HTTP(S)), keeps the history and raises the runtime's events, so that the app's own code runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All, Document }

    public enum CoreWebView2WebErrorStatus { Unknown = 0, OperationCanceled = 14 }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            // Both folder arguments are ignored and this never fails; the real CreateAsync uses
            // them and fails when no runtime is installed.
            return Task.FromResult(new CoreWebView2Environment());
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            // A fixed string; the real method reports the version of the runtime actually
            // installed.
            return "1.0.2903.40 (stand-in)";
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            // ReasonPhrase and Headers are dropped here; the real response keeps them and serves
            // them with the content.
            return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal Stream Content;
        internal int StatusCode;
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceContext ResourceContext { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
        public int HttpStatusCode { get; internal set; } // 0 when no HTTP response came
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs { }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        private const string Blank = "about:blank";
        private readonly WebView2Control _view;
        private readonly List<Regex> _filters = new List<Regex>(); // every context named takes in documents
        private readonly List<string[]> _history = new List<string[]>(); // { uri, html, HTTP status }
        private int _index = -1;
        private int _navigations; // a load that another navigation overtakes is canceled
        private string _html = "";

        internal CoreWebView2(WebView2Control view, CoreWebView2Environment environment)
        {
            _view = view;
            Environment = environment;
            Settings = new CoreWebView2Settings();
            Source = Blank;
            DocumentTitle = "";
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        public string DocumentTitle { get; private set; }
        public bool CanGoBack { get { return _index > 0; } }
        public bool CanGoForward { get { return _index < _history.Count - 1; } }

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            // The context argument is ignored here, unlike the real runtime, which matches
            // requests on it as well as on the URI.
            _filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));
        }

        public void Navigate(string uri)
        {
            Post(() => Load(uri, true));
        }

        public void NavigateToString(string htmlContent)
        {
            Post(() => Complete(Blank, htmlContent, true, 0));
        }

        public void GoBack()
        {
            if (CanGoBack)
                Show(--_index);
        }

        public void GoForward()
        {
            if (CanGoForward)
                Show(++_index);
        }

        internal void Reload()
        {
            if (_index < 0)
                return;
            string[] e = _history[_index];
            if (e[0] == Blank)
                Show(_index);
            else
                Post(() => Load(e[0], false));
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            // Runs no JavaScript. Only the exact outerHTML expression yields the stored document
            // as a JSON string, and any other script yields "null". The real method runs the
            // script and returns its result as JSON.
            string result = javaScript == "document.documentElement.outerHTML" ? new JavaScriptSerializer().Serialize(_html) : "null";
            return Task.FromResult(result);
        }

        // A link in the document: target="_blank" asks the host for a new window first.
        internal void FollowLink(string uri, bool newWindow)
        {
            if (newWindow && NewWindowRequested != null)
            {
                CoreWebView2NewWindowRequestedEventArgs a = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
                NewWindowRequested(this, a);
                if (a.Handled)
                    return;
            }
            Navigate(uri);
        }

        // A button in the document that calls chrome.webview.postMessage('...').
        internal void PostMessage(string message)
        {
            if (WebMessageReceived != null)
                WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = new JavaScriptSerializer().Serialize(message) });
        }

        private void Post(Action a)
        {
            try { _view.BeginInvoke(a); } catch (InvalidOperationException) { } // the view is gone
        }

        private void Show(int index)
        {
            string[] e = _history[index];
            Post(() => Complete(e[0], e[1], false, int.Parse(e[2])));
        }

        private void Load(string uri, bool addEntry)
        {
            CoreWebView2WebResourceRequestedEventArgs a = new CoreWebView2WebResourceRequestedEventArgs
            {
                Request = new CoreWebView2WebResourceRequest { Uri = uri },
                ResourceContext = CoreWebView2WebResourceContext.Document
            };
            if (WebResourceRequested != null && _filters.Exists(f => f.IsMatch(uri)))
                WebResourceRequested(this, a);
            if (a.Response != null)
            {
                string html = "";
                if (a.Response.Content != null)
                    using (StreamReader r = new StreamReader(a.Response.Content, Encoding.UTF8))
                        html = r.ReadToEnd();
                Complete(uri, html, addEntry, a.Response.StatusCode);
                return;
            }
            int navigation = ++_navigations;
            Task.Run(() => Fetch(uri)).ContinueWith(t => Post(() =>
            {
                if (navigation == _navigations)
                    Complete(uri, t.Result.Value, addEntry, t.Result.Key);
                else if (NavigationCompleted != null)
                    NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled });
            }));
        }

        // { status, page }: the page is null when no answer came.
        private static KeyValuePair<int, string> Fetch(string uri)
        {
            try
            {
                using (WebClient c = new WebClient())
                {
                    c.Encoding = Encoding.UTF8;
                    return new KeyValuePair<int, string>(200, c.DownloadString(uri)); // throws on no answer or a status outside 2xx
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                using (StreamReader r = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8))
                    return new KeyValuePair<int, string>((int)((HttpWebResponse)e.Response).StatusCode, r.ReadToEnd());
            }
            catch (Exception) { return new KeyValuePair<int, string>(0, null); }
        }

        // html is null when the navigation failed before an answer; status is the HTTP status, or 0.
        private void Complete(string uri, string html, bool addEntry, int status)
        {
            _navigations++;
            Source = uri;
            if (html != null)
            {
                if (addEntry)
                {
                    _history.RemoveRange(_index + 1, _history.Count - _index - 1);
                    _history.Add(null);
                    _index++;
                }
                _history[_index] = new[] { uri, html, status.ToString() };
                _html = html;
                Match m = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                DocumentTitle = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : "";
                _view.ShowDocument(html, uri);
            }
            if (SourceChanged != null)
                SourceChanged(this, new CoreWebView2SourceChangedEventArgs());
            if (html != null && DocumentTitleChanged != null)
                DocumentTitleChanged(this, null);
            if (NavigationCompleted != null)
                NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = html != null && (status == 0 || status / 100 == 2), HttpStatusCode = status });
        }
    }
}
