// Stand-in for the Android implementation of Xamarin.Essentials 1.8.1: the members the app uses, with the package's
// public signatures, working on the phone stand-in (preferences in its data folder, the launcher and the system browser).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Stub;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static Activity CurrentActivity { get; private set; }

        /// <summary>
        /// In this stub Init only stores the activity, so CurrentActivity stays the one passed
        /// here; Xamarin.Essentials instead tracks the activity lifecycle to keep it current.
        /// </summary>
        public static void Init(Activity activity, Bundle bundle) => CurrentActivity = activity;
    }

    public class NotImplementedInReferenceAssemblyException : NotImplementedException
    {
        public NotImplementedInReferenceAssemblyException()
            : base("This functionality is not implemented in the portable version of this assembly. You should reference the NuGet package from your main application project in order to reference the platform-specific implementation.")
        {
        }
    }

    // The app's shared preferences: one JSON file in the phone's data folder.
    public static class Preferences
    {
        static readonly object gate = new object();
        static string FilePath => Path.Combine(Phone.DataDir, "shared_prefs", "xamarinessentials.json");

        static Dictionary<string, string> Load() => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();

        static void Save(Dictionary<string, string> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(values));
            File.Move(FilePath + ".tmp", FilePath, true);
        }

        public static string Get(string key, string defaultValue)
        {
            lock (gate) return Load().TryGetValue(key, out var value) ? value : defaultValue;
        }

        public static void Set(string key, string value)
        {
            lock (gate)
            {
                var values = Load();
                if (value == null) values.Remove(key); else values[key] = value;
                Save(values);
            }
        }

        public static void Remove(string key)
        {
            lock (gate)
            {
                var values = Load();
                if (values.Remove(key)) Save(values);
            }
        }
    }

    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri)) throw new ArgumentNullException(nameof(uri));
            return OpenAsync(new Uri(uri));
        }

        public static Task OpenAsync(Uri uri)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            Phone.Print("open: " + uri.OriginalString);
            return Task.CompletedTask;
        }
    }

    public class WebAuthenticatorResult
    {
        public WebAuthenticatorResult() { }

        // The callback's query and fragment parameters become the properties.
        public WebAuthenticatorResult(Uri uri)
        {
            foreach (var part in new[] { uri.Query, uri.Fragment })
                foreach (var pair in part.TrimStart('?', '#').Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = pair.Split('=', 2);
                    Properties[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
                }
        }

        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }

    // Signs in through the phone's system browser: done when a navigation reaches the callback URL's scheme;
    // the back button cancels it (TaskCanceledException).
    public static class WebAuthenticator
    {
        static TaskCompletionSource<WebAuthenticatorResult> pending;

        public static Task<WebAuthenticatorResult> AuthenticateAsync(Uri url, Uri callbackUrl)
        {
            pending?.TrySetCanceled();
            var tcs = pending = new TaskCompletionSource<WebAuthenticatorResult>();
            Browser.Open(url.OriginalString, next =>
            {
                if (!next.StartsWith(callbackUrl.Scheme + ":", StringComparison.OrdinalIgnoreCase)) return true;
                Browser.Close(false);
                tcs.TrySetResult(new WebAuthenticatorResult(new Uri(next)));
                return false;
            }, () => tcs.TrySetCanceled());
            return tcs.Task;
        }
    }

    public enum DisplayOrientation { Unknown, Portrait, Landscape }

    public enum DisplayRotation { Unknown, Rotation0, Rotation90, Rotation180, Rotation270 }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density, DisplayOrientation orientation, DisplayRotation rotation)
        {
            Width = width; Height = height; Density = density; Orientation = orientation; Rotation = rotation;
        }

        public double Width { get; }
        public double Height { get; }
        public double Density { get; }
        public DisplayOrientation Orientation { get; }
        public DisplayRotation Rotation { get; }
    }

    public class DisplayInfoChangedEventArgs : EventArgs
    {
        public DisplayInfoChangedEventArgs(DisplayInfo displayInfo) => DisplayInfo = displayInfo;
        public DisplayInfo DisplayInfo { get; }
    }

    public static class DeviceDisplay
    {
        static EventHandler<DisplayInfoChangedEventArgs> changed;

        /// <summary>
        /// Here rotation comes from orientation alone, so it is only ever Rotation0 or Rotation90;
        /// Xamarin.Essentials reports the display's actual rotation, 180 and 270 included.
        /// </summary>
        static DeviceDisplay() => Phone.DisplayChanged += () => changed?.Invoke(null, new DisplayInfoChangedEventArgs(new DisplayInfo(
            Phone.WidthPx, Phone.HeightPx, Phone.Density,
            Phone.Landscape ? DisplayOrientation.Landscape : DisplayOrientation.Portrait,
            Phone.Landscape ? DisplayRotation.Rotation90 : DisplayRotation.Rotation0)));

        public static event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged
        {
            add => changed += value;
            remove => changed -= value;
        }
    }
}
