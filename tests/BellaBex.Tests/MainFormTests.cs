/*
 * Drives MainForm in-process on an STA thread with a fresh data folder, and plays the site by
 * answering the browser's requests from _site while counting each requested URL in _hits. Open
 * shows the form, hooks the request handler and waits for the home page. Go performs an action,
 * pumps messages until the window title matches, and then waits until earlier posted work has run.
 * Field, Key, Click and direct method calls reach private members by reflection. Parallel runs are
 * disabled for the assembly because these tests share process-wide state, such as XDG_DATA_HOME
 * and the default proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BellaBex.Tests
{
    // MainForm as the program starts it, on an X display; the tests play the site by answering its page requests.
    public class MainFormTests
    {
        /// <summary>
        /// It keeps the trailing slash, because every other key in _site is built by appending a
        /// path to it.
        /// </summary>
        private const string Home = "https://nooguls.com/";
        private const string Index = "Elnebex - publish, sell and track your books"; // the bundled index's title

        /// <summary>
        /// Maps exact URLs to page HTML. A URL that is absent gets no answer from the handler, and
        /// a null entry is answered with a 404 page.
        /// </summary>
        private readonly Dictionary<string, string> _site = new Dictionary<string, string>
        {
            { Home, Page("Home", "<a href=\"/faq/\">FAQ</a> <a href=\"https://nooguls.com/faq/\" target=\"_blank\">FAQ in a new window</a>") },
            { Home + "faq/", Page("FAQ", "") },
            { Home + "about/", Page("About Elnebex", "") },
            { Home + "short/", "<title>Short</title>" },
            { Home + "missing/", null }, // the site answers with its error page
        };
        /// <summary>
        /// Counts every request the handler sees, per exact URL, including unanswered ones. xUnit
        /// makes a new instance per test, so the counts start empty.
        /// </summary>
        private readonly Dictionary<string, int> _hits = new Dictionary<string, int>();

        static MainFormTests()
        {
            // ThrowException lets an exception in a UI event handler escape through DoEvents onto
            // the test thread, where OnUi catches it.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            WebRequest.DefaultWebProxy = new WebProxy("http://localhost:1"); // the site is down for each page the tests don't answer
        }

        [Fact]
        public void StartShowsTheSiteWithTitleAndAddress()
        {
            OnUi(() =>
            {
                using (MainForm f = Open())
                {
                    // The address label shows the URL without its scheme.
                    Assert.Equal("nooguls.com/", Field<Label>(f, "_addr").Text);
                    Go(f, () => Core(f).Navigate(Home + "about/"), "About Elnebex");
                    Assert.Equal("nooguls.com/about/", Field<Label>(f, "_addr").Text);
                }
            });
        }

        [Fact]
        public void ButtonsAndKeysMoveThroughTheHistory()
        {
            OnUi(() =>
            {
                using (MainForm f = Open())
                {
                    Button back = Field<Button>(f, "_back"), fwd = Field<Button>(f, "_fwd");
                    // At start only the home page is in the history, so both buttons are disabled.
                    Assert.False(back.Enabled || fwd.Enabled);
                    Go(f, () => Click(f, "FAQ"), "FAQ - Elnebex");
                    Assert.True(back.Enabled && !fwd.Enabled);
                    Go(f, back.PerformClick, "Home - Elnebex");
                    Assert.True(fwd.Enabled);
                    Go(f, fwd.PerformClick, "FAQ - Elnebex");
                    // The home button makes a new navigation, which drops the forward entries.
                    Go(f, Field<Button>(f, "_home").PerformClick, "Home - Elnebex");
                    Assert.False(fwd.Enabled);
                    Go(f, () => Key(f, Keys.Alt | Keys.Left), "FAQ - Elnebex");
                    Go(f, () => Key(f, Keys.Alt | Keys.Right), "Home - Elnebex");
                    Go(f, () => Key(f, Keys.Alt | Keys.Left), "FAQ - Elnebex");
                    Go(f, () => Key(f, Keys.Alt | Keys.Home), "Home - Elnebex");
                    // Reloading keeps the title, so these steps wait on the request count for the
                    // home page instead of using Go.
                    int hits = _hits[Home];
                    Key(f, Keys.F5);
                    Until(() => _hits[Home] == hits + 1);
                    Field<Button>(f, "_reload").PerformClick();
                    Until(() => _hits[Home] == hits + 2);
                    // Until gives up silently after about ten seconds, so this assert is what
                    // fails if a reload never came.
                    Assert.Equal(hits + 2, _hits[Home]);
                }
            });
        }

        [Fact]
        public void NewWindowLinkOpensInTheSameView()
        {
            OnUi(() =>
            {
                using (MainForm f = Open())
                {
                    bool handled = false;
                    // This records whether the new-window request ended marked handled. The title
                    // check below shows that the page opened in this view.
                    Core(f).NewWindowRequested += (s, e) => handled = e.Handled;
                    Go(f, () => Click(f, "FAQ in a new window"), "FAQ - Elnebex");
                    Assert.True(handled);
                }
            });
        }

        [Fact]
        public void LoadedPagesAreCachedKeepingTheEightyNewest()
        {
            OnUi(() =>
            {
                string cache = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BellaBex", "pagecache")).FullName;
                // Files 0 to 79 are aged 1 to 80 hours, so 79.cache is the oldest.
                for (int i = 0; i < 80; i++)
                {
                    File.WriteAllText(Path.Combine(cache, i + ".cache"), "old");
                    File.SetLastWriteTimeUtc(Path.Combine(cache, i + ".cache"), DateTime.UtcNow.AddHours(-1 - i));
                }
                using (MainForm f = Open())
                {
                    // The home page is stored as sent, under the hashed name that CacheFile
                    // computes.
                    Assert.Equal(_site[Home], File.ReadAllText(CacheFile(cache, Home)));
                    // The 80 old files plus the new home file make 81, and the count of 80 shows
                    // exactly one was pruned, the oldest, as the next line checks.
                    Assert.Equal(80, Directory.GetFiles(cache).Length);
                    Assert.False(File.Exists(Path.Combine(cache, "79.cache")));
                    Go(f, () => Core(f).Navigate(Home + "short/"), "Short - Elnebex");
                    // The bare short/ page, unlike the padded pages, must not be written to the
                    // cache.
                    Assert.False(File.Exists(CacheFile(cache, Home + "short/")));
                }
            });
        }

        [Fact]
        public void CachedPageIsServedWhileTheSiteIsDown()
        {
            // Mono always reports the network as up, so here the failed load serves the cached copy.
            OnUi(() =>
            {
                using (MainForm f = Open())
                {
                    Go(f, () => Core(f).Navigate(Home + "about/"), "About Elnebex");
                    Go(f, () => Core(f).GoBack(), "Home - Elnebex");
                    // From here no request is answered, so the next load fails and the cached copy
                    // must be shown.
                    _site.Clear();
                    Go(f, () => Core(f).Navigate(Home + "about/"), "About Elnebex");
                    // A count of two proves the second visit really asked the network before
                    // falling back.
                    Assert.Equal(2, _hits[Home + "about/"]);
                }
            });
        }

        [Fact]
        public void FailedPageFallsBackToTheBundledCopyThenTheIndex()
        {
            OnUi(() =>
            {
                using (MainForm f = Open())
                {
                    // book-isbn/ is not in _site, so its load fails and the bundled copy is shown.
                    // The address label then shows the host with no trailing slash.
                    Go(f, () => Core(f).Navigate(Home + "book-isbn/"), "Book ISBN - Elnebex");
                    Assert.Equal("nooguls.com", Field<Label>(f, "_addr").Text);
                    // nowhere has no bundled page, since KeyForUrl gives null for it, so the
                    // bundled index is shown.
                    Go(f, () => Core(f).Navigate(Home + "nowhere"), Index);
                    // An error page from the site stays, and so does the page the user turns to while another still loads.
                    Go(f, () => Core(f).Navigate(Home + "missing/"), "Not found - Elnebex");
                    bool canceled = false;
                    Core(f).NavigationCompleted += (s, e) => canceled |= e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled;
                    // The localhost:1 load is superseded by short/ before it ends, so it completes
                    // as canceled, and the app must not replace short/ with a fallback for it.
                    Go(f, () => { Core(f).Navigate("http://localhost:1/"); Core(f).Navigate(Home + "short/"); }, "Short - Elnebex");
                    Until(() => canceled);
                    // This empty step gives the app's posted work time to run and then checks that
                    // the title still holds.
                    Go(f, () => { }, "Short - Elnebex");
                }
            });
        }

        [Fact]
        public void TryAgainOnTheOfflinePageGoesHome()
        {
            OnUi(() =>
            {
                using (MainForm f = Open())
                {
                    // The app shows its built-in page only where no bundled index answers; it is called as the app calls it.
                    Go(f, () => typeof(MainForm).GetMethod("ShowOfflineFallback", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null), "Elnebex");
                    // Try again loads the home page, which the handler answers.
                    Go(f, () => Click(f, "[ Try again ]"), "Home - Elnebex");
                }
            });
        }

        [Fact]
        public void KeyForUrlNamesTheBundledPage()
        {
            MethodInfo key = typeof(MainForm).GetMethod("KeyForUrl", BindingFlags.NonPublic | BindingFlags.Static);
            // Each case is an input and its expected key. Other hosts, assets, .php and unknown
            // paths give null. Case, query and fragment are ignored, a bare path is accepted, and
            // aliases fold together, such as privacy to policy.
            string[][] cases =
            {
                new string[] { null, null }, new[] { "https://example.com/faq", null }, new[] { Home + "wp-content/a.png", null },
                new[] { Home + "cart.php", null }, new[] { Home + "nowhere", null }, new[] { "https://nooguls.com", "index" },
                new[] { Home + "?p=1", "index" }, new[] { Home + "FAQ/#top", "faq" }, new[] { "/terms-of-use", "terms" },
                new[] { Home + "ixnora-policy", "policy" }, new[] { Home + "privacy", "policy" },
                new[] { Home + "publisher-agreement/", "agreement" }, new[] { Home + "custom_services", "services" },
                new[] { Home + "book-cover-design/", "book-cover-design" }, new[] { Home + "book-translation", "book-translation" },
            };
            foreach (string[] c in cases)
                Assert.Equal(c[0] + " -> " + c[1], c[0] + " -> " + key.Invoke(null, new object[] { c[0] }));
        }

        // Runs a test on a UI thread of its own, with an empty LocalAppData.
        internal static void OnUi(Action test)
        {
            // Mono derives LocalApplicationData from XDG_DATA_HOME, so each test starts with empty
            // cache and settings. The variable is process-wide.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
            Exception error = null;
            // The exception is kept, and the Capture below rethrows it with its original stack.
            Thread t = new Thread(() => { try { test(); } catch (Exception e) { error = e; } });
            // WinForms and WebView2 need a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        internal static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bellabex-test-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        internal static T Field<T>(object o, string name)
        {
            // A wrong name leaves GetField returning null, so the GetValue call throws a
            // NullReferenceException.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static void Until(Func<bool> done)
        {
            // 1000 rounds of 10 ms give about ten seconds. It returns quietly when time runs out,
            // so callers assert afterwards.
            for (int i = 0; i < 1000 && !done(); i++)
            {
                // The test runs on the UI thread, so WebView2 events and posted callbacks only run
                // while this pumps messages.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private static string Page(string title, string body)
        {
            return "<html><head><title>" + title + "</title></head><body><h1>" + title + "</h1><p>" + new string('.', 200) + "</p>" + body + "</body></html>";
        }

        private MainForm Open()
        {
            MainForm f = new MainForm();
            f.Show(); // OnLoad starts the browser, which asks for the home page
            CoreWebView2 c = Core(f);
            c.WebResourceRequested += (s, e) =>
            {
                string url = e.Request.Uri, page;
                int n;
                _hits[url] = _hits.TryGetValue(url, out n) ? n + 1 : 1;
                if (_site.TryGetValue(url, out page))
                    e.Response = c.Environment.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(page ?? Page("Not found", ""))), page != null ? 200 : 404, page != null ? "OK" : "Not Found", "");
            };
            Go(f, () => { }, "Home - Elnebex");
            return f;
        }

        private static CoreWebView2 Core(MainForm f)
        {
            return Field<WebView2>(f, "_web").CoreWebView2;
        }

        private static void Go(MainForm f, Action act, string title)
        {
            act();
            Until(() => f.Text == title);
            // BeginInvoke queues behind anything the app posted earlier, so once settled turns
            // true, that work has run.
            bool settled = false; // and what the app posted on the way has run
            f.BeginInvoke((Action)(() => settled = true));
            Until(() => settled);
            Assert.Equal(title, f.Text);
        }

        private static void Key(MainForm f, Keys keys)
        {
            // The empty Message stands in for the window message that normal key dispatch would
            // pass.
            typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { new Message(), keys });
        }

        // Clicks an item (a link or a button) of the page, in the list beside its text.
        private static void Click(MainForm f, string item)
        {
            // Single throws unless the WebView2 holds exactly one ListBox.
            ListBox items = Field<WebView2>(f, "_web").Controls.OfType<ListBox>().Single();
            // FindString matches the first item that starts with the text. For example, FAQ finds
            // the FAQ link before FAQ in a new window.
            items.SelectedIndex = items.FindString(item);
            // OnClick is protected, so it is reached through Control by reflection.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(items, new object[] { EventArgs.Empty });
        }

        private static string CacheFile(string cache, string url)
        {
            // The name is the lowercase hex SHA-1 of the UTF-8 URL plus .cache, which the cache
            // test expects the app to use.
            byte[] h = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(url));
            return Path.Combine(cache, BitConverter.ToString(h).Replace("-", "").ToLowerInvariant() + ".cache");
        }
    }
}
