/*
 * Shows a modal thanks page that follows the system light or dark theme, lays out differently on
 * iOS and other platforms, and lists supporters. The constructor adjusts margins, loads two
 * donation images from the resources server and fills a built-in supporter list. It then starts a
 * background fetch whose first "app-donation" list fills a second label on the main thread.
 * Current_RequestedThemeChanged recolours text, backgrounds and the title cover at construction,
 * on each appearing and on each theme change while shown. OnAppearing and OnDisappearing pair up
 * to set and reset navigation bar contrast and to attach and detach the theme handler.
 */
using Lyricify_Mobile.Helpers.Server;
using Lyricify_Mobile.Services;
using static Lyricify_for_Spotify.Helpers.General.StringHelper;
using System;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;

namespace Lyricify_Mobile.Pages;

public partial class PageThanks : ContentPage
{
    public PageThanks()
    {
        InitializeComponent();

        // Any platform other than iOS moves the main stack to grid row 1 and pulls it and the
        // version label up with negative top margins; iOS keeps the XAML layout.
        if (Device.RuntimePlatform != "iOS")
        {
            Grid.SetRow(StackLayoutMain, 1);
            StackLayoutMain.Margin = new(0, -8, 0, 0);
            LabelVersion.Margin = new(0, -50, 0, 0);
        }

        var navigationBarService = DependencyService.Get<INavigationBarService>();
        // The null-conditional calls make the service optional: with no registered implementation,
        // contrast is left alone and the height stays null.
        navigationBarService?.SetNavigationBarContrast(true);
        var navigationBarHeight = navigationBarService?.GetNavigationBarHeight();
        // The height becomes the bottom margin of GridWelcome so its content clears the navigation
        // bar; Thickness takes left, top, right, bottom.
        if (navigationBarHeight != null) GridWelcome.Margin = new(0, 0, 0, (double)navigationBarHeight);

        // Attached while the page shows: OnDisappearing detaches it, so a closed page is not kept,
        // and OnAppearing attaches it again.
        Application.Current.RequestedThemeChanged += Current_RequestedThemeChanged;

        // Applies the current theme once at construction; the handler reads neither argument, so
        // null is passed.
        Current_RequestedThemeChanged(this, null);

        // Both image addresses are built from Calls.ResourcesUrl, so they follow that base
        // address.
        ImageAlipay.Source = new Uri($"{Calls.ResourcesUrl}/lyricify/alipay_donate.jpg");
        ImageWeChat.Source = new Uri($"{Calls.ResourcesUrl}/lyricify/wechat_donate.jpg");
        // The built-in list is one newline-separated string; Replace turns each newline into ", "
        // so it shows as one comma-separated run.
        LabelDonator1List.Text = "Supporter 1: ¥200.00\nSupporter 2: ¥200.00\nSupporter 3: ¥200.00\nSupporter 4: ¥100.00\nSupporter 5: ¥100.00\nSupporter 6: ¥100.00\nSupporter 7: ¥66.66\nSupporter 8: ¥50.00\nSupporter 9: ¥50.00\nSupporter 10: ¥40.00\nSupporter 11: ¥30.00\nSupporter 12: ¥30.00\nSupporter 13: ¥30.00\nSupporter 14: ¥30.00\nSupporter 15: ¥30.00\nSupporter 16: ¥20.00\nSupporter 17: ¥20.00\nSupporter 18: ¥20.00\nSupporter 19: ¥20.00\nSupporter 20: ¥20.00\nSupporter 21: ¥20.00\nSupporter 22: ¥15.00\nSupporter 23: ¥15.00\nSupporter 24: ¥13.33\nSupporter 25: ¥10.00\nSupporter 26: ¥10.00\nSupporter 27: ¥10.00\nSupporter 28: ¥10.00\nSupporter 29: ¥10.00\nSupporter 30: ¥10.00\nSupporter 31: ¥10.00\nSupporter 32: ¥10.00\nSupporter 33: ¥10.00\nSupporter 34: ¥10.00\nSupporter 35: ¥10.00\nSupporter 36: ¥10.00\nSupporter 37: ¥10.00\n\u3164: ¥10.00\nSupporter 38: ¥10.00\nSupporter 39: ¥10.00\nSupporter 40: ¥10.00\nSupporter 41: ¥10.00\nSupporter 42: ¥10.00\nSupporter 43: ¥10.00\nSupporter 44: ¥10.00\nSupporter 45: ¥10.00\nSupporter 46: ¥10.00\n: ¥10.00\nSupporter 47: ¥10.00\nSupporter 48: ¥10.00\nSupporter 49: ¥6.66\nSupporter 50: ¥5.20\n: ¥5.00\nSupporter 51: ¥5.00\nSupporter 52: ¥5.00\nSupporter 53: ¥5.00\nSupporter 54: ¥5.00\nSupporter 55: ¥5.00\nSupporter 56: ¥5.00\nSupporter 57: ¥5.00\nSupporter 58: ¥5.00\nSupporter 59: ¥5.00\nSupporter 60: ¥5.00\nSupporter 61: ¥5.00\nSupporter 62: ¥5.00\nSupporter 63: ¥5.00\nSupporter 64: ¥5.00\nSupporter 65: ¥5.00\nSupporter 66: ¥5.00\nSupporter 67: ¥5.00\nSupporter 68: ¥5.00\nSupporter 69: ¥5.00\nSupporter 70: ¥5.00\nSupporter 54: ¥5.00\nSupporter 71: ¥5.00\nSupporter 72: ¥5.00\nSupporter 73: ¥5.00\nSupporter 74: ¥5.00\nSupporter 75: ¥5.00\nSupporter 76: ¥3.18\nSupporter 77: ¥3.00\nSupporter 78: ¥2.00\nSupporter 79: ¥1.00\n: ¥0.16\nSupporter 80: ¥0.10".Replace("\n", ", ");
        
        // Runs on a thread-pool thread so the network call does not hold up construction; the
        // built-in list and XAML defaults show until it finishes.
        Task.Run(async () =>
        {
            var lists = await Calls.GetSupporterLists();
            // A null result leaves both LabelDonator2 labels as they were.
            if (lists == null) return;
            foreach (var list in lists)
            {
                // Only the first list of this type is used; the break below skips any later match.
                if (list.SupportType == "app-donation")
                {
                    var supportersStringBuilder = new StringBuilder();
                    for (var i = 0; i < list.Supporters.Count; i++)
                    {
                        supportersStringBuilder.Append(list.Supporters[i].Name);
                        // The separator follows every name but the last: names A, B, C give "A, B,
                        // C"; an empty list gives "".
                        if (i != list.Supporters.Count - 1) supportersStringBuilder.Append(", ");
                    }

                    // This code runs inside Task.Run, so the label changes are posted to the UI
                    // thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // The formatted update time is the argument of the localized notice; a
                        // null time passes null.
                        LabelDonator2Info.Text = App.StringResource(
                            "String.Page.Thanks.Thanklist.Donators.2.Notice",
                            list.UpdatedTime?.ToDateString(false, true, "day", true));
                        LabelDonator2List.Text = supportersStringBuilder.ToString();
                    });

                    break;
                }
            }
        });
    }

    private void Current_RequestedThemeChanged(object sender, AppThemeChangedEventArgs e)
    {
        // Channels run 0 to 1: 0.9333 is 238 of 255, light gray text for the dark theme; 0.2 is
        // 51, dark gray for the light theme.
        var color = Application.Current.RequestedTheme == OSAppTheme.Dark
            ? new Color(0.9333333333333333, 0.9333333333333333, 0.9333333333333333)
            : new Color(0.2, 0.2, 0.2);
        // Only direct Label children of GridWelcome are recoloured; labels nested inside other
        // children are not reached.
        foreach (var item in GridWelcome.Children)
        {
            if (item is Label label)
            {
                label.TextColor = color;
            }
        }
        LabelLyricifyMobile.TextColor = color;

        if (Application.Current.RequestedTheme == OSAppTheme.Dark)
        {
            BackgroundColor = new(0.15294117647058825, 0.15294117647058825, 0.15294117647058825);
            RectangleTitleBottomLine.BackgroundColor = new(0.26666666666666666, 0.26666666666666666, 0.26666666666666666);
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.VisualElement.UseBlurEffect(GridTitleBlurCover.On<iOS>(), Xamarin.Forms.PlatformConfiguration.iOSSpecific.BlurEffectStyle.Dark);
            // The cover and pull bar take the colour opposite to the theme, white on dark and
            // black on light; the low opacity set below turns the cover into a faint tint.
            GridTitleBlurCover.BackgroundColor = Color.White;
            PullBarRectangle.BackgroundColor = Color.White;
        }
        else
        {
            BackgroundColor = new(0.9333333333333333, 0.9333333333333333, 0.9333333333333333);
            RectangleTitleBottomLine.BackgroundColor = Color.LightGray;
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.VisualElement.UseBlurEffect(GridTitleBlurCover.On<iOS>(), Xamarin.Forms.PlatformConfiguration.iOSSpecific.BlurEffectStyle.Light);
            GridTitleBlurCover.BackgroundColor = Color.Black;
            PullBarRectangle.BackgroundColor = Color.Black;
        }

        if (Device.RuntimePlatform != "iOS") // 非 iOS 平台
        {
            // The non-iOS cover copies the page background that the branch above just set, so
            // these lines must follow that branch.
            GridTitleBlurCoverForNonIos.BackgroundColor = BackgroundColor;
            RectangleBlockForScrollBar.BackgroundColor = BackgroundColor;
            GridTitleBlurCover.Opacity = 0.05;
        }
        else // iOS
        {
            // On iOS the tint strength follows the theme: 0.08 in dark, 0.02 in light.
            GridTitleBlurCover.Opacity = Application.Current.RequestedTheme == OSAppTheme.Dark ? 0.08 : 0.02;
        }
    }

    private async void Button_Clicked(object sender, EventArgs e)
    {
        // Pops the top modal page, so this page is expected to have been pushed modally.
        await Navigation.PopModalAsync();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        var navigationBarService = DependencyService.Get<INavigationBarService>();
        // Contrast is turned on again at each showing, because OnDisappearing turns it off.
        navigationBarService?.SetNavigationBarContrast(true);
        // Detached first, as the constructor has attached it; a theme changed while the page was
        // hidden is applied.
        Application.Current.RequestedThemeChanged -= Current_RequestedThemeChanged;
        Application.Current.RequestedThemeChanged += Current_RequestedThemeChanged;
        Current_RequestedThemeChanged(this, null);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        var navigationBarService = DependencyService.Get<INavigationBarService>();
        // Resets the contrast that the constructor and OnAppearing set to true.
        navigationBarService?.SetNavigationBarContrast(false);
        Application.Current.RequestedThemeChanged -= Current_RequestedThemeChanged;
    }

    private void ContentPage_SizeChanged(object sender, EventArgs e)
    {
        var statusBarHeightService = DependencyService.Get<IStatusBarHeightService>();
        if (statusBarHeightService != null)
        {
            var statusBarHeight = statusBarHeightService.GetStatusBarHeight();
            // The top margin is the status bar height plus 10, and never below 15: height 0 gives
            // 15, height 24 gives 34. Without the service, the margin is left unchanged.
            RootStackLayout.Margin = new(0, Math.Max(statusBarHeight + 10, 15), 0, 15);
        }
    }
}
