// Stand-in for the Android phone: starts the head's [Activity(MainLauncher = true)] on its main thread, then reads the
// user's input from stdin, one command a line, and prints what happens on stdout, one line each (the phone's commands in
// the README): screen, tap, type, swipe, scroll, follow, back, rotate, wait, quit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Activity = Android.App.Activity;
using ActivityAttribute = Android.App.ActivityAttribute;
using Android.Stub;
using SystemUiFlags = Android.Views.SystemUiFlags;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

/// <summary>
/// Drives the launcher activity from text commands. Each command runs on the main loop, and the
/// reply is ok, or error with the innermost exception message. The loop stops on quit, at the end
/// of input, or once the activity is finishing.
/// </summary>
static class Program
{
    static Activity activity;

    static int Main(string[] args)
    {
        Phone.Out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        Console.SetOut(Console.Error);
        string data = Environment.GetEnvironmentVariable("PHONE_DATA") ?? ".phone-data";
        for (int i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--data": data = args[++i]; break;
                case "--night": Phone.Night = true; break;
                case "--cutout": Phone.Cutout = true; break;
                case "--manufacturer": Phone.Manufacturer = args[++i]; break;
                case "--model": Phone.Model = args[++i]; break;
                default: Console.Error.WriteLine($"usage: Android.Device [--data DIR] [--night] [--cutout] [--manufacturer M] [--model M] (unknown: {args[i]})"); return 2;
            }
        Phone.DataDir = Path.GetFullPath(data);
        Directory.CreateDirectory(Phone.DataDir);
        var launcher = FindLauncher();
        MainLoop.Start();
        try
        {
            MainLoop.Invoke(() => { activity = (Activity)Activator.CreateInstance(launcher); activity.PerformCreate(null); });
        }
        catch (Exception e) { Phone.Crash(e); return 1; }
        Phone.Print("started: " + launcher.FullName);
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            if (line == "quit") break;
            try
            {
                Execute(line);
                Phone.Print("ok: " + line);
            }
            catch (Exception e)
            {
                while ((e is AggregateException || e is TargetInvocationException) && e.InnerException != null) e = e.InnerException;
                Phone.Print($"error: {line}: {e.Message}");
            }
            if (activity.IsFinishing) break;
        }
        return 0;
    }

    static Type FindLauncher()
    {
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
        {
            Assembly assembly;
            try { assembly = Assembly.Load(AssemblyName.GetAssemblyName(file)); } catch { continue; }
            if (!assembly.GetReferencedAssemblies().Any(r => r.Name == "Mono.Android")) continue;
            var type = assembly.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            if (type != null) return type;
        }
        throw new InvalidOperationException("no [Activity(MainLauncher = true)] class found");
    }

    static void Execute(string line)
    {
        var (command, rest) = Split(line);
        switch (command)
        {
            case "screen": MainLoop.Invoke(Screen); break;
            case "tap": MainLoop.Invoke(() => Tap(FindShown(rest))); break;
            case "type":
                var (name, text) = Split(rest);
                MainLoop.Invoke(() => Type(FindShown(name), text.Replace("\\n", "\n")));
                break;
            case "swipe":
                var (swiped, direction) = Split(rest);
                MainLoop.Invoke(() => Swipe(FindShown(swiped), Enum.Parse<SwipeDirection>(direction, true)));
                break;
            case "scroll":
                var (scrolled, y) = Split(rest);
                MainLoop.Invoke(() =>
                {
                    var scroll = FindShown(scrolled) as ScrollView ?? throw new InvalidOperationException($"{scrolled} is not a ScrollView");
                    PhonePlatform.SetScrollPosition(scroll, scroll.ScrollX, double.Parse(y));
                });
                break;
            case "follow":
                var (target, link) = Split(rest);
                Task load = null;
                MainLoop.Invoke(() => load = target == "browser" ? Browser.Follow(link)
                    : PhonePlatform.Follow(FindShown(target) as WebView ?? throw new InvalidOperationException($"{target} is not a WebView"), link));
                if (!load.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("the page did not load in 30 s");
                break;
            case "back": MainLoop.Invoke(() => { if (Browser.IsOpen) Browser.Close(true); else activity.OnBackPressed(); }); break;
            case "rotate": MainLoop.Invoke(Phone.Rotate); break;
            case "wait": Thread.Sleep(int.Parse(rest)); break;
            default: throw new InvalidOperationException("unknown command");
        }
    }

    static (string, string) Split(string s)
    {
        int i = s.IndexOf(' ');
        return i < 0 ? (s, "") : (s[..i], s[(i + 1)..]);
    }

    static Page Top => PhonePlatform.Current?.TopPage ?? throw new InvalidOperationException("no page on the screen");

    // The system browser covers the app: the user reaches the app's page again with back.
    static VisualElement FindShown(string path) => Browser.IsOpen ? throw new InvalidOperationException("the browser is in front of the app") : Find(path);

    static List<VisualElement> Children(Element e) => ((IElementController)e).LogicalChildren.OfType<VisualElement>().ToList();

    static IEnumerable<Element> Tree(Element e) => new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(Tree));

    // NAME (x:Name in the page's or a child view's name scope, or "page") then child indexes: StackLayoutLyrics/3/0.
    static VisualElement Find(string path)
    {
        var parts = path.Split('/');
        Element e = parts[0] == "page" ? Top : FindNamed(parts[0]) ?? throw new InvalidOperationException($"no element named {parts[0]}");
        foreach (var part in parts.Skip(1))
        {
            var children = Children(e);
            if (!int.TryParse(part, out int i) || i < 0 || i >= children.Count) throw new InvalidOperationException($"{path}: no child {part}");
            e = children[i];
        }
        return e as VisualElement ?? throw new InvalidOperationException($"{path} is not a visual element");
    }

    static Element FindNamed(string name) => NameScope.GetNameScope(Top)?.FindByName(name) as Element
        ?? Tree(Top).Select(e => e.StyleId == name ? e : NameScope.GetNameScope(e)?.FindByName(name) as Element).FirstOrDefault(e => e != null);

    /// <summary>
    /// Only visibility and enabled state are checked, so unlike a real touch, a view covered by
    /// another view or scrolled out of sight is still reached.
    /// </summary>
    static void CheckShown(VisualElement v)
    {
        for (Element e = v; e is VisualElement ve; e = e.Parent)
        {
            if (!ve.IsVisible) throw new InvalidOperationException("not visible");
            if (!ve.IsEnabled) throw new InvalidOperationException("not enabled");
        }
    }

    // A button's click, a switch's or check box's toggle, or the first tap recognizer of the element or its nearest ancestor.
    static void Tap(VisualElement v)
    {
        CheckShown(v);
        switch (v)
        {
            // Clicked is raised directly, without the Pressed and Released events that a real
            // touch on a button also raises.
            case Button button: ((IButtonController)button).SendClicked(); return;
            case Switch toggle: toggle.IsToggled = !toggle.IsToggled; return;
            case CheckBox box: box.IsChecked = !box.IsChecked; return;
        }
        foreach (var view in Under(v))
            if (view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap) { tap.SendTapped(view); return; }
        throw new InvalidOperationException("nothing to tap there");
    }

    static void Swipe(VisualElement v, SwipeDirection direction)
    {
        CheckShown(v);
        // The swipe is delivered with no finger travel, so the recognizer's Threshold never comes
        // into play.
        foreach (var view in Under(v))
            if (view.GestureRecognizers.OfType<SwipeGestureRecognizer>().FirstOrDefault(s => s.Direction.HasFlag(direction)) is SwipeGestureRecognizer swipe)
            { swipe.SendSwiped(view, direction); return; }
        throw new InvalidOperationException($"nothing there takes a {direction.ToString().ToLowerInvariant()} swipe");
    }

    // The views a touch on the element may land on, in the order tried: the element, its shown descendants, its ancestors.
    static IEnumerable<View> Under(VisualElement v)
    {
        foreach (var view in Tree(v).OfType<View>().Where(d => Shown(d, v))) yield return view;
        for (Element e = v.Parent; e is View view; e = e.Parent) yield return view;
    }

    static void Type(VisualElement v, string text)
    {
        CheckShown(v);
        switch (v)
        {
            // The whole text is set in one step, so TextChanged fires once rather than once per
            // keystroke as typing on a device does.
            case InputView input: input.Text = text; break;
            case Slider slider: slider.Value = double.Parse(text); break;
            case Stepper stepper: stepper.Value = double.Parse(text); break;
            default: throw new InvalidOperationException("not a text field");
        }
    }

    static void Screen()
    {
        var page = Top;
        var window = activity.Window;
        var ui = (SystemUiFlags)(int)window.DecorView.SystemUiVisibility;
        string Color(Android.Graphics.Color? c) => c == null ? "default" : "#" + c.Value.ToArgb().ToString("x8");
        Phone.Print($"page {page.GetType().Name} modals={PhonePlatform.Current.ModalStack.Count}{(Browser.IsOpen ? " browser=open" : "")}");
        Phone.Print($"system status-icons={(ui.HasFlag(SystemUiFlags.LightStatusBar) ? "dark" : "light")} status-color={Color(window.StatusBarColor)} " +
            $"navigation-icons={(ui.HasFlag(SystemUiFlags.LightNavigationBar) ? "dark" : "light")} navigation-color={Color(window.NavigationBarColor)} " +
            $"navigation-contrast={(window.NavigationBarContrastEnforced ? "on" : "off")} theme={Application.Current.RequestedTheme.ToString().ToLowerInvariant()}");
        var children = Children(page);
        for (int i = 0; i < children.Count; i++) Print(children[i], 0, "page/" + i);
        Phone.Print("end screen");
    }

    // INDENT TYPE NAME-OR-PATH ["TEXT"] [key=value ...]
    static void Print(VisualElement v, int depth, string path)
    {
        if (!v.IsVisible) return;
        string name = !string.IsNullOrEmpty(v.StyleId) && FindNamed(v.StyleId) == v ? v.StyleId : path;
        var line = new StringBuilder(new string(' ', depth * 2)).Append(v.GetType().Name).Append(' ').Append(name);
        string text = v switch
        {
            Label l => LabelText(l),
            Button b => b.Text,
            InputView input => input.Text,
            ContentView c when NameScope.GetNameScope(c) != null =>
                string.Join(" / ", Tree(c).OfType<Label>().Where(l => Shown(l, c)).Select(LabelText).Where(t => !string.IsNullOrEmpty(t))),
            _ => null,
        };
        if (!string.IsNullOrEmpty(text)) line.Append(" \"").Append(text).Append('"');
        void Add(string item) => line.Append(' ').Append(item);
        if (v.Opacity != 1) Add("opacity=" + v.Opacity.ToString("0.###"));
        if (v.Scale != 1) Add("scale=" + v.Scale.ToString("0.###"));
        foreach (var property in new[] { "State", "BlurRadius" })
            if (v.GetType().GetProperty(property)?.GetValue(v) is object value && value.ToString() != "0") Add(property.ToLowerInvariant() + "=" + value);
        static string Sides(Thickness t) => $"{t.Left:0.#},{t.Top:0.#},{t.Right:0.#},{t.Bottom:0.#}";
        if (v is View view && view.Margin != default) Add("margin=" + Sides(view.Margin));
        if (v is Layout layout && layout.Padding != default) Add("padding=" + Sides(layout.Padding));
        if (v is Label label) Add("fontsize=" + label.FontSize.ToString("0.#"));
        if (!v.IsEnabled) Add("disabled");
        switch (v)
        {
            case Switch s: Add(s.IsToggled ? "on" : "off"); break;
            case CheckBox c: Add(c.IsChecked ? "checked" : "unchecked"); break;
            case Slider s: Add("value=" + s.Value); break;
            case ScrollView s: Add("scroll-y=" + Math.Round(s.ScrollY)); break;
            case WebView w when w.Source is UrlWebViewSource u: Add("source=" + u.Url); break;
            case Image i when i.Source is UriImageSource u: Add("source=" + u.Uri); break;
            case Image i when i.Source is FileImageSource f: Add("source=" + f.File); break;
        }
        Phone.Print(line.ToString());
        var children = Children(v);
        for (int i = 0; i < children.Count; i++) Print(children[i], depth + 1, name + "/" + i);
    }

    static string LabelText(Label l) => l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text;

    static bool Shown(VisualElement v, Element root)
    {
        for (Element e = v; e != root && e is VisualElement ve; e = e.Parent) if (!ve.IsVisible) return false;
        return true;
    }
}
