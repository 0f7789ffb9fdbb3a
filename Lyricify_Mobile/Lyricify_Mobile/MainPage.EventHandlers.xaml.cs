/*
 * Handles MainPage's user input: tap and swipe gestures send play/pause and skip commands to the
 * Spotify player through App.SpotifyAPIClient, lyrics scrolling is answered with visual resets or
 * a toast, and two sign-in paths obtain a refresh token. On Android and iOS login first tries the
 * system web authenticator with a custom-scheme callback, while the embedded WebViewLogin is
 * loaded behind it and catches its own local callback in WebViewLogin_Navigating. Both paths
 * exchange the authorization code for tokens, write the refresh token into EditorDebug and call
 * ButtonGo_Clicked to carry on. The visibility of GridWebViewLogin, GridLoggingIn and
 * GridLoginWaitingPage is the shared state that decides overlays, back-button handling, error
 * toasts and the status bar style.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using SpotifyAPI.Web;
using Xamarin.Forms;
using Lyricify_for_Spotify;
using Lyricify_Mobile.Services;
using Xamarin.Essentials;
using Xamarin.CommunityToolkit.Effects;
using Newtonsoft.Json;
using System.IO.Compression;
using Lyricify_Mobile.Pages;
using static Lyricify_Mobile.IStatusBarVisualService;
using System.Linq;

namespace Lyricify_Mobile
{
#pragma warning disable CS4014
#pragma warning disable
	/// <summary>
	/// MainPage of the app.
	/// </summary>
	public partial class MainPage : ContentPage
	{
        /// <summary>
        /// Pads the lyrics grid sideways by the device's camera cutout offsets while keeping its
        /// top and bottom margins; if no IDeviceInfo service is registered the margin is left as it
        /// is.
        /// </summary>
        private void UpdateLyricsLayoutMargin()
		{
            var deviceInfo = DependencyService.Get<IDeviceInfo>();
            if (deviceInfo == null) return;

            var cameraOffset = deviceInfo.GetCameraOffset();
            double leftMargin = cameraOffset.Left;
            double rightMargin = cameraOffset.Right;

            if (Device.RuntimePlatform == "Android")
            {
                // Offsets above 35 are reduced by 15 on Android and by 25 on iOS, so a left offset
                // of 50 becomes a 35 margin here and 25 on iOS; offsets of 35 or less, and all
                // offsets on other platforms, are used unchanged.
                int threshold = 35;
                if (leftMargin > threshold) leftMargin -= (threshold - 20);
                if (rightMargin > threshold) rightMargin -= (threshold - 20);
            }
            else if (Device.RuntimePlatform == "iOS")
            {
                int threshold = 35;
                if (leftMargin > threshold) leftMargin -= (threshold - 10);
                if (rightMargin > threshold) rightMargin -= (threshold - 10);
            }

            GridLyricsInside.Margin = new Thickness(leftMargin, GridLyricsInside.Margin.Top, rightMargin, GridLyricsInside.Margin.Bottom);
        }

        #region Main

        /// <summary>
        /// Chooses pause or resume from the cached PlaybackState.IsPlaying rather than asking the
        /// player, and shows the toast before the request, so it appears even when the call then
        /// fails.
        /// </summary>
        private async void TapGestureRecognizerControl1_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (PlaybackState.IsPlaying)
                {
                    DependencyService.Get<IToast>().ShortAlert(App.StringResource("String.Message.Operation.Pause"));
                    await App.SpotifyAPIClient.Player.PausePlayback();
                }
                else
                {
                    DependencyService.Get<IToast>().ShortAlert(App.StringResource("String.Message.Operation.Play"));
                    await App.SpotifyAPIClient.Player.ResumePlayback();
                }
            }
            catch (Exception ex)
            {
                // Rate limiting (HTTP 429) and an exception whose message contains "Premium
                // required" get localized toasts; any other exception shows its raw message. The
                // same mapping is repeated in each playback handler below.
                if (ex is APITooManyRequestsException)
                {
                    DependencyService.Get<IToast>().ShortAlert(App.StringResource("String.Message.Login.429Error"));
                    return;
                }
                else if (ex.Message.Contains("Premium required"))
                {
					DependencyService.Get<IToast>().ShortAlert(App.StringResource("String.Message.Operation.Exception.PremiumRequired"));
                    return;
                }
                else
                {
                    DependencyService.Get<IToast>().ShortAlert(ex.Message);
                }
            }
        }

        /// <summary>
        /// Skips to the next track, with the same toast-first order and error mapping as the
        /// play/pause handler.
        /// </summary>
        private async void TapGestureRecognizerControl2_Tapped(object sender, EventArgs e)
        {
            try
            {
                DependencyService.Get<IToast>().ShortAlert(App.StringResource("String.Message.Operation.NextTrack"));
                await App.SpotifyAPIClient.Player.SkipNext();
            }
            catch (Exception ex)
            {
                if (ex is APITooManyRequestsException)
                {
                    DependencyService.Get<IToast>().ShortAlert(App.StringResource("String.Message.Login.429Error"));
                    return;
                }
                else if (ex.Message.Contains("Premium required"))
                {
					DependencyService.Get<IToast>().ShortAlert(App.StringResource("String.Message.Operation.Exception.PremiumRequired"));
                    return;
                }
                else
                {
                    DependencyService.Get<IToast>().ShortAlert(ex.Message);
                }
            }

        }

        /// <summary>
        /// Goes to the previous track, handled like the skip-forward tap.
        /// </summary>
        private async void TapGestureRecognizerControl3_Tapped(object sender, EventArgs e)
        {
            try
            {
                DependencyService.Get<IToast>().ShortAlert(App.StringResource("String.Message.Operation.PreviousTrack"));
                await App.SpotifyAPIClient.Player.SkipPrevious();
            }
            catch (Exception ex)
            {
                if (ex is APITooManyRequestsException)
                {
                    DependencyService.Get<IToast>().ShortAlert(App.StringResource("String.Message.Login.429Error"));
                    return;
                }
                else if (ex.Message.Contains("Premium required"))
                {
					DependencyService.Get<IToast>().ShortAlert(App.StringResource("String.Message.Operation.Exception.PremiumRequired"));
                    return;
                }
                else
                {
                    DependencyService.Get<IToast>().ShortAlert(ex.Message);
                }
            }

        }

        /// <summary>
        /// Only a left swipe skips forward; every other reported direction, not just right, goes to
        /// the previous track.
        /// </summary>
        private async void SwipeGestureRecognizer_Swiped(object sender, SwipedEventArgs e)
        {
            try
            {
                if (e.Direction == SwipeDirection.Left)
                {
                    DependencyService.Get<IToast>().ShortAlert(App.StringResource("String.Message.Operation.NextTrack"));
                    await App.SpotifyAPIClient.Player.SkipNext();
                }
                else
                {
                    DependencyService.Get<IToast>().ShortAlert(App.StringResource("String.Message.Operation.PreviousTrack"));
                    await App.SpotifyAPIClient.Player.SkipPrevious();
                }
            }
            catch (Exception exc)
            {
                if (exc is APITooManyRequestsException)
                {
                    DependencyService.Get<IToast>().ShortAlert(App.StringResource("String.Message.Login.429Error"));
                    return;
                }
                else if (exc.Message.Contains("Premium required"))
                {
					DependencyService.Get<IToast>().ShortAlert(App.StringResource("String.Message.Operation.Exception.PremiumRequired"));
                    return;
                }
                else
                {
                    DependencyService.Get<IToast>().ShortAlert(exc.Message);
                }
            }
        }

        #endregion

        #region Custom Client

        /// <summary>
        /// Both buttons are enabled for any non-empty text, including text of only spaces.
        /// </summary>
        private void EditorDebug_TextChanged(object sender, TextChangedEventArgs e)
        {
            ButtonGo.IsEnabled = EditorDebug.Text != string.Empty;
            ButtonClearRefreshToken.IsEnabled = EditorDebug.Text != string.Empty;
        }

        #endregion

        #region Lyrics

        /// <summary>
        /// Scroll events within 300 ms of lastAutoScrollTime are taken as the page's own
        /// auto-scroll and ignored; later ones count as the user scrolling.
        /// </summary>
        private void ScrollViewLyrics_Scrolled(object sender, ScrolledEventArgs e)
        {
            // 判断是否是手动滚动
            if ((DateTime.Now - lastAutoScrollTime) > TimeSpan.FromMilliseconds(300))
            {
                LastManualScrollTime = DateTime.Now;

                // Clears the blur on every lyrics line, not only the ones near the current line.
                foreach (View element in StackLayoutLyrics.Children)
                {
                    SetBlurEffect(element, 0.0f, 0);
                }

                if (BreathingDots.IsRunning)
                {
                    BreathingDots.Stop();

                    // Moves lines CurrentLine down to 0 back to zero offset; with CurrentLine 3
                    // children 3, 2, 1 and 0 are animated, and with CurrentLine below 0 the loop
                    // does not run.
                    for (int i = 0; CurrentLine - i >= 0; i++)
                    {
                        StackLayoutLyrics.Children[CurrentLine - i].TranslateTo(0, 0, ScrollDuration, ScrollEase);
                    }
                }
            }
        }

        /// <summary>
        /// 歌词滑动手势识别：数据增加
        /// </summary>
        private void LyricsSwipeGestureRecognizer_Swiped(object sender, SwipedEventArgs e)
        {
            // The counter only grows here, so the toast is shown for the first three swipes and
            // every later swipe returns silently.
            LyricsSwipeGestureRecognizer_Swiped_Count++;

            if (LyricsSwipeGestureRecognizer_Swiped_Count > 3)
            {
                return;
            }

            DependencyService.Get<IToast>().ShortAlert(App.StringResource("String.Message.Lyrics.CannotScroll"));
        }

        #endregion

        #region Common

        private async void ThreeDotClick(object sender, EventArgs e)
        {
			// Opens the About page as a modal over the main page.
			await Navigation.PushModalAsync(new PageAbout());
        }

        #endregion
        
        #region Login And Change Player Private Method

        /// <summary>
        /// Advanced Logining
        /// </summary>
        private async Task<bool> StartWebAuthentication(bool isIosRetry = false)
        {
            // Builds the authorization-code URL by hand with the same scopes as
            // ButtonLogin_Clicked, joined with spaces and escaped, as are the client id and
            // redirect URI.
            var authorizeUrl = SpotifyUrls.Authorize.ToString();
            var scopes = new[] { Scopes.AppRemoteControl, Scopes.PlaylistModifyPrivate, Scopes.PlaylistModifyPublic, Scopes.PlaylistReadCollaborative, Scopes.PlaylistReadPrivate, Scopes.Streaming, Scopes.UgcImageUpload, Scopes.UserFollowModify, Scopes.UserFollowRead, Scopes.UserLibraryModify, Scopes.UserLibraryRead, Scopes.UserModifyPlaybackState, Scopes.UserReadCurrentlyPlaying, Scopes.UserReadEmail, Scopes.UserReadPlaybackPosition, Scopes.UserReadPlaybackState, Scopes.UserReadPrivate, Scopes.UserReadRecentlyPlayed, Scopes.UserTopRead };

            try
            {
                // The same callback URI is used in the authorize URL, as the authenticator's
                // callback and in the token request; under OAuth the token request's redirect URI
                // must match the one authorized.
                string callbackUrl = "lyricify://callback";

                var authUrl = new Uri($"{authorizeUrl}?response_type=code" +
                $"&client_id={App.ClientId}" +
                $"&redirect_uri={Uri.EscapeDataString(callbackUrl)}" +
                $"&scope={Uri.EscapeDataString(string.Join(" ", scopes))}");

                var authResult = await WebAuthenticator.AuthenticateAsync(authUrl, new Uri(callbackUrl));
                // The authorization code is read from the callback's query properties.
                var authorizationCode = authResult?.Properties["code"];

                // Hiding the web view grid here marks that the browser step is over, which the
                // catch block checks to decide whether to show an error.
                GridWebViewLogin.IsVisible = false;
                GridLoggingIn.IsVisible = true;

                var authenticator = new OAuthClient(SpotifyClientConfig.CreateDefault());

                // Exchanges the code using the client id and secret; the refresh token is put in
                // EditorDebug and ButtonGo_Clicked is called directly with null event args, as if
                // Go had been pressed.
                var tokenResponse = await authenticator.RequestToken(
                  new AuthorizationCodeTokenRequest(
                    App.ClientId, App.ClientSecret, authorizationCode, new Uri(callbackUrl)
                  )
                );

                EditorDebug.Text = tokenResponse.RefreshToken;
                LabelDebug.Text = "Successfully logged in!";
                ButtonGo_Clicked(ButtonGo, null);
                return true;
            }
            catch (Exception ex)
            {
                if (!isIosRetry)
                {
                    // Identifies the iOS NSErrorException by the start of the exception's text, so
                    // no platform type is referenced here.
                    if (ex.ToString().StartsWith("Foundation.NSErrorException"))
                    {
                        // NSErrorException, there are some reasons that cause this, I can't list them all
                        if (ex.Message.Contains("com.apple.AuthenticationServices.WebAuthenticationSession Code=3") || ex.Message.Contains("UIWindowScene"))
                        {
                            // This Error will easily occur after opening and reacivating the app
                            // We just need to retry, only retry once
                            await Task.Delay(500);
                            return await StartWebAuthentication(true);
                        }
                    }
                }
                // Every other failure ends here with false; ButtonLogin_Clicked ignores the result
                // and only hides the waiting page. A cancelled sign-in leaves the web view login
                // with no message; a failure once the browser is back (the web view grid hidden),
                // such as the token request, is told and the logging-in overlay hidden.
                if (!GridWebViewLogin.IsVisible)
                {
                    DependencyService.Get<IToast>().ShortAlert(ex.Message);
                    GridLoggingIn.IsVisible = false;
                }
                return false;
            }
        }

        /// <summary>
        /// UpdateCustomApiClient runs before App.ClientId is read by either login path below.
        /// </summary>
        private async void ButtonLogin_Clicked(object sender, EventArgs e)
        {
            UpdateCustomApiClient();

            // The embedded web view login redirects to a local loopback callback that
            // WebViewLogin_Navigating intercepts, so no server needs to answer that address.
            var request = new LoginRequest(new Uri("http://localhost:766/callback"), App.ClientId, LoginRequest.ResponseType.Code)
            {
                Scope = new List<string> { Scopes.AppRemoteControl, Scopes.PlaylistModifyPrivate, Scopes.PlaylistModifyPublic, Scopes.PlaylistReadCollaborative, Scopes.PlaylistReadPrivate, Scopes.Streaming, Scopes.UgcImageUpload, Scopes.UserFollowModify, Scopes.UserFollowRead, Scopes.UserLibraryModify, Scopes.UserLibraryRead, Scopes.UserModifyPlaybackState, Scopes.UserReadCurrentlyPlaying, Scopes.UserReadEmail, Scopes.UserReadPlaybackPosition, Scopes.UserReadPlaybackState, Scopes.UserReadPrivate, Scopes.UserReadRecentlyPlayed, Scopes.UserTopRead },
            };

            // The web view grid is shown and loaded on every platform, so it is ready as a
            // fallback; on Android and iOS the waiting page covers it while the native flow runs.
            GridWebViewLogin.IsVisible = true;

            #region Native API Auth

            var url = request.ToUri().ToString();
            WebViewLogin.Source = url;

            if (Device.RuntimePlatform == "Android" || Device.RuntimePlatform == "iOS")
            {
                GridLoginWaitingPage.IsVisible = true;
                await StartWebAuthentication();
                // The waiting page is hidden whatever the result, revealing the embedded web view
                // unless the native flow has already hidden its grid.
                GridLoginWaitingPage.IsVisible = false;
            }

            #endregion
        }

        #region Web Method

        private void ButtonUseInternalAuth_Clicked(object sender, EventArgs e)
        {
            // Hiding the waiting page exposes the embedded web view beneath it; the running native
            // authentication call is not cancelled here.
            GridLoginWaitingPage.IsVisible = false;
        }

        protected override bool OnBackButtonPressed()
        {
            // While the web login grid is showing, the back button only hides it, with the
            // logging-in overlay under it as the Back label does, and consumes the press.
            if (GridWebViewLogin.IsVisible)
            {
                GridWebViewLogin.IsVisible = false;
                GridLoggingIn.IsVisible = false;
                return true;
            }

            // Otherwise the platform's default back behaviour applies.
            return base.OnBackButtonPressed();
        }

        private async void WebViewLogin_Navigating(object sender, WebNavigatingEventArgs e)
        {
            // Handles only navigation to the loopback callback; navigation is not cancelled, and
            // the overlay switch matches the native path.
            if (e.Url.Contains("http://localhost:766/callback"))
            {
                GridWebViewLogin.IsVisible = false;
                GridLoggingIn.IsVisible = true;

                try
                {
                    // Everything after the fixed callback-and-code prefix is taken as the
                    // authorization code.
                    string authCode = e.Url.Substring("http://localhost:766/callback?code=".Length, e.Url.Length - "http://localhost:766/callback?code=".Length);

                    var authenticator = new OAuthClient(SpotifyClientConfig.CreateDefault());

                    var tokenResponse = await authenticator.RequestToken(
                      new AuthorizationCodeTokenRequest(
                        App.ClientId, App.ClientSecret, authCode, new Uri("http://localhost:766/callback")
                      )
                    );

                    // Hands the refresh token on exactly as the native path does.
                    EditorDebug.Text = tokenResponse.RefreshToken;
                    LabelDebug.Text = "Successfully logged in!";
                    ButtonGo_Clicked(ButtonGo, null);

                }
                catch (Exception exc)
                {
                    // On failure the overlay is hidden and the web view grid stays hidden,
                    // returning the user to the page beneath.
                    DependencyService.Get<IToast>().ShortAlert(exc.Message);
                    this.GridLoggingIn.IsVisible = false;
                }
            }
            else if ((e.Url.Contains("https://accounts.google.com/o/oauth2/v2/auth")) || (e.Url.Contains("facebook.com") && e.Url.Contains("dialog/oauth?")))
            {
                // Third-party sign-in pages only trigger a long notice toast; their navigation
                // goes on.
                DependencyService.Get<IToast>().LongAlert(App.StringResource("String.Message.Login.ThirdParty.Notice"));
            }
        }

        #endregion

        /// <summary>
        /// Status bar color changed when showing login window: Change between DarkBackgroundDarkIcons & LightBackgroundLightIcons
        /// <para>如果<see cref="IStatusBarVisualService"/>服务不存在，将不会执行任何操作</para>
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
		private void GridWebViewLogin_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
            // Dark icons on a dark background while the login grid shows, light icons otherwise;
            // nothing happens if no status bar service is registered.
            if (e.PropertyName == nameof(GridWebViewLogin.IsVisible))
            {
                var statusBarService = DependencyService.Get<IStatusBarVisualService>();
                statusBarService?.UpdateStatusBarStyle(GridWebViewLogin.IsVisible ? StatusBarStyles.DarkBackgroundDarkIcons : StatusBarStyles.LightBackgroundLightIcons);
            }
        }

        /// <summary>
        /// Status bar color changed when showing login window
        /// <para>如果<see cref="IStatusBarVisualService"/>服务不存在，将不会执行任何操作</para>
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GridLoginWaitingPage_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GridLoginWaitingPage.IsVisible))
            {
                var statusBarService = DependencyService.Get<IStatusBarVisualService>();
                // Light style when the web login grid is hidden or the waiting page covers it;
                // dark only when the grid is visible without the waiting page, e.g. after
                // ButtonUseInternalAuth_Clicked hides the waiting page.
                statusBarService?.UpdateStatusBarStyle((GridLoginWaitingPage.IsVisible && GridWebViewLogin.IsVisible || !GridWebViewLogin.IsVisible) ? StatusBarStyles.LightBackgroundLightIcons : StatusBarStyles.DarkBackgroundDarkIcons);
            }
        }

        #endregion

        #region Others Pages

        private void LoginBackButtonTapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // Same closing as the back button: the login grid and the logging-in overlay are both
            // hidden.
            GridWebViewLogin.IsVisible = false;
            GridLoggingIn.IsVisible = false;
        }

        #endregion

        #region Custom Client Login Guide

        private async void TapGestureRecognizer_CustomClientGuide_Tapped(object sender, EventArgs e)
        {
            // UI cultures whose names start with "zh" open the Chinese guide page; all other
            // cultures open the guide folder.
            if (System.Globalization.CultureInfo.CurrentUICulture.CompareInfo.Name.StartsWith("zh"))
            {
                await Launcher.OpenAsync("https://github.com/RENRENO/Lyricify-App/blob/main/docs/Lyricify%20Mobile/CustomClient/Readme.zh-CN.md");
            }
            else
            {
                await Launcher.OpenAsync("https://github.com/RENRENO/Lyricify-App/tree/main/docs/Lyricify%20Mobile/CustomClient");
            }
        }

        #endregion
    }

#pragma warning disable
}
