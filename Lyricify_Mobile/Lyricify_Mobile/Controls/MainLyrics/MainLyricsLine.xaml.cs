/*
 * Shows one lyric line and animates it as playback moves. The constructor fixes alignment,
 * visibility, fonts and platform tweaks from the lyrics entry and settings. After that the caller
 * drives the look by setting State, which applies fades, colour, scale and blur using timing and
 * blur values shared on MainPage. With the pulling effect on, scale animations wait on background
 * threads for a delay of MainPage.PullingDelay times the lines in the last scroll, then run on the
 * main thread. Tapping the line seeks playback to the line's start time and plays a short press
 * animation.
 */
using Lyricify_for_Spotify;
using Lyricify_Mobile.Helpers;
using Newtonsoft.Json;
using SpotifyAPI.Web;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Lyricify_Mobile.Controls.MainLyrics
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainLyricsLine : ContentView
    {
        /// <summary>
        /// The entry this view displays; its StartTime is the seek target when the line is tapped.
        /// </summary>
        public Lyricify_for_Spotify.Lyrics Lyrics;
        public enum LineState
        {
            Played,
            Playing,
            Prepare,
            Null,
        }

        /// <summary>
        /// Starts as Null so that the first assignment of Played, Playing or Prepare always runs
        /// its branch; the switch has no case for Null, so assigning it later only records it.
        /// </summary>
        LineState lineState = LineState.Null;
        /// <summary>
        /// The scale already multiplied into the vertical margins; it starts at 1 because the
        /// margins from XAML are unscaled.
        /// </summary>
        double appliedMarginScale = 1;

        /// <summary>
        /// Length in milliseconds of every scale animation; it is static and writable, so a change
        /// affects all lines.
        /// </summary>
        public static uint scrollDuration = 580;
        public static readonly int BlurAnimationDuration = 90;

        /// <summary>
        /// Default 0, one-way, read and written through the BlurRadius wrapper below.
        /// </summary>
        public static readonly BindableProperty BlurRadiusProperty = BindableProperty.Create(nameof(BlurRadius), typeof(float), typeof(MainLyricsLine), default(float), BindingMode.OneWay, null);
        public MainLyricsLine(Lyricify_for_Spotify.Lyrics lyrics)
        {
            InitializeComponent();

            // Scaling grows from the left edge; right-aligned lines move the anchor to the right
            // edge (AnchorX 1) instead.
            StackLayoutMain.AnchorX = 0;
            StackLayoutMain.AnchorY = 0.5;
            this.Lyrics = lyrics;
            // When AlignmentLeft is null, the XAML layout is kept and only the 40-unit side margin
            // is skipped.
            if (Lyrics.AlignmentLeft.HasValue)
            {
                if (Lyrics.AlignmentLeft == true)
                {
                    Margin = new(0, 0, 40, 0);
                    TextBlockLyrics.HorizontalOptions = LayoutOptions.Start;
                    TextBlockLyrics.HorizontalTextAlignment = TextAlignment.Start;
                }
                else
                {
                    Margin = new(40, 0, 0, 0);
                    TextBlockLyrics.HorizontalOptions = LayoutOptions.End;
                    TextBlockLyrics.HorizontalTextAlignment = TextAlignment.End;
                    // Swaps the left and right margins so the right-aligned layout mirrors the
                    // left-aligned one.
                    StackLayoutMain.Margin = new(StackLayoutMain.Margin.Right, StackLayoutMain.Margin.Top, StackLayoutMain.Margin.Left, StackLayoutMain.Margin.Bottom);
                    StackLayoutMain.AnchorX = 1;
                }
            }
            TextBlockLyrics.Text = lyrics.Text;
            TextBlockTranslation.Text = lyrics.Trans;
            // The translation shows only when it has text and the ChineseTranslation setting is
            // on.
            if (lyrics.Trans == null || lyrics.Trans == "" || !SettingsHelper.Settings.ChineseTranslation)
            {
                TextBlockTranslation.IsVisible = false;
            }
            // An empty line is hidden, but it still keeps its place in the state changes.
            if (lyrics.Text == "" || lyrics.Text == null)
            {
                this.IsVisible = false;
            }

            if (SettingsHelper.Settings.BoldText)
            {
                TextBlockLyrics.SetDynamicResource(Label.FontFamilyProperty, "Font.Apple.Black");
                // On macOS only the black font family is applied, without the Bold attribute.
                if (Device.RuntimePlatform != "macOS")
                {
                    TextBlockLyrics.FontAttributes = FontAttributes.Bold;
                }
            }

            if (Device.RuntimePlatform == "WPF")
            {
                TextBlockTranslation.FontFamily = "SF Pro Display, PingFang SC, Microsoft YaHei UI";
            }
            // On platforms other than iOS and macOS the translation sits 3 units higher with
            // tighter line spacing.
            if (Device.RuntimePlatform != "iOS" && Device.RuntimePlatform != "macOS")
            {
                TextBlockTranslation.LineHeight = 1.1;
                TextBlockTranslation.Margin = new(0, -3, 0, 3);
            }

            // Runs last so that the translation margin set just above is also scaled.
            UpdateFontSize();
        }

        public void UpdateFontSize()
        {
            // With FontSizeScale 1.2 these become 37.2 and 22.8.
            TextBlockLyrics.FontSize = 31 * SettingsHelper.Settings.FontSizeScale;
            TextBlockTranslation.FontSize = 19 * SettingsHelper.Settings.FontSizeScale;
            // With exponent 1, allMarginScale is equal to FontSizeScale.
            double allMarginScale = Math.Pow(SettingsHelper.Settings.FontSizeScale, 1);
            // Only the vertical margins scale with the font. The current values already hold the
            // scale applied last, so they are multiplied by the change from it; with scale 1.2 and
            // then 1.5, a top margin of 5 becomes 6, then 7.5.
            double marginChange = allMarginScale / appliedMarginScale;
            appliedMarginScale = allMarginScale;
            StackLayoutMain.Margin = new(StackLayoutMain.Margin.Left, StackLayoutMain.Margin.Top * marginChange, StackLayoutMain.Margin.Right, StackLayoutMain.Margin.Bottom * marginChange);
            TextBlockTranslation.Margin = new(0, TextBlockTranslation.Margin.Top * marginChange, 0, TextBlockTranslation.Margin.Bottom * marginChange);
        }

        public LineState State
        {
            get => lineState;
            set
            {
                // Repeated assignments of the same state do nothing, so running animations are not
                // restarted.
                if (lineState != value)
                {
                    lineState = value;
                    switch (lineState)
                    {
                        case LineState.Played:
                            this.FadeTo(0.3, 150, Easing.CubicInOut);
                            TextBlockLyrics.TextColor = Color.White;
                            // Played lines wait only when the last scroll moved more than zero
                            // extra lines.
                            if (SettingsHelper.Settings.PullingEffect && MainPage.LastScrollAdditionalLines > 0)
                            {
                                // Copied to a local because the shared value is reset to -1 when a
                                // line turns Playing, possibly before this thread wakes.
                                var lines = MainPage.LastScrollAdditionalLines;
                                new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                                {
                                    // With PullingDelay 50 and 2 lines, the line scales back after
                                    // 100 ms.
                                    System.Threading.Thread.Sleep((int)MainPage.PullingDelay * lines);
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        StackLayoutMain.ScaleTo(1, scrollDuration, MainPage.ScrollEase);
                                    });
                                })).Start();
                            }
                            else StackLayoutMain.ScaleTo(1, scrollDuration, MainPage.ScrollEase);
                            // Blur is not applied within 10 seconds of a manual scroll.
                            if (DateTime.Now - MainPage.LastManualScrollTime > TimeSpan.FromSeconds(10))
                                MainPage.SetBlurEffect(this, MainPage.BlurRadius[2], -1);
                            break;
                        case LineState.Playing:
                            this.FadeTo(1, 150, Easing.CubicInOut);
                            TextBlockLyrics.TextColor = Color.White;
                            MainPage.SetBlurEffect(this, MainPage.BlurRadius[0], -1);
                            // Playing also delays at zero lines, one step later than Played lines:
                            // with 2 lines and a 50 ms delay it waits 150 ms, after their 100 ms.
                            if (SettingsHelper.Settings.PullingEffect && MainPage.LastScrollAdditionalLines >= 0)
                            {
                                var lines = MainPage.LastScrollAdditionalLines;
                                // Resets the count so only this transition uses it; lines turned
                                // Played after this see -1 and scale at once.
                                MainPage.LastScrollAdditionalLines = -1;
                                new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                                {
                                    System.Threading.Thread.Sleep((int)MainPage.PullingDelay * (lines + 1));
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        StackLayoutMain.ScaleTo(1.05, scrollDuration, MainPage.ScrollEase);
                                    });
                                })).Start();
                            }
                            else StackLayoutMain.ScaleTo(1.05, scrollDuration, MainPage.ScrollEase);
                            break;
                        // Dimmed like Played, but without a delay and without touching blur.
                        case LineState.Prepare:
                            this.FadeTo(0.3, 150, Easing.CubicInOut);
                            TextBlockLyrics.TextColor = Color.White;
                            StackLayoutMain.ScaleTo(1, scrollDuration, MainPage.ScrollEase);
                            break;
                    }
                }
            }
        }

        private async void TapGestureRecognizer_Tapped(System.Object sender, System.EventArgs e)
        {
            // The seek call blocks, so it runs on its own thread and the press animation below is
            // not held up; failures come back to the main thread as a toast.
            new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                try
                {
                    App.SpotifyAPIClient.Player.SeekTo(new PlayerSeekToRequest(Lyrics.StartTime)).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // A rate-limit response gets a fixed message; other errors show their own
                        // message.
                        if (ex is SpotifyAPI.Web.APITooManyRequestsException)
                            DependencyService.Get<IToast>().ShortAlert($"APITooManyRequestsException (429 Error)");
                        else DependencyService.Get<IToast>().ShortAlert(ex.Message);
                    });
                }
            })).Start();
            // Runs whatever the seek result is: a shrink to 0.92, then a spring back to full size.
            await this.ScaleTo(0.92, 150, Easing.CubicOut);
            await this.ScaleTo(1, 150, Easing.SpringOut);
        }

        public float BlurRadius
        {
            get { return (float)GetValue(BlurRadiusProperty); }
            set { SetValue(BlurRadiusProperty, value); }
        }
    }
}
