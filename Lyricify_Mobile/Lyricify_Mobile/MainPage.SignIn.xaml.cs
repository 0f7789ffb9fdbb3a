/*
 * Handles the lyrics page's sign-in button, which both starts and cancels a Spotify sign-in. It
 * reads the client ID, client secret and refresh token from the editors and builds the shared
 * Spotify client. It then asks for the current playback, retrying on rate limits, and reads the
 * user's profile. If a track is playing, it starts the polling and lyrics timers and swaps the
 * welcome view for the lyrics view. A second tap sets `isCancelled`, which the running sign-in
 * checks between steps and clears when it stops. Settings are saved at the end, except on paths
 * that return early.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

using Lyricify_for_Spotify;
using Lyricify_Mobile.Helpers;
using SpotifyAPI.Web;

namespace Lyricify_Mobile
{
    /// <summary>
    /// The page showing the lyrics.
    /// </summary>
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// The currnet lyrics line index being highlighted.
        /// </summary>
        public static int CurrentLine = -1;

        /// <summary>
        /// The offset of lyrics line timeline.
        /// </summary>
        public static int TimelineOffset = 150;

        /// <summary>
        /// The info of the playback state.
        /// </summary>
        public static SpotifyHelper.SpotifyState PlaybackState = new SpotifyHelper.SpotifyState();

        /// <summary>
        /// The object of the playbacl state fetched by `SpotifyAPI.Web` API.
        /// </summary>
        public static CurrentlyPlayingContext PlaybackStateAPI = new CurrentlyPlayingContext();

        /// <summary>
        /// The object of the real-time playbacl state fetched by `SpotifyAPI.Web` API.
        /// </summary>
        public static CurrentlyPlayingContext PlaybackStateAPIRealTime = new CurrentlyPlayingContext();

        /// <summary>
        /// Whether the user's account is premium or not.
        /// </summary>
        public static bool IsPremium { get; set; } = false;

        /// <summary>
        /// The user's Username.
        /// </summary>
        public static string UserName = "mobileuser";

        /// <summary>
        /// The offset of the i-th lyric line to align it vertically.
        /// </summary>
        public static readonly double CurrentLinePositionOffset = 8d;

        /// <summary>
        /// The blur radius series of background.
        /// </summary>
        public static readonly float[] BlurRadius = { 0, 7, 12, 16, 16 };

        public static uint ScrollDuration = 580;

        public static uint PullingDelay = 42;

        public static int LastScrollAdditionalLines = -1;
        public static DateTime LastManualScrollTime = DateTime.MinValue;

        /// <summary>
        /// The button text doubles as the state: "Cancel" means a sign-in is running, so a tap in
        /// that state cancels instead of starting another one.
        /// </summary>
        private async void ButtonGo_Clicked(object sender, EventArgs e)
        {
            this.UpdateCustomApiClient();
            if (this.ButtonGo.Text == "Cancel")
            {
                // The running sign-in only reads this flag at fixed checkpoints, so a request
                // already in flight still finishes before it stops.
                isCancelled = true;

                this.ButtonGo.Text = App.StringResource("String.Page.Main.Button.Go");
                this.LabelDebug.Text = "Cancelled";
                this.GridLoggingIn.IsVisible = false;
                // Locks the clear-token button for 1.5 seconds, then enables it again only if the
                // token editor still has text.
                if (this.ButtonClearRefreshToken.IsEnabled)
                {
                    this.ButtonClearRefreshToken.IsEnabled = false;
                    await Task.Delay(1500);
                    this.ButtonClearRefreshToken.IsEnabled = this.EditorDebug.Text != string.Empty;
                }
                return;
            }

            this.ButtonGo.Text = "Cancel";
            isCancelled = false;

            this.LabelDebug.Text = "";
            this.GridLoggingIn.IsVisible = true;

            try
            {
                // Debug
                UpdateBoldText();
                // Text containing "{" ends the handler here, before any request is made and before
                // settings are saved.
                if (this.EditorDebug.Text.Contains("{"))
                    return;

                // A three-line paste is read as client ID, client secret and refresh token, in
                // that order. Trimming each line also removes a trailing "\r" left by "\r\n" line
                // breaks.
                var strings = this.EditorDebug.Text.Trim().Split("\n");
                if (strings.Length == 3)
                {
                    App.clientId = strings[0].Trim();
                    App.clientSecret = strings[1].Trim();
                    App.SpotifyRefreshToken = strings[2].Trim();

                    if (App.clientId.IndexOf(':') != -1)
                    {
                        // Keeps only the text after the first colon. For "Id: abc", the colon is
                        // at index 2, so Substring(3, 7 - 2 - 1) gives " abc", which trims to
                        // "abc".
                        App.clientId = App.clientId.Substring(App.clientId.IndexOf(':') + 1, App.clientId.Length - App.clientId.IndexOf(':') - 1).Trim();
                    }

                    if (App.clientSecret.IndexOf(':') != -1)
                    {
                        App.clientSecret = App.clientSecret.Substring(App.clientSecret.IndexOf(':') + 1, App.clientSecret.Length - App.clientSecret.IndexOf(':') - 1).Trim();
                    }

                    if (App.SpotifyRefreshToken.IndexOf(':') != -1)
                    {
                        App.SpotifyRefreshToken = App.SpotifyRefreshToken.Substring(App.SpotifyRefreshToken.IndexOf(':') + 1, App.SpotifyRefreshToken.Length - App.SpotifyRefreshToken.IndexOf(':') - 1).Trim();
                    }

                    // Writes the cleaned values back into the editors, so the token editor ends up
                    // holding only the token.
                    this.EditorClientID.Text = App.clientId;
                    this.EditorClientSecret.Text = App.clientSecret;
                    this.EditorDebug.Text = App.SpotifyRefreshToken;
                }
                // The token always comes from the editor, so typed input and the third pasted line
                // are treated the same way.
                App.SpotifyRefreshToken = this.EditorDebug.Text.Trim();
                // Builds the shared client with only a refresh token in the token response.
                // Credential errors from this client are sorted by their message in the outer
                // catch.
                App.SpotifyAPIClient = new SpotifyClient(SpotifyClientConfig.CreateDefault().WithAuthenticator(new AuthorizationCodeAuthenticator(App.ClientId, App.ClientSecret, new AuthorizationCodeTokenResponse()
                {
                    RefreshToken = App.SpotifyRefreshToken
                })));

                // Only changes the settings in memory; they are written by SaveSettings at the
                // end.
                SettingsHelper.Settings.RefreshToken = App.SpotifyRefreshToken;
                SettingsHelper.Settings.CustomClientId = App.clientId;
                SettingsHelper.Settings.CustomClientSecret = App.clientSecret;

                CurrentlyPlayingContext? currentlyPlayingContext = null;
                var apiErrorCount = 0;
                // Non-429 errors go straight to the outer catch. A 429 increments the counter, so
                // the seventh 429 in a row is rethrown and the first six are retried.
                while (true)
                {
                    try
                    {
                        currentlyPlayingContext = await App.SpotifyAPIClient.Player.GetCurrentPlayback(new PlayerCurrentPlaybackRequest(
                            PlayerCurrentPlaybackRequest.AdditionalTypes.Track | PlayerCurrentPlaybackRequest.AdditionalTypes.Episode)
                        { Market = "from_token", Locale = GetLocale() });
                        break;
                    }
                    catch (APITooManyRequestsException ex)
                    {
                        apiErrorCount++;
                        if (apiErrorCount > 6)
                            throw;

                        // Every retry waits the full Retry-After. Only waits longer than one second
                        // show the delay in seconds.
                        if (ex.RetryAfter.TotalSeconds > 1)
                        {
                            DependencyService.Get<IToast>().ShortAlert(string.Format(App.StringResource("String.Message.Login.429.RetryAfter"), (int)ex.RetryAfter.TotalSeconds));
                            // Adds a hint about using a custom client when none is set. On macOS
                            // and iOS, this hint appears two seconds after the first toast.
                            if (string.IsNullOrEmpty(App.clientId))
                            {
                                if (Device.RuntimePlatform == "macOS" || Device.RuntimePlatform == "iOS")
                                {
                                    await Task.Delay(2000);
                                    DependencyService.Get<IToast>().ShortAlert(string.Format(App.StringResource("String.Message.Login.429.CustomClient")));
                                }
                                else
                                    DependencyService.Get<IToast>().ShortAlert(string.Format(App.StringResource("String.Message.Login.429.CustomClient")));
                            }
                        }
                        await Task.Delay((int)ex.RetryAfter.TotalMilliseconds);
                    }
                }

                // A missing playback or a non-track type ends the sign-in here. This return skips
                // the settings save at the end.
                if (currentlyPlayingContext == null || currentlyPlayingContext.CurrentlyPlayingType != "track")
                {
                    this.ButtonGo.Text = App.StringResource("String.Page.Main.Button.Go");
                    this.LabelDebug.Text = App.StringResource("String.Message.Login.NullPlayback");
                    DependencyService.Get<IToast>().ShortAlert(App.StringResource("String.Message.Login.NullPlayback"));
                    this.GridLoggingIn.IsVisible = false;
                    return;
                }

                // Clears the flag so that the next tap starts a fresh attempt.
                if (isCancelled)
                {
                    isCancelled = false;
                    return;
                }

                // The counter goes up before each attempt, so there are at most seven tries. If
                // they all fail, or any non-429 error occurs, sign-in continues with UserName and
                // IsPremium unchanged.
                var errorCount = 0;
                while (true)
                {
                    errorCount++;
                    if (errorCount > 7)
                        break;

                    try
                    {
                        var user = await App.SpotifyAPIClient.UserProfile.Current();
                        UserName = user.Id;
                        // Premium is set only on an exact match with "premium"; any other product
                        // value leaves it false.
                        IsPremium = user.Product == "premium";
                        break;
                    }
                    catch (APITooManyRequestsException ex)
                    {
                        // Casting truncates the value here, so a 1.9-second wait is not shown. The
                        // playback loop above compares the unrounded value instead.
                        if ((int)ex.RetryAfter.TotalSeconds > 1)
                        {
                            DependencyService.Get<IToast>().ShortAlert(string.Format(App.StringResource("String.Message.Login.429.RetryAfter"), (int)ex.RetryAfter.TotalSeconds));
                            if (string.IsNullOrEmpty(App.clientId))
                            {
                                if (Device.RuntimePlatform == "macOS" || Device.RuntimePlatform == "iOS")
                                {
                                    await Task.Delay(2000);
                                    DependencyService.Get<IToast>().ShortAlert(string.Format(App.StringResource("String.Message.Login.429.CustomClient")));
                                }
                                else
                                    DependencyService.Get<IToast>().ShortAlert(string.Format(App.StringResource("String.Message.Login.429.CustomClient")));
                            }
                        }
                        await Task.Delay((int)ex.RetryAfter.TotalMilliseconds);
                    }
                    catch (Exception) { break; }

                    // Checked after each failed attempt as well, so a cancel during a rate-limit
                    // wait stops the profile loop.
                    if (isCancelled)
                    {
                        isCancelled = false;
                        return;
                    }
                }

                if (isCancelled)
                {
                    isCancelled = false;
                    return;
                }

                // Stores the first playback result in the shared static field, where other members
                // of the page can read it.
                PlaybackStateAPIRealTime = currentlyPlayingContext;

                await Task.Delay(1000);

                if (isCancelled)
                {
                    isCancelled = false;
                    return;
                }

                this.UpdateBoldText();

                var canPlay = false;
                try
                {
                    if (currentlyPlayingContext.CurrentlyPlayingType == "track")
                    {
                        canPlay = true;
                    }
                }
                catch { }

                if (canPlay)
                {
                    // The playback state is applied to the page before the timers start. This
                    // gives the first timer ticks a filled-in state to work from.
                    UpdateWindowPlaybackState(currentlyPlayingContext);

                    this.timerUpdatePlaybackStateViaAPI.Start();
                    this.timerUpdateLyrics.Start();

                    this.GridWelcome.IsVisible = false;
                    this.GridLoggingIn.IsVisible = false;
                    this.GridLyricsMain.IsVisible = true;

                    // The null-conditional call leaves the status bar unchanged on platforms that
                    // register no such service.
                    DependencyService.Get<IStatusBarVisualService>()?.UpdateStatusBarStyle(IStatusBarVisualService.StatusBarStyles.Light);
                }
                currentlyPlayingContext = null;
            }
            catch (Exception ex)
            {
                // Every failure puts the button back to its go label and hides the loading grid,
                // so the next tap starts a new sign-in.
                this.ButtonGo.Text = App.StringResource("String.Page.Main.Button.Go");
                this.LabelDebug.Text = ex.Message;
                this.GridLoggingIn.IsVisible = false;

                if (ex.Message == "invalid_client")
                {
                    this.LabelDebug.Text += "\n" + App.StringResource("String.Message.Login.InvalidClient");
                    DependencyService.Get<IToast>().ShortAlert(App.StringResource("String.Message.Login.InvalidClient"));
                    // Clears the token editor after "invalid_client".
                    this.EditorDebug.Text = "";
                }
                else if (ex.Message == "invalid_grant")
                {
                    // An "invalid_grant" message hands off to the login button's handler, with
                    // null sender and event arguments.
                    this.ButtonLogin_Clicked(null, null);
                }
                else if (ex is SpotifyAPI.Web.APIException apiException)
                {
                    // Matches either of two exact response bodies, or any body that contains
                    // "developer", "dashboard" and "register" in any letter case. For example,
                    // "The user must be REGISTERED in the Developer Dashboard" matches.
                    if (apiException.Response.Body.ToString() == "User not registered in the Developer Dashboard" || apiException.Response.Body.ToString() == "Check settings on developer.spotify.com/dashboard, the user may not be registered." || (apiException.Response.Body.ToString().ToLower().Contains("developer") && apiException.Response.Body.ToString().ToLower().Contains("dashboard") && apiException.Response.Body.ToString().ToLower().Contains("register")))
                    {
                        this.LabelDebug.Text += "\n" + App.StringResource("String.Message.Login.UserNotRegistered");
                    }
                }
                // This is a separate if rather than an else branch, so its note can be added along
                // with the one above.
                if (ex is SpotifyAPI.Web.APITooManyRequestsException)
                {
                    this.LabelDebug.Text += "\n" + App.StringResource("String.Message.Login.429Error");
                }
            }

            // Reached after success and after any caught failure. The early returns above skip it.
            SettingsHelper.SaveSettings();
        }
    }
}
