// Stand-in for the phone itself: its profile (screen, density, system bar dimens, night mode, camera cutout), its main
// thread (a looper with a SynchronizationContext), its screen output (one line per event on stdout), the web engine the
// WebView and the system browser share (plain HTTP, redirects followed one by one) and the system browser.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Android.Content.Res;

namespace Android.Stub
{
    internal static class Phone
    {
        public static int WidthPx = 1080, HeightPx = 2340, SdkInt = 34;
        public const float Density = 2.75f;
        public const int StatusBarPx = 110, NavigationBarPx = 132, CutoutPx = 110;
        public static bool Night, Cutout;
        public static string Manufacturer = "Google", Model = "Pixel 7", DataDir = ".phone-data";
        public static readonly Resources Resources = new Resources();
        public static bool Landscape => WidthPx > HeightPx;
        public static double WidthDp => WidthPx / (double)Density;
        public static double HeightDp => HeightPx / (double)Density;
        public static event Action Rotated, DisplayChanged; // the screen is laid out again, then the app is told
        static readonly object outLock = new object();

        // The screen's output (stdout; the app's own console output goes to stderr, as to logcat on a phone).
        public static System.IO.TextWriter Out = Console.Out;

        // One line per event: a line break inside a value is printed as \n.
        public static void Print(string line)
        {
            lock (outLock) { Out.Write(line.Replace("\r", "").Replace("\n", "\\n") + "\n"); Out.Flush(); }
        }

        public static void Rotate()
        {
            (WidthPx, HeightPx) = (HeightPx, WidthPx);
            Rotated?.Invoke();
            DisplayChanged?.Invoke();
        }

        public static void Crash(Exception e)
        {
            Print($"exception: {e.GetType().FullName}: {e.Message}");
            Console.Error.WriteLine(e);
        }
    }

    // The main thread: runs posted actions in order of due time; `await` on it resumes on it.
    internal sealed class MainLoop : SynchronizationContext
    {
        static readonly MainLoop context = new MainLoop();
        static readonly PriorityQueue<Action, (long, long)> queue = new PriorityQueue<Action, (long, long)>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static long seq;
        static Thread thread;

        public static bool IsMain => Thread.CurrentThread == thread;

        public static void Start()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public static void Enqueue(Action action, int delayMs = 0)
        {
            lock (queue) { queue.Enqueue(action, (clock.ElapsedMilliseconds + Math.Max(0, delayMs), seq++)); Monitor.Pulse(queue); }
        }

        // Runs the action on the main thread and waits for it; its exception is rethrown to the caller.
        public static void Invoke(Action action)
        {
            if (IsMain) { action(); return; }
            Exception error = null;
            using var done = new ManualResetEventSlim();
            Enqueue(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            done.Wait();
            if (error != null) ExceptionDispatchInfo.Throw(error);
        }

        static void Run()
        {
            SetSynchronizationContext(context);
            while (true)
            {
                Action action;
                lock (queue)
                {
                    while (true)
                    {
                        if (queue.TryPeek(out action, out var due))
                        {
                            long wait = due.Item1 - clock.ElapsedMilliseconds;
                            if (wait <= 0) { queue.Dequeue(); break; }
                            Monitor.Wait(queue, (int)Math.Min(wait, int.MaxValue));
                        }
                        else Monitor.Wait(queue);
                    }
                }
                try { action(); } catch (Exception e) { Phone.Crash(e); }
            }
        }

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));
        public override SynchronizationContext CreateCopy() => this;
    }

    internal sealed class WebPage
    {
        public string Url, Text, Error;
        public List<(string Text, string Href)> Links = new List<(string, string)>();

        // URL | text | [link] [link]   or   URL | error: why
        public override string ToString() => Error != null ? $"{Url} | error: {Error}"
            : $"{Url} | {Text} | " + string.Join(" ", Links.Select(l => "[" + l.Text + "]"));

        public string Resolve(string linkText, out string error)
        {
            var link = Links.FirstOrDefault(l => l.Text.Contains(linkText, StringComparison.OrdinalIgnoreCase));
            error = link.Href == null ? $"no link with \"{linkText}\" on {Url}" : null;
            return link.Href == null ? null : Web.Combine(Url, link.Href);
        }
    }

    // The web engine: GET without automatic redirects; navigating(url) is asked before the first request and before each
    // redirect, and returning false stops there (the result is then null).
    internal static class Web
    {
        static readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true });

        public static async Task<WebPage> Load(string url, Func<string, bool> navigating)
        {
            for (int hop = 0; hop < 20; hop++)
            {
                if (!navigating(url)) return null;
                try
                {
                    var uri = new Uri(url);
                    if (uri.Scheme != "http" && uri.Scheme != "https") return new WebPage { Url = url, Error = "net::ERR_UNKNOWN_URL_SCHEME" };
                    using var response = await http.GetAsync(uri);
                    var location = response.Headers.Location;
                    if ((int)response.StatusCode is >= 300 and < 400 && location != null)
                    {
                        url = Combine(url, location.OriginalString);
                        continue;
                    }
                    var page = Parse(url, await response.Content.ReadAsStringAsync());
                    if (!response.IsSuccessStatusCode) page.Text = $"HTTP {(int)response.StatusCode}: {page.Text}";
                    return page;
                }
                catch (Exception e) { return new WebPage { Url = url, Error = e.InnerException?.Message ?? e.Message }; }
            }
            return new WebPage { Url = url, Error = "net::ERR_TOO_MANY_REDIRECTS" };
        }

        // An href or Location with a scheme is taken as written (the app may compare it as a string), else resolved.
        public static string Combine(string baseUrl, string href) =>
            Regex.IsMatch(href, "^[a-zA-Z][a-zA-Z0-9+.-]*:") ? href : new Uri(new Uri(baseUrl), href).AbsoluteUri;

        public static WebPage Parse(string url, string html)
        {
            var page = new WebPage { Url = url };
            string Plain(string s) => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", " ")), @"\s+", " ").Trim();
            foreach (Match m in Regex.Matches(html, @"<a\b[^>]*?href\s*=\s*[""']([^""']*)[""'][^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                page.Links.Add((Plain(m.Groups[2].Value), WebUtility.HtmlDecode(m.Groups[1].Value)));
            page.Text = Plain(Regex.Replace(html, @"<(script|style|head)\b.*?</\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline));
            return page;
        }
    }

    // The phone's system browser (a Custom Tab over the app): one page at a time, printed as `browser: PAGE`.
    internal static class Browser
    {
        static WebPage page;
        static Func<string, bool> intercept;
        static Action cancelled;
        public static bool IsOpen { get; private set; }

        // intercept(url) is asked for every navigation and redirect; false stops the load (the caller may Close).
        public static void Open(string url, Func<string, bool> intercept, Action cancelled)
        {
            Browser.intercept = intercept;
            Browser.cancelled = cancelled;
            IsOpen = true;
            page = null;
            _ = Go(url);
        }

        public static Task Follow(string linkText)
        {
            if (!IsOpen) throw new InvalidOperationException("the browser is not open");
            if (page == null) throw new InvalidOperationException("the browser has no page yet");
            return Go(page.Resolve(linkText, out var error) ?? throw new InvalidOperationException(error));
        }

        static async Task Go(string url)
        {
            var loaded = await Web.Load(url, u => IsOpen && intercept(u));
            if (loaded == null || !IsOpen) return;
            page = loaded;
            Phone.Print("browser: " + page);
        }

        // Closed by the app (the callback reached) or by the back button (userCancelled).
        public static void Close(bool userCancelled)
        {
            if (!IsOpen) return;
            IsOpen = false;
            page = null;
            Phone.Print("browser: closed");
            if (userCancelled) cancelled?.Invoke();
        }
    }
}
