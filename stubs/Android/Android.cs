// Stand-in for Mono.Android: the Android API members the Android head calls, answered from one phone profile (Android.Stub.Phone).
using System;
using Android.Content.Res;
using Android.Stub;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }

    public class Activity : Content.Context
    {
        public Views.Window Window { get; } = new Views.Window();
        public bool IsFinishing { get; private set; }
        protected virtual void OnCreate(OS.Bundle savedInstanceState) { }
        public virtual void OnBackPressed() => Finish();
        /// <summary>
        /// Here Finish only sets IsFinishing and prints; on Android it also ends the activity.
        /// </summary>
        public void Finish() { IsFinishing = true; Phone.Print("finished"); }
        internal void PerformCreate(OS.Bundle bundle) => OnCreate(bundle);
    }

    public class Application : Content.Context
    {
        public static Content.Context Context { get; } = new Application();
    }
}

namespace Android.Content
{
    public abstract class Context
    {
        public virtual Resources Resources => Phone.Resources;
    }
}

namespace Android.Content.Res
{
    [Flags]
    public enum UiMode { TypeNormal = 0x01, NightNo = 0x10, NightYes = 0x20, NightMask = 0x30 }

    public class Configuration
    {
        public UiMode UiMode => UiMode.TypeNormal | (Phone.Night ? UiMode.NightYes : UiMode.NightNo);
    }

    public class Resources
    {
        static readonly string[] dimens = { "status_bar_height", "navigation_bar_height" };
        public Configuration Configuration { get; } = new Configuration();
        public Util.DisplayMetrics DisplayMetrics { get; } = new Util.DisplayMetrics();
        /// <summary>
        /// Only status_bar_height and navigation_bar_height in the android package resolve here.
        /// Other names give 0, whereas Android resolves all its resources.
        /// </summary>
        public int GetIdentifier(string name, string defType, string defPackage) =>
            defType == "dimen" && defPackage == "android" && Array.IndexOf(dimens, name) is int i and >= 0 ? 0x01050000 + i : 0;
        public int GetDimensionPixelSize(int id) => id switch
        {
            0x01050000 => Phone.StatusBarPx,
            0x01050001 => Phone.NavigationBarPx,
            _ => throw new NotFoundException("Resource ID #0x" + id.ToString("x")),
        };
        public class NotFoundException : Exception { public NotFoundException(string message) : base(message) { } }
    }
}

namespace Android.Util
{
    public class DisplayMetrics
    {
        public float Density => Phone.Density;
    }
}

namespace Android.Graphics
{
    public readonly struct Color
    {
        readonly int argb;
        public Color(int argb) => this.argb = argb;
        public static Color Transparent => new Color(0);
        public int ToArgb() => argb;
    }
}

namespace Android.OS
{
    public sealed class Bundle { }

    public enum BuildVersionCodes { Lollipop = 21, M = 23, O = 26, P = 28, Q = 29 }

    public static class Build
    {
        public static string Manufacturer => Phone.Manufacturer;
        public static string Model => Phone.Model;
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)Phone.SdkInt;
        }
    }
}

namespace Android.Views
{
    [Flags]
    public enum StatusBarVisibility { Visible = 0, Hidden = 1 }

    [Flags]
    public enum SystemUiFlags
    {
        Visible = 0, LightNavigationBar = 0x10, LayoutStable = 0x100, LayoutHideNavigation = 0x200,
        LayoutFullscreen = 0x400, LightStatusBar = 0x2000,
    }

    [Flags]
    public enum WindowManagerFlags
    {
        TranslucentStatus = 0x4000000, TranslucentNavigation = 0x8000000, DrawsSystemBarBackgrounds = unchecked((int)0x80000000),
    }

    public class Window
    {
        internal WindowManagerFlags Flags;
        internal Graphics.Color? StatusBarColor, NavigationBarColor;
        public View DecorView { get; } = new View();
        public bool NavigationBarContrastEnforced { get; set; } = true;
        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
        public void SetStatusBarColor(Graphics.Color color) => StatusBarColor = color;
        public void SetNavigationBarColor(Graphics.Color color) => NavigationBarColor = color;
    }

    public class View
    {
        public StatusBarVisibility SystemUiVisibility { get; set; }
        /// <summary>
        /// Always a new object here; on Android this is null while the view is not attached to a
        /// window.
        /// </summary>
        public WindowInsets RootWindowInsets => new WindowInsets();
    }

    public class WindowInsets
    {
        public DisplayCutout DisplayCutout => Phone.Cutout ? new DisplayCutout() : null;
    }

    public class DisplayCutout
    {
        // The camera hole sits at the top edge of the portrait screen; a rotation moves it to the left edge.
        public int SafeInsetLeft => Phone.Landscape ? Phone.CutoutPx : 0;
        public int SafeInsetTop => Phone.Landscape ? 0 : Phone.CutoutPx;
        public int SafeInsetRight => 0;
        public int SafeInsetBottom => 0;
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast
    {
        readonly string text;
        Toast(string text) => this.text = text;
        /// <summary>
        /// The context and duration are ignored here, and Show prints the text instead of
        /// displaying it.
        /// </summary>
        public static Toast MakeText(Content.Context context, string text, ToastLength duration) => new Toast(text);
        public void Show() => Phone.Print("toast: " + text);
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) => FullName = fullName;
        public string FullName { get; }
        public bool IsApplication { get; set; }
    }

    public static class ResourceIdManager
    {
        /// <summary>
        /// Empty here; in Xamarin.Android it updates the resource ID fields of referenced
        /// libraries.
        /// </summary>
        public static void UpdateIdValues() { }
    }
}
