/*
 * Keeps the state the whole app shares in static members: Spotify client credentials, token and
 * API client, update flags, and lookup of localized strings. The constructor runs the toolkit
 * initializer and loads saved settings before it creates MainPage, so the page is built with those
 * settings in place.
 */
using System;
using System.Globalization;
using Lyricify_Mobile.Helpers;
using Lyricify_Mobile.Services;
using SpotifyAPI.Web;
using Xamarin.CommunityToolkit.Initializer;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

[assembly: XamlCompilation(XamlCompilationOptions.Compile)]

namespace Lyricify_Mobile
{
    public partial class App : Application
    {
        /// <summary>
        /// The app's own Spotify client, used when no custom client is set.
        /// </summary>
        private const string AppClientId = "4c3b8e2a9d1f4a6b8e0c7d5f3a2b1c9e";
        private const string AppClientSecret = "9ff3bcff2243182040e21a35f4d81590";

        public static Version Version => typeof(App).Assembly.GetName().Version;
        public static string ReleaseType = "Release";
        public static bool NewVersionAvailable;
        public static string PremiumAd;

        /// <summary>
        /// The custom client, null when none is set.
        /// </summary>
        public static string clientId;
        public static string clientSecret;
        /// <summary>
        /// An empty custom value falls back to the built-in client, just as null does.
        /// </summary>
        public static string ClientId => string.IsNullOrEmpty(clientId) ? AppClientId : clientId;
        public static string ClientSecret => string.IsNullOrEmpty(clientSecret) ? AppClientSecret : clientSecret;
        public static TokenInfo ClientToken;

        public static SpotifyClient SpotifyAPIClient;
        public static string SpotifyRefreshToken;

        /// <summary>
        /// Only these exact culture names match, so "zh-Hant-TW" or "zh-Hant" gives false.
        /// </summary>
        public static bool TraditionalChinese => CultureInfo.CurrentUICulture.Name is "zh-TW" or "zh-HK" or "zh-MO";

        public static UserPreferences UserPreferences { get; } = new UserPreferences();

        public App()
        {
            InitializeComponent();

            new XCTInitCaller().CallInit();
            SettingsHelper.LoadSettings();

            MainPage = new MainPage();
        }

        public static string StringResource(string key)
        {
            // A missing key gives back the key itself, and a resource that is not a string gives
            // null.
            return Current.Resources.TryGetValue(key, out var value) ? value as string : key;
        }

        public static string StringResource(string key, params object[] args)
        {
            // When the key is missing, the key itself is used as the format string.
            return string.Format(StringResource(key), args);
        }

        public class TokenInfo
        {
            public DateTime? Expires { get; set; }
            /// <summary>
            /// A token with no expiry time counts as expired, and the check compares against local
            /// time.
            /// </summary>
            public bool IsExpired => Expires == null || Expires <= DateTime.Now;
        }
    }
}
