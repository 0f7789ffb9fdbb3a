/*
 * Runs the main player page: it restores saved credentials, signs in to the Spotify Web API, then
 * polls the current playback every 2 seconds and mirrors it into the track labels, artwork and
 * lyrics. The constructor applies the settings and the per-platform and per-theme appearance, then
 * starts a background thread that picks either the login flow or the token flow and also fetches
 * the version notice and the Premium ad text. Once Button_Clicked has loaded the user profile, it
 * starts the poll timer. Each poll result goes through TimerUpdatePlaybackStateViaAPI_Elapsed to
 * UpdateWindowPlaybackState on the main thread. That method updates PlaybackState, and when the
 * track URI changes it refreshes the artwork and reloads the lyrics.
 */
using System;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Threading;
using SpotifyAPI;
using Lyricify_for_Spotify;
using System.Timers;
using Timer = System.Timers.Timer;
using SpotifyAPI.Web;
using System.Linq;

using System.Diagnostics;

using Lyricify_Mobile.Helpers.Server;
using Lyricify_Mobile.Helpers;
using static Lyricify_Mobile.Controls.BlurredImage;
using Lyricify_Mobile.Controls;

#nullable enable

namespace Lyricify_Mobile
{
    public partial class MainPage : ContentPage
    {
        public static Lyricify_for_Spotify.Lyrics[] Lyrics;

        /// <summary>
        /// Fires every 100 ms; its Elapsed handler is attached in the constructor.
        /// </summary>
        private readonly Timer timerUpdateLyrics = new Timer() { Interval = 100 };
        /// <summary>
        /// Polls the player endpoint every 2000 ms. Button_Clicked starts it only after the profile
        /// request succeeds, and the 429 handler stops and restarts it.
        /// </summary>
        private readonly Timer timerUpdatePlaybackStateViaAPI = new Timer() { Interval = 2000 };

        /// <summary>
        /// Static copy of App.SpotifyAPIClient, assigned in Button_Clicked just before the profile
        /// request.
        /// </summary>
        public static SpotifyClient SpotifyAPIClient;

        /// <summary>
        /// DateTime.MinValue means no programmatic scroll has happened yet; ScrollViewScrollTo
        /// stamps it.
        /// </summary>
        private DateTime lastAutoScrollTime = DateTime.MinValue;
        private bool isFirstScroll = true;
        private readonly double dotHeight = 66;

        private bool firstAutoScrollFlag;
        private int LyricsSwipeGestureRecognizer_Swiped_Count;

        /// <summary>
        /// The order matters here: the editors are filled from settings before the background
        /// thread reads EditorDebug.Text to decide how to sign in.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();
            timerUpdateLyrics.Elapsed += TimerUpdateLyrics_Elapsed;

            timerUpdatePlaybackStateViaAPI.Elapsed += TimerUpdatePlaybackStateViaAPI_Elapsed;

            // The stored refresh token is placed in the editor, and that editor's text is what the
            // startup thread later tests for emptiness.
            EditorDebug.Text = SettingsHelper.Settings.RefreshToken;
            EditorClientID.Text = SettingsHelper.Settings.CustomClientId;
            EditorClientSecret.Text = SettingsHelper.Settings.CustomClientSecret;
            SettingsChanged();

            if (Device.RuntimePlatform == "iOS" || Device.RuntimePlatform == "Android")
            {
                GridIosBlurCover.IsVisible = true;
            }
            if (Device.RuntimePlatform == "macOS")
            {
                Xamarin.CommunityToolkit.Effects.CornerRadiusEffect.SetCornerRadius(FrameImageArtwork, 6);
            }

            // When the device-info service is missing, the null-conditional gives null, which is
            // not true, so the forced-marquee grid stays hidden.
            if (DependencyService.Get<IDeviceInfo>()?.IsXiaomi15() == true)
            {
                GridMarqueeLabel120ForceEnable.IsVisible = true;
                foreach (var item in GridMarqueeLabel120ForceEnable.Children)
                {
                    if (item is MarqueeLabel ml)
                    {
                        ml.IsMarquee = true;
                    }
                }
            }

            // Sets the colours of the login overlays once at construction; the dark and light
            // branches swap the same two shades.
            if (Application.Current!.RequestedTheme == OSAppTheme.Dark)
            {
                GridLoggingIn.BackgroundColor = new Color(0.1529411764705882, 0.1529411764705882, 0.1529411764705882);
                
                GridLoginWaitingPage.BackgroundColor = new Color(0.1529411764705882, 0.1529411764705882, 0.1529411764705882);
                LabelLoggingIn.TextColor = new Color(0.9333333333333333, 0.9333333333333333, 0.9333333333333333);
            }
            else
            {
                GridLoggingIn.BackgroundColor = new Color(0.9333333333333333, 0.9333333333333333, 0.9333333333333333);
                GridLoginWaitingPage.BackgroundColor = new Color(0.9333333333333333, 0.9333333333333333, 0.9333333333333333);
                LabelLoggingIn.TextColor = new Color(0.1529411764705882, 0.1529411764705882, 0.1529411764705882);
            }

            // The 100 ms sleep and the marshal to the main thread let the page finish setting up
            // before the login overlays are hidden or a login handler runs.
            new Thread(async () =>
            {
                Thread.Sleep(100);
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (string.IsNullOrWhiteSpace(EditorDebug.Text))
                    {
                        // Without a stored token, WPF only hides the "logging in" overlay, and
                        // every other platform goes straight into the login flow with null
                        // arguments.
                        if (Device.RuntimePlatform == Device.WPF)
                        {
                            GridLoggingIn.IsVisible = false;
                        }
                        else
                        {
                            ButtonLogin_Clicked(null!, null!);
                        }
                    }
                    else
                    {
                        // A stored token skips the login UI and continues through
                        // ButtonGo_Clicked, passing the real button as sender.
                        GridLoggingIn.IsVisible = false;
                        ButtonGo_Clicked(ButtonGo, null!);
                    }
                });

                // Notice
                try
                {
                    // The notice is a version string. A value that Version cannot parse throws,
                    // and the empty catch below absorbs that, so startup goes on without a notice.
                    var notice = await Calls.CheckLastestVersion();
                    if (!String.IsNullOrEmpty(notice))
                    {
                        Version version = new Version(notice);
                        // Worked example: notice "2.1.0" against an App.Version of 2.0.5 sets the
                        // flag and shows a toast. ToString(3) prints both versions with three
                        // components.
                        if (version > App.Version)
                        {
                            App.NewVersionAvailable = true;
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                DependencyService.Get<IToast>().ShortAlert(string.Format(App.StringResource("String.Message.NewVersion"), version.ToString(3)) + Environment.NewLine + string.Format(App.StringResource("String.Message.CurrentVersion"), App.Version.ToString(3)));
                            });
                        }
                    }
                }
                catch { }

                // Premium Ad
                try
                {
                    // The ad text is stored only when it is non-empty, so a blank reply leaves any
                    // earlier App.PremiumAd in place.
                    var notice = await Calls.GetSpotifyPremiumAd();
                    if (!String.IsNullOrEmpty(notice))
                    {
                        App.PremiumAd = notice;
                    }
                }
                catch { }
            }).Start();

            Application.Current!.RequestedThemeChanged += Current_RequestedThemeChanged;
            // The handler is called once by hand with null event args so the current theme's
            // colours apply at startup; the handler never reads the args.
            Current_RequestedThemeChanged(this, null!);

            // On phones, a change of display info such as rotation or a density change recomputes
            // the lyrics margins.
            if (Device.RuntimePlatform == "iOS" || Device.RuntimePlatform == "Android")
            {
                Xamarin.Essentials.DeviceDisplay.MainDisplayInfoChanged += (o, e) =>
                {
                    UpdateLyricsLayoutMargin();
                };
            }
        }

        /// <summary>
        /// On iOS the system bold-text accessibility flag overwrites the stored BoldText setting. A
        /// missing service yields false. The fonts are then reapplied.
        /// </summary>
        public void SettingsChanged()
        {
            if (Device.RuntimePlatform == "iOS")
            {
                SettingsHelper.Settings.BoldText = DependencyService.Get<IUiAccessibility>()?.IsBoldTextEnabled() ?? false;
            }

            UpdateBoldText();
        }

        /// <summary>
        /// Each label moves up one weight step when bold text is on: the name goes from SemiBold to
        /// Heavy and the artist from Regular to SemiBold. Dynamic resources let the font keys
        /// resolve from app resources.
        /// </summary>
        public void UpdateBoldText()
        {
            if (SettingsHelper.Settings.BoldText)
            {
                LabelTrackName.SetDynamicResource(Label.FontFamilyProperty, "Font.Apple.Heavy");
                LabelTrackArtist.SetDynamicResource(Label.FontFamilyProperty, "Font.Apple.SemiBold");
            }
            else
            {
                LabelTrackName.SetDynamicResource(Label.FontFamilyProperty, "Font.Apple.SemiBold");
                LabelTrackArtist.SetDynamicResource(Label.FontFamilyProperty, "Font.Apple.Regular");
            }
        }

        /// <summary>
        /// Recolours the welcome labels, the login labels and the editors for the current theme. It
        /// also sets the darkening layer over the blur: 0.3 on iOS and 0.2 elsewhere in dark mode,
        /// 0.15 and 0.05 in light mode.
        /// </summary>
        private void Current_RequestedThemeChanged(object sender, AppThemeChangedEventArgs e)
        {
            Color labelColor = Application.Current!.RequestedTheme == OSAppTheme.Dark ? new Color(0.9333333333333333, 0.9333333333333333, 0.9333333333333333) : new Color(0.1529411764705882, 0.1529411764705882, 0.1529411764705882);
            foreach (var child in GridWelcome.Children)
            {
                if (child is Label l)
                {
                    l.TextColor = labelColor;
                }
            }
            LabelLyricifyIcon.TextColor = labelColor;
            LabelLyricifyIcon2.TextColor = labelColor;

            LabelCustomClient.TextColor = labelColor;
            LabelToken.TextColor = labelColor;
            LabelLoginNotice.TextColor = labelColor;
            LabelLoginNotice2.TextColor = labelColor;
            EditorDebug.TextColor = Application.Current!.RequestedTheme == OSAppTheme.Dark ? Color.LightGray : Color.DimGray;
            EditorClientID.TextColor = EditorDebug.TextColor;
            EditorClientSecret.TextColor = EditorDebug.TextColor;

            LabelDebug.TextColor = Application.Current!.RequestedTheme == OSAppTheme.Dark ? Color.Red : Color.DarkRed;

            if (Application.Current!.RequestedTheme == OSAppTheme.Dark)
            {
                StackLayoutMain.BackgroundColor = new Color(0.1529411764705882, 0.1529411764705882, 0.1529411764705882);
                GridIosBlurCoverDarkerCover.Opacity = Device.RuntimePlatform == "iOS" ? 0.3 : 0.2;
            }
            else
            {
                StackLayoutMain.BackgroundColor = new Color(0.9333333333333333, 0.9333333333333333, 0.9333333333333333);
                GridIosBlurCoverDarkerCover.Opacity = Device.RuntimePlatform == "iOS" ? 0.15 : 0.05;
            }
        }

        /// <summary>
        /// Checked before and after the profile request in Button_Clicked, so a set flag stops the
        /// login before any grid or timer is touched.
        /// </summary>
        private bool isCancelled;

        /// <summary>
        /// Null until Button_Clicked has fetched the current user's profile.
        /// </summary>
        public static PrivateUser? SpotifyPrivateUser = null;

        /// <summary>
        /// The cast throws when PlaybackStateAPI is null or its item is not a FullTrack (an
        /// episode, for example); the catch turns both cases into null.
        /// </summary>
        public static FullTrack PlaybackItem
        {
            get
            {
                try
                {
                    return (FullTrack)PlaybackStateAPI.Item;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// A custom client is used only when both trimmed ID and secret are exactly 32 characters
        /// long. Otherwise both values are cleared, so a half-filled pair never reaches App.
        /// </summary>
        private void UpdateCustomApiClient()
        {
            if (EditorClientID.Text?.Trim()?.Length == 32 && EditorClientSecret.Text?.Trim()?.Length == 32)
            {
                App.clientId = EditorClientID.Text.Trim();
                App.clientSecret = EditorClientSecret.Text.Trim();
            }
            else
            {
                App.clientId = null;
                App.clientSecret = null;
            }
        }

        /// <summary>
        /// Login step: refreshes the custom client settings, loads the user profile, and on success
        /// starts playback polling, hides all three overlay grids and requests lyrics.
        /// </summary>
        async void Button_Clicked(object sender, EventArgs e)
        {
            UpdateCustomApiClient();

            Debug.WriteLine("Start");
            Debug.WriteLine(App.ClientToken?.IsExpired);
            Debug.WriteLine(App.ClientToken?.Expires?.ToString());

            if (isCancelled)
            {
                return;
            }

            Debug.WriteLine("TokenOK");
            if (isCancelled)
            {
                return;
            }

            try
            {
                SpotifyAPIClient = App.SpotifyAPIClient;
                // The profile request is the step that proves the credentials work; any failure
                // drops to the catch and back to the welcome screen.
                SpotifyPrivateUser = await SpotifyAPIClient.UserProfile.Current();
                if (isCancelled)
                {
                    return;
                }
                timerUpdatePlaybackStateViaAPI.Start();
                GridLoggingIn.IsVisible = false;
                GridWelcome.IsVisible = false;
                GridLoginWaitingPage.IsVisible = false;

                // The returned task is not awaited, so lyrics load in the background while the
                // handler finishes.
                LoadLyrics(true);
            }
            catch (Exception e2)
            {
                Debug.WriteLine(e2);
                // After a failed login the handler waits one second before the alert, then shows
                // the welcome grid again.
                await Task.Delay(1000);
                await DisplayAlert("", "Failed: " + e2.Message, "OK");
                GridLoggingIn.IsVisible = false;
                GridWelcome.IsVisible = true;
                GridLoginWaitingPage.IsVisible = false;
            }
        }

        /// <summary>
        /// Clears the saved token and the editor, so on the next launch the startup thread finds an
        /// empty token and opens the login flow.
        /// </summary>
        void ButtonClear_Clicked(object sender, EventArgs e)
        {
            SettingsHelper.Settings.RefreshToken = null;
            EditorDebug.Text = "";
        }

        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread, so only the stored playback is set
        /// here; all UI work goes through BeginInvokeOnMainThread.
        /// </summary>
        private async void TimerUpdatePlaybackStateViaAPI_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // AdditionalTypes.All also returns episodes, so the type check below filters out
                // anything that is not a track. "from_token" takes the market from the signed-in
                // account.
                var playback = await App.SpotifyAPIClient.Player.GetCurrentPlayback(new PlayerCurrentPlaybackRequest(PlayerCurrentPlaybackRequest.AdditionalTypes.All)
                {
                    Market = "from_token",
                    Locale = GetLocale()
                });
                // Stored for every successful reply, including non-track playback. The UI-facing
                // PlaybackStateAPI is set only for tracks.
                PlaybackStateAPIRealTime = playback;

                bool goodPlayback = false;
                // Reading the type sits in its own try, so a null reply leaves goodPlayback false
                // instead of reaching the outer catch.
                try
                {
                    if (playback.CurrentlyPlayingType == "track")
                    {
                        goodPlayback = true;
                    }
                }
                catch { }

                if (goodPlayback)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        UpdateWindowPlaybackState(playback);
                    });
                }
            }
            catch (Exception ex)
            {
                // Only rate-limit errors get handling; any other exception is ignored, and the
                // next tick simply tries again.
                if (ex is APITooManyRequestsException tooManyRequests)
                {
                    timerUpdatePlaybackStateViaAPI.Stop();
                    // Stops polling during the back-off and restarts it after the wait, so no
                    // further requests go out while the service is limiting. The whole RetryAfter
                    // is added, and the interval divided by 1000 (2000 / 1000 = 2 ms) is
                    // subtracted. With RetryAfter at 0 ms the wait is 1000 - 2 = 998 ms; Math.Max
                    // keeps the delay from going negative.
                    await Task.Delay((int)Math.Max(0, 1000 + tooManyRequests.RetryAfter.TotalMilliseconds - timerUpdatePlaybackStateViaAPI.Interval / 1000));
                    timerUpdatePlaybackStateViaAPI.Start();
                }
            }
        }

        /// <summary>
        /// Returns the name of the current UI culture's CompareInfo, sent as the request locale.
        /// </summary>
        private string GetLocale()
        {
            return System.Globalization.CultureInfo.CurrentUICulture.CompareInfo.Name;
        }

        /// <summary>
        /// Applies one poll result on the main thread. It stores the result in PlaybackStateAPI,
        /// copies device and track fields into PlaybackState, and refreshes labels, artwork and
        /// lyrics only when the track URI differs from the one last shown.
        /// </summary>
        private async void UpdateWindowPlaybackState(CurrentlyPlayingContext playback)
        {
            if (playback is null)
            {
                return;
            }
            PlaybackStateAPI = playback;

            bool goodPlayback = false;
            try
            {
                // Checks again that the item really is a FullTrack, because the cast further down
                // depends on it.
                if (playback.CurrentlyPlayingType == "track" && playback.Item is FullTrack)
                {
                    goodPlayback = true;
                }
            }
            catch { }

            if (goodPlayback)
            {
                // Playback on a device whose name contains "Web Player" has its start time moved
                // 600 ms earlier. When Device is null, PlaybackState keeps the values from the
                // previous update, and the URI check below compares against those.
                var webPlayerOffset = 0;
                if (playback.Device != null)
                {
                    if (playback.Device.Name.Contains("Web Player"))
                    {
                        webPlayerOffset = 600;
                    }
                    PlaybackState.IsPlaying = playback.IsPlaying;
                    PlaybackState.IsShuffle = playback.ShuffleState;
                    // An unrecognised repeat string matches none of these branches and keeps the
                    // previous RepeatState.
                    if (playback.RepeatState == "off")
                    {
                        PlaybackState.RepeatState = Lyricify_for_Spotify.SpotifyHelper.RepeatState.Off;
                    }
                    else if (playback.RepeatState == "context")
                    {
                        PlaybackState.RepeatState = Lyricify_for_Spotify.SpotifyHelper.RepeatState.Context;
                    }
                    else if (playback.RepeatState == "track")
                    {
                        PlaybackState.RepeatState = Lyricify_for_Spotify.SpotifyHelper.RepeatState.Track;
                    }
                    // StartTime is the tick count at which the track would have begun. Example:
                    // TickCount 100000 and progress 30000 give 70000, or 69400 for a web player.
                    // It is rewritten only when it drifts more than 500 ms, so small differences
                    // between polls do not make it jump.
                    if (Math.Abs((PlaybackState.StartTime) - (Environment.TickCount - playback.ProgressMs - webPlayerOffset)) > 500)
                    {
                        PlaybackState.StartTime = Environment.TickCount - playback.ProgressMs - webPlayerOffset;
                    }
                    var item = (FullTrack)playback.Item;
                    PlaybackState.Id = item.Id;
                    PlaybackState.Uri = item.Uri;
                    PlaybackState.TrackName = item.Name;
                    PlaybackState.TrackLength = item.DurationMs;
                    // A fresh array sized to the artist count replaces the old one, so a previous
                    // track's extra artists never remain.
                    PlaybackState.Artists = new string[item.Artists.Count];
                    for (int i = 0; i < item.Artists.Count; i++)
                    {
                        PlaybackState.Artists[i] = item.Artists[i].Name;
                    }
                }

                // LabelTrackID holds the URI last shown, so it serves as the change marker; it is
                // written below before the lyrics reload starts.
                if (LabelTrackID.Text != PlaybackState.Uri)
                {
                    // new song

                    if (BreathingDots.IsRunning)
                    {
                        BreathingDots.Stop();
                    }

                    LabelTrackName.Text = ChineseConvertor.Locale(PlaybackState.TrackName);
                    LabelTrackArtist.Text = ChineseConvertor.Locale(PlaybackState.ArtistEndWithAnd);
                    LabelTrackID.Text = PlaybackState.Uri;

                    try
                    {
                        var lowImageUrl = SpotifyHelper.GetMediumQualityImageFromImageList(((FullTrack)playback.Item).Album.Images);
                        // All image views get the medium-quality album image, cached for 14 days.
                        // Any failure, such as an empty image list or a bad URL, lands in the
                        // empty catch and keeps the previous artwork.
                        if (ImageArtwork.Source == null || !ImageArtwork.Source.Equals(lowImageUrl))
                        {
                            ImageBlurredBackground.Source = new UriImageSource()
                            {
                                Uri = new Uri(lowImageUrl),
                                CachingEnabled = true,
                                CacheValidity = new TimeSpan(14, 0, 0, 0)
                            };
                            ImageBlurredBackground2.Source = new UriImageSource()
                            {
                                Uri = new Uri(lowImageUrl),
                                CachingEnabled = true,
                                CacheValidity = new TimeSpan(14, 0, 0, 0)
                            };
                            ImageArtwork.Source = new UriImageSource()
                            {
                                Uri = new Uri(lowImageUrl),
                                CachingEnabled = true,
                                CacheValidity = new TimeSpan(14, 0, 0, 0)
                            };

                            // Android has one more blurred artwork background that gets the same
                            // source.
                            if (Device.RuntimePlatform == "Android")
                            {
                                ImageArtworkAndroidBlurredBackground.Source = new UriImageSource()
                                {
                                    Uri = new Uri(lowImageUrl),
                                    CachingEnabled = true,
                                    CacheValidity = new TimeSpan(14, 0, 0, 0)
                                };
                            }
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        // A failed lyrics load shows its message as a toast and is retried once; a
                        // second failure only shows its toast.
                        await LoadLyrics(true);
                    }
                    catch (Exception ee)
                    {
                        DependencyService.Get<IToast>().ShortAlert(ee.Message);
                        try
                        {
                            await LoadLyrics(true);
                        }
                        catch (Exception ee2)
                        {
                            DependencyService.Get<IToast>().ShortAlert(ee2.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delegates to GetLyrics and passes isRefresh through unchanged.
        /// </summary>
        async Task LoadLyrics(bool isRefresh = false)
        {
            // Get lyrics from network
            await GetLyrics(isRefresh);
        }

        /// <summary>
        /// lastAutoScrollTime is stamped before the await, so it records when the jump was
        /// requested. With animated set to false the position changes at once.
        /// </summary>
        private async Task ScrollViewScrollTo(double to)
        {
            this.lastAutoScrollTime = DateTime.Now;
            await this.ScrollViewLyrics.ScrollToAsync(0, to, animated: false);
        }

        int GetCurrentAdditionalLines(int line)
        {
            // A current line more than 10 px below the visible bottom (grid height plus scroll
            // offset) gives 0 at once.
            if (StackLayoutLyrics.Children[line] is ContentView current && current.Y > GridLyrics.Height + ScrollViewPositionY + 10)
            {
                return 0;
            }

            var lines = 0;
            // The scan starts two lines above the current one and skips, without counting, any
            // child that is not a ContentView. When line is below 2 the loop does not run and the
            // result is 0.
            for (int i = line - 2; i >= 0; i--)
            {
                if (StackLayoutLyrics.Children[i] is ContentView view)
                {
                    if (view.Y - ScrollViewPositionY < 30)
                    {
                        break;
                    }
                    lines += 1;
                }
            }
            return lines;
        }

        /// <summary>
        /// Vertical scroll offset of the lyrics ScrollView, which the layout checks above compare
        /// against.
        /// </summary>
        private double ScrollViewPositionY
        {
            get
            {
                return ScrollViewLyrics.ScrollY;
            }
        }

        private const double a = 0.882;

        private const double k = 0.836;

        private const double m = 3.08;

        private const double n = 3.14;
    }
}
