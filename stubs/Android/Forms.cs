// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android): Forms.Init and FormsAppCompatActivity
// with a headless renderer. Nothing is drawn: Xamarin.Forms' own layout runs at the phone's screen size in dp, text is
// measured by estimate, and the platform's jobs (main thread, timers, ticker, theme, storage, scroll requests, web view
// loads, alerts, modal pages, the back button) are done here so that the app's code runs as it does on a phone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Stub;
using Xamarin.Forms.Internals;
using AndroidApp = global::Android.App;
using AndroidOS = global::Android.OS;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// The activity and bundle are ignored here, whereas Xamarin.Forms keeps the activity as
        /// the context its renderers use. No renderers exist here, so pages are only laid out.
        /// </summary>
        public static void Init(global::Android.Content.Context activity, AndroidOS.Bundle bundle)
        {
            Device.PlatformServices = new Platform.Android.PlatformServices();
            Device.Info = new Platform.Android.PhoneDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            Device.SetFlowDirection(FlowDirection.LeftToRight);
            DependencyService.Register<ISystemResourcesProvider, Platform.Android.SystemResourcesProvider>();
            DependencyService.Register<IDeserializer, Platform.Android.Deserializer>();
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : AndroidApp.Activity
    {
        /// <summary>
        /// Empty here, while Xamarin.Forms' activity does its own setup in OnCreate, so an app's
        /// call to base.OnCreate has no effect.
        /// </summary>
        protected override void OnCreate(AndroidOS.Bundle savedInstanceState) { }

        protected void LoadApplication(Application application)
        {
            if (application == null) throw new ArgumentNullException(nameof(application));
            Application.SetCurrentApplication(application);
            PhonePlatform.Current = new PhonePlatform(application);
        }

        // The top page handles the back button first; otherwise a modal page is popped, or the activity finishes.
        public override void OnBackPressed()
        {
            var platform = PhonePlatform.Current;
            if (platform == null) { base.OnBackPressed(); return; }
            if (platform.TopPage?.SendBackButtonPressed() == true) return;
            if (platform.ModalStack.Count > 0) platform.PopModalAsync(true);
            else base.OnBackPressed();
        }
    }

    // The renderer: pages on the screen, the modal stack (Application.NavigationProxy's inner navigation).
    internal sealed class PhonePlatform : INavigation
    {
        public static PhonePlatform Current;
        public readonly Application App;
        readonly List<Page> modals = new List<Page>();
        readonly ConditionalWeakTable<Element, object> hooked = new ConditionalWeakTable<Element, object>();
        static readonly ConditionalWeakTable<WebView, WebPage> webPages = new ConditionalWeakTable<WebView, WebPage>();
        static readonly ConditionalWeakTable<WebView, object> webLoads = new ConditionalWeakTable<WebView, object>();

        public PhonePlatform(Application app)
        {
            App = app;
            app.NavigationProxy.Inner = this;
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) =>
            {
                Phone.Print("alert: " + string.Join(" ", new[] { alert.Title, alert.Message }.Where(s => !string.IsNullOrEmpty(s))));
                // No user answers alerts here: the task completes at once with true when there is
                // an accept button and false otherwise. DisplayAlert("Delete?", "", "Yes", "No")
                // yields true, unlike on Android, which waits for a tap on the dialog.
                alert.SetResult(alert.Accept != null);
            });
            Page shown = null;
            void Show()
            {
                if (app.MainPage == null || app.MainPage == shown) return;
                shown = app.MainPage;
                Attach(shown);
                MainLoop.Enqueue(() => ((IPageController)shown).SendAppearing());
            }
            app.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) Show(); };
            MainLoop.Enqueue(app.SendStart);
            Show();
            Phone.Rotated += () =>
            {
                ((PhoneDeviceInfo)Device.Info).Update();
                LayOut(app.MainPage);
                foreach (var page in modals) LayOut(page);
            };
        }

        public Page TopPage => modals.Count > 0 ? modals[^1] : App.MainPage;

        void Attach(Page page)
        {
            page.DescendantAdded += (s, e) => Enable(e.Element);
            Enable(page);
            LayOut(page);
        }

        static void LayOut(Page page) => page?.Layout(new Rectangle(0, 0, Phone.WidthDp, Phone.HeightDp));

        void Enable(Element element)
        {
            if (hooked.TryGetValue(element, out _)) return;
            hooked.Add(element, null);
            if (element is VisualElement visual) visual.IsPlatformEnabled = true;
            if (element is ScrollView scroll) ((IScrollViewController)scroll).ScrollToRequested += (s, e) => ScrollTo(scroll, e);
            if (element is WebView web)
            {
                web.PropertyChanged += (s, e) => { if (e.PropertyName == WebView.SourceProperty.PropertyName) Load(web); };
                Load(web);
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList()) Enable(child);
        }

        // ScrollView.ScrollToAsync: jump to the position (kept within the content), raise Scrolled, finish the request.
        static void ScrollTo(ScrollView scroll, ScrollToRequestedEventArgs e)
        {
            var point = e.Mode == ScrollToMode.Element
                ? scroll.GetScrollPositionForElement((VisualElement)e.Element, e.Position)
                : new Point(e.ScrollX, e.ScrollY);
            SetScrollPosition(scroll, point.X, point.Y);
            scroll.SendScrollFinished();
        }

        public static void SetScrollPosition(ScrollView scroll, double x, double y)
        {
            double Clamp(double v, double content, double view) => Math.Max(0, Math.Min(v, Math.Max(0, content - view)));
            ((IScrollViewController)scroll).SetScrolledPosition(Clamp(x, scroll.ContentSize.Width, scroll.Width), Clamp(y, scroll.ContentSize.Height, scroll.Height));
        }

        // WebView: the source is loaded as the phone's WebView does, Navigating raised for the load and each redirect.
        static void Load(WebView web)
        {
            switch (web.Source)
            {
                case UrlWebViewSource url when !string.IsNullOrEmpty(url.Url):
                    MainLoop.Enqueue(() => _ = Navigate(web, url.Url));
                    break;
                case HtmlWebViewSource html:
                    MainLoop.Enqueue(() => Show(web, Web.Parse(html.BaseUrl ?? "about:blank", html.Html ?? "")));
                    break;
            }
        }

        public static Task Navigate(WebView web, string url)
        {
            var load = new object();
            webLoads.AddOrUpdate(web, load);
            return Run();
            async Task Run()
            {
                var page = await Web.Load(url, u =>
                {
                    if (!webLoads.TryGetValue(web, out var latest) || latest != load) return false;
                    var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = u }, u);
                    ((IWebViewController)web).SendNavigating(args);
                    return !args.Cancel;
                });
                if (page != null && webLoads.TryGetValue(web, out var latest) && latest == load) Show(web, page);
            }
        }

        static void Show(WebView web, WebPage page)
        {
            webPages.AddOrUpdate(web, page);
            Phone.Print($"web {web.StyleId ?? "WebView"}: {page}");
            ((IWebViewController)web).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = page.Url }, page.Url,
                page.Error == null ? WebNavigationResult.Success : WebNavigationResult.Failure));
        }

        public static Task Follow(WebView web, string linkText)
        {
            if (!webPages.TryGetValue(web, out var page)) throw new InvalidOperationException("the web view has no page");
            return Navigate(web, page.Resolve(linkText, out var error) ?? throw new InvalidOperationException(error));
        }

        public IReadOnlyList<Page> ModalStack => modals.ToList();
        public IReadOnlyList<Page> NavigationStack => new List<Page>();

        public Task PushModalAsync(Page modal) => PushModalAsync(modal, true);
        /// <summary>
        /// The animated flag is ignored, unlike in Xamarin.Forms. The modal is attached, laid out
        /// and sent Appearing before the task, already complete, is returned.
        /// </summary>
        public Task PushModalAsync(Page modal, bool animated)
        {
            ((IPageController)TopPage)?.SendDisappearing();
            modals.Add(modal);
            Attach(modal);
            ((IPageController)modal).SendAppearing();
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync() => PopModalAsync(true);
        public Task<Page> PopModalAsync(bool animated)
        {
            if (modals.Count == 0) throw new InvalidOperationException("PopModalAsync failed because there are no modal pages.");
            var modal = modals[^1];
            modals.RemoveAt(modals.Count - 1);
            ((IPageController)modal).SendDisappearing();
            ((IPageController)TopPage)?.SendAppearing();
            return Task.FromResult(modal);
        }

        static Exception NoNavigationPage() => new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
        public Task PushAsync(Page page) => throw NoNavigationPage();
        public Task PushAsync(Page page, bool animated) => throw NoNavigationPage();
        public Task<Page> PopAsync() => throw NoNavigationPage();
        public Task<Page> PopAsync(bool animated) => throw NoNavigationPage();
        public Task PopToRootAsync() => throw NoNavigationPage();
        public Task PopToRootAsync(bool animated) => throw NoNavigationPage();
        public void InsertPageBefore(Page page, Page before) => throw NoNavigationPage();
        public void RemovePage(Page page) => throw NoNavigationPage();
    }

    internal sealed class PlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();
        public bool IsInvokeRequired => !MainLoop.IsMain;
        public string RuntimePlatform => Device.Android;
        public OSAppTheme RequestedTheme => Phone.Night ? OSAppTheme.Dark : OSAppTheme.Light;
        public void BeginInvokeOnMainThread(Action action) => MainLoop.Enqueue(action);
        public Ticker CreateTicker() => new PhoneTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        /// <summary>
        /// Always Color.Default here for any name, whereas on Android the names of Android's system
        /// colors give those colors.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri, cancellationToken);
        public IIsolatedStorageFile GetUserStoreForApplication() => new AppStorage();
        /// <summary>
        /// Only prints the address here; on Android it starts an activity to view the URI.
        /// </summary>
        public void OpenUriAction(Uri uri) => Phone.Print("open: " + uri.OriginalString);
        /// <summary>
        /// Only prints here: the activity is not finished, so Activity.IsFinishing stays false.
        /// </summary>
        public void QuitApplication() => Phone.Print("finished");

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            void Next() => MainLoop.Enqueue(() => { if (callback()) Next(); }, (int)interval.TotalMilliseconds);
            Next();
        }

        // Android's default text sizes in sp.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22, NamedSize.Body => 16,
            NamedSize.Header => 96, NamedSize.Title => 24, NamedSize.Subtitle => 16, NamedSize.Caption => 12, _ => 14,
        };

        // Text is estimated at 0.55 em a character and 1.2 em a line, wrapped to the width it is given.
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            string text; double fontSize, padW = 0, minH = 0;
            switch (view)
            {
                case Label l: text = l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text; fontSize = l.FontSize; break;
                case Button b: text = b.Text; fontSize = b.FontSize; padW = 32; minH = 48; break;
                case Entry e: text = string.IsNullOrEmpty(e.Text) ? e.Placeholder : e.Text; fontSize = e.FontSize; padW = 8; minH = 48; break;
                case Editor e: text = string.IsNullOrEmpty(e.Text) ? e.Placeholder : e.Text; fontSize = e.FontSize; padW = 8; minH = 48; break;
                case Switch: return new SizeRequest(new Size(52, 32));
                case Slider: return new SizeRequest(new Size(double.IsInfinity(widthConstraint) ? 200 : widthConstraint, 40));
                case WebView: return new SizeRequest(new Size(double.IsInfinity(widthConstraint) ? Phone.WidthDp : widthConstraint, double.IsInfinity(heightConstraint) ? Phone.HeightDp : heightConstraint));
                default: return new SizeRequest(new Size(0, 0));
            }
            double charW = fontSize * 0.55, lineH = fontSize * 1.2, width = 0, lines = 0;
            foreach (var line in (text ?? "").Split('\n'))
            {
                double w = line.Length * charW;
                double avail = widthConstraint - padW;
                lines += !double.IsInfinity(avail) && avail > 0 && w > avail ? Math.Ceiling(w / avail) : 1;
                width = Math.Max(width, double.IsInfinity(avail) || avail <= 0 ? w : Math.Min(w, avail));
            }
            var size = new Size(Math.Ceiling(width + padW), Math.Max(minH, Math.Ceiling(lines * lineH)));
            return new SizeRequest(size, new Size(Math.Min(size.Width, 40), size.Height));
        }
    }

    // The animation ticker: a signal every 16 ms on the main thread while animations run.
    internal sealed class PhoneTicker : Ticker
    {
        int generation;
        protected override void EnableTimer()
        {
            int g = ++generation;
            void Next() => MainLoop.Enqueue(() => { if (g != generation) return; SendSignals(); Next(); }, 16);
            Next();
        }
        protected override void DisableTimer() => generation++;
    }

    internal sealed class PhoneDeviceInfo : DeviceInfo
    {
        public PhoneDeviceInfo() => CurrentOrientation = Orientation;
        static DeviceOrientation Orientation => Phone.Landscape ? DeviceOrientation.Landscape : DeviceOrientation.Portrait;
        public override Size PixelScreenSize => new Size(Phone.WidthPx, Phone.HeightPx);
        public override Size ScaledScreenSize => new Size(Phone.WidthDp, Phone.HeightDp);
        public override double ScalingFactor => Phone.Density;
        public void Update()
        {
            CurrentOrientation = Orientation;
            OnPropertyChanged(nameof(PixelScreenSize));
            OnPropertyChanged(nameof(ScaledScreenSize));
        }
    }

    internal sealed class SystemResourcesProvider : ISystemResourcesProvider
    {
        /// <summary>
        /// Empty here, so keys such as Device.Styles.TitleStyleKey find no system style, unlike
        /// Xamarin.Forms on Android, which fills them from the platform's text appearances.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    // Application.Properties, kept in the phone's data folder as the Android platform keeps them (a DataContract file).
    internal sealed class Deserializer : IDeserializer
    {
        const string File = "PropertyStore.forms";
        static DataContractSerializer Serializer => new DataContractSerializer(typeof(Dictionary<string, object>));

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            var path = Path.Combine(Phone.DataDir, File);
            if (!System.IO.File.Exists(path)) return Task.FromResult<IDictionary<string, object>>(null);
            using var stream = System.IO.File.OpenRead(path);
            return Task.FromResult<IDictionary<string, object>>((Dictionary<string, object>)Serializer.ReadObject(stream));
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            Directory.CreateDirectory(Phone.DataDir);
            var path = Path.Combine(Phone.DataDir, File);
            using (var stream = System.IO.File.Create(path + ".tmp")) Serializer.WriteObject(stream, new Dictionary<string, object>(properties));
            System.IO.File.Move(path + ".tmp", path, true);
            return Task.CompletedTask;
        }
    }

    // The app's private storage: the phone's data folder.
    internal sealed class AppStorage : IIsolatedStorageFile
    {
        static string Full(string path) => Path.Combine(Phone.DataDir, path);
        public Task CreateDirectoryAsync(string path) { Directory.CreateDirectory(Full(path)); return Task.CompletedTask; }
        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
            Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }
}
