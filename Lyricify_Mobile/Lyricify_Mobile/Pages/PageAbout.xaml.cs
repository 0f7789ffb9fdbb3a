/*
 * Code-behind of the About page: it fills in the version text, shows or hides sections from
 * app-wide state, adjusts the layout on platforms other than iOS, colours the page for the system
 * light or dark theme, and opens links or other modal pages on taps. The constructor reads static
 * state from App and MainPage and applies the theme once. The theme handler then runs again from
 * OnAppearing and on every theme change until OnDisappearing detaches it. A premium promotion link
 * is fetched in the background only when none is cached, and the tap handler opens whatever link
 * is stored.
 */
using System;
using System.Threading;
using Lyricify_Mobile.Helpers.Server;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Application = Xamarin.Forms.Application;
using Xamarin.Forms.Xaml;

namespace Lyricify_Mobile.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PageAbout : ContentPage
    {
        public PageAbout()
        {
            InitializeComponent();

            LabelVersion.Text = App.Version.ToString(3) + "-" + App.ReleaseType;
            LabelNewVersionAvailable.IsVisible = App.NewVersionAvailable;

            // The StackLayout429 section stays visible only while App.clientId is null or empty.
            if (!string.IsNullOrEmpty(App.clientId))
            {
                StackLayout429.IsVisible = false;
            }

            // Outside iOS, the main stack moves to grid row 1 and is pulled up by 8 units.
            if (Device.RuntimePlatform != "iOS")
            {
                StackLayoutMain.SetValue(Grid.RowProperty, 1);
                StackLayoutMain.Margin = new Thickness(0, -8, 0, 0);
                LabelVersion.Margin = new Thickness(0, 10, 0, 0);
            }

            // The service may not be registered; the null-conditional calls then do nothing, the
            // height stays null and the bottom margin is left unchanged.
            var navigationBarService = DependencyService.Get<INavigationBarService>();
            navigationBarService?.SetNavigationBarContrast(true);
            var navigationBarHeight = navigationBarService?.GetNavigationBarHeight();
            if (navigationBarHeight != null)
                GridWelcome.Margin = new Thickness(0, 0, 0, (float)navigationBarHeight);

            // The handler is attached to the application while the page shows: OnDisappearing
            // detaches it, so a closed page is not kept, and OnAppearing attaches it again.
            Application.Current.RequestedThemeChanged += Current_RequestedThemeChanged;
            // Applies the current theme at once; the handler ignores both arguments, so null is
            // accepted.
            Current_RequestedThemeChanged(this, null);

            // Premium users never see the promotion label, a cached link shows it right away, and
            // otherwise it stays hidden until a fetch succeeds.
            if (MainPage.IsPremium)
            {
                LabelPremiumAd.IsVisible = false;
            }
            else if (string.IsNullOrEmpty(App.PremiumAd))
            {
                LabelPremiumAd.IsVisible = false;
                // The thread runs the async lambda only up to its first await. The UI change is
                // sent back to the main thread, and any failure is swallowed, which leaves the
                // label hidden.
                var thread = new Thread(async () =>
                {
                    try
                    {
                        var ad = await Calls.GetSpotifyPremiumAd();
                        if (!string.IsNullOrEmpty(ad))
                        {
                            // Caching the link makes later pages take the else branch and skip the
                            // fetch.
                            App.PremiumAd = ad;
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                LabelPremiumAd.IsVisible = true;
                            });
                        }
                    }
                    catch
                    {
                    }
                });
                thread.Start();
            }
            else
            {
                LabelPremiumAd.IsVisible = true;
            }
        }

        /// <summary>
        /// Reads the theme from Application.Current rather than from the event args, so a direct
        /// call with null works. Text is light grey on dark and dark grey on light.
        /// </summary>
        private void Current_RequestedThemeChanged(object sender, AppThemeChangedEventArgs e)
        {
            var labelTextColor = Application.Current.RequestedTheme == OSAppTheme.Dark ? new Color(0.9333333333333333, 0.9333333333333333, 0.9333333333333333) : new Color(0.2, 0.2, 0.2);
            foreach (var label in GridWelcome.Children)
            {
                if (label is Label l)
                    l.TextColor = labelTextColor;
            }
            // The premium tip stays red for non-premium users, whatever the theme.
            LabelTipsPremiumMessage.TextColor = MainPage.IsPremium ? labelTextColor : Color.FromHex("#FF0000");
            foreach (var label in StackLayout429.Children)
            {
                if (label is Label l)
                    l.TextColor = labelTextColor;
            }
            LabelLyricifyMobile.TextColor = labelTextColor;

            if (Application.Current.RequestedTheme == OSAppTheme.Dark)
            {
                BackgroundColor = new Color(0.15294117647058825, 0.15294117647058825, 0.15294117647058825);
                RectangleTitleBottomLine.BackgroundColor = new Color(0.26666666666666666, 0.26666666666666666, 0.26666666666666666);
                // On<iOS>() blur settings affect only iOS; other platforms get the opaque cover
                // set below.
                GridTitleBlurCover.On<iOS>().UseBlurEffect(BlurEffectStyle.Dark);
                GridTitleBlurCover.BackgroundColor = Color.White;
                PullBarRectangle.BackgroundColor = Color.White;
            }
            else
            {
                BackgroundColor = new Color(0.9333333333333333, 0.9333333333333333, 0.9333333333333333);
                RectangleTitleBottomLine.BackgroundColor = Color.LightGray;
                GridTitleBlurCover.On<iOS>().UseBlurEffect(BlurEffectStyle.Light);
                GridTitleBlurCover.BackgroundColor = Color.Black;
                PullBarRectangle.BackgroundColor = Color.Black;
            }

            // Outside iOS, the title cover and the scroll-bar block take the page background, and
            // the blur grid is held at a fixed opacity of 0.05.
            if (Device.RuntimePlatform != "iOS")
            {
                GridTitleBlurCoverForNonIos.BackgroundColor = BackgroundColor;
                RectangleBlockForScrollBar.BackgroundColor = BackgroundColor;
                GridTitleBlurCover.Opacity = 0.05;
            }
            else
            {
                GridTitleBlurCover.Opacity = Application.Current.RequestedTheme == OSAppTheme.Dark ? 0.08 : 0.02;
            }

            // Keeps the status bar style in step with the theme; nothing happens if the service is
            // absent.
            DependencyService.Get<IStatusBarVisualService>()?.UpdateStatusBarStyle(Application.Current.RequestedTheme == OSAppTheme.Dark ? IStatusBarVisualService.StatusBarStyles.Dark : IStatusBarVisualService.StatusBarStyles.Light);
        }

        private async void TapGestureRecognizer_GitHub_Tapped(object sender, EventArgs e)
        {
            await Launcher.OpenAsync("https://code.example/Lyricify-App");
        }

        private async void TapGestureRecognizer_GitHubGuide_Tapped(object sender, EventArgs e)
        {
            await Launcher.OpenAsync("https://code.example/Lyricify-App/blob/main/docs/Lyricify%20Mobile/README.md");
        }

        private async void TapGestureRecognizer_QQ_Tapped(object sender, EventArgs e)
        {
            await Launcher.OpenAsync(@"https://group.example/join");
        }

        private async void TapGestureRecognizer_Telegram_Tapped(object sender, EventArgs e)
        {
            await Launcher.OpenAsync(@"https://chat.example/lyricify");
        }

        private async void TapGestureRecognizer_PremiumAd_Tapped(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(App.PremiumAd))
            {
                await Launcher.OpenAsync(App.PremiumAd);
            }
        }

        private async void TapGestureRecognizer_CustomClientGuide_Tapped(object sender, EventArgs e)
        {
            // Any culture whose name starts with "zh", such as zh-TW, gets the Chinese guide.
            if (System.Globalization.CultureInfo.CurrentUICulture.CompareInfo.Name.StartsWith("zh"))
            {
                // zh-CN
                await Launcher.OpenAsync("https://code.example/Lyricify-App/blob/main/docs/Lyricify%20Mobile/CustomClient/Readme.zh-CN.md");
            }
            else
            {
                // en-US
                await Launcher.OpenAsync("https://code.example/Lyricify-App/tree/main/docs/Lyricify%20Mobile/CustomClient");
            }

        }

        private async void Button_Clicked(object sender, EventArgs e)
        {
            // Resets the status bar to the Light style before the modal closes, whatever the
            // theme.
            DependencyService.Get<IStatusBarVisualService>()?.UpdateStatusBarStyle(IStatusBarVisualService.StatusBarStyles.Light);

            await Navigation.PopModalAsync();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            DependencyService.Get<INavigationBarService>()?.SetNavigationBarContrast(true);
            // Detached first, as the constructor has attached it; a theme changed while the page
            // was hidden is applied.
            Application.Current.RequestedThemeChanged -= Current_RequestedThemeChanged;
            // Removing first keeps the handler subscribed exactly once, because removing a handler
            // that isn't attached does nothing.
            Application.Current.RequestedThemeChanged += Current_RequestedThemeChanged;
            Current_RequestedThemeChanged(this, null);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Turns off the navigation bar contrast that OnAppearing and the constructor turned
            // on.
            DependencyService.Get<INavigationBarService>()?.SetNavigationBarContrast(false);
            Application.Current.RequestedThemeChanged -= Current_RequestedThemeChanged;
        }

        private void ContentPage_SizeChanged(object sender, EventArgs e)
        {
            var statusBarHeightService = DependencyService.Get<IStatusBarHeightService>();
            if (statusBarHeightService != null)
            {
                var height = statusBarHeightService.GetStatusBarHeight();
                // The top margin is the status bar height plus 10, but at least 15: a height of 24
                // gives 34, and 0 gives 15.
                RootStackLayout.Margin = new Thickness(0, Math.Max(height + 10, 15), 0, 15);
            }
        }

        private async void TapGestureRecognizer_ThanksPage_Tapped(object sender, EventArgs e)
        {
            // Each tap builds a new page and pushes it modally on top of this one.
            await Navigation.PushModalAsync(new PageThanks());
        }

        private async void TapGestureRecognizer_SettingsPage_Tapped(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new PageSettings());
        }
    }
}
