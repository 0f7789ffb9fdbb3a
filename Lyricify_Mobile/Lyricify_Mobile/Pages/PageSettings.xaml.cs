using Lyricify_Mobile.Helpers;
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;

namespace Lyricify_Mobile.Pages;

public partial class PageSettings : ContentPage
{
    /// <summary>
    /// False while the constructor sets the controls from the saved settings, so that doing so
    /// writes nothing back.
    /// </summary>
    private readonly bool initialized;

    public PageSettings()
    {
        InitializeComponent();

        // Off iOS there is no blurred title to scroll under, so the scroll view moves below the
        // title row. The negative margin pulls it back up against the title's bottom line.
        if (Device.RuntimePlatform != "iOS")
        {
            Grid.SetRow(StackLayoutMain, 1);
            StackLayoutMain.Margin = new(0, -8, 0, 0);
            LabelNotice.Margin = new(0, 10, 0, 0);
        }

        var navigationBarService = DependencyService.Get<INavigationBarService>();
        navigationBarService?.SetNavigationBarContrast(true);
        var navigationBarHeight = navigationBarService?.GetNavigationBarHeight();
        // Bottom padding clears the system navigation bar. It is left unchanged when no navigation
        // bar service is registered.
        if (navigationBarHeight != null) GridWelcome.Margin = new(0, 0, 0, (double)navigationBarHeight);

        // Attached while the page shows: OnDisappearing detaches it, so a closed page is not kept,
        // and OnAppearing attaches it again.
        Application.Current.RequestedThemeChanged += Current_RequestedThemeChanged;
        // Applies the current theme once at construction; the handler never reads its arguments.
        Current_RequestedThemeChanged(this, null);

        // On iOS MainPage takes bold text from the system accessibility option, so it has no row.
        GridBoldText.IsVisible = Device.RuntimePlatform != "iOS";

        var settings = SettingsHelper.Settings;
        SwitchChineseTranslation.IsToggled = settings.ChineseTranslation;
        SwitchPullingEffect.IsToggled = settings.PullingEffect;
        SwitchBlurEffect.IsToggled = settings.BlurEffect;
        SwitchBoldText.IsToggled = settings.BoldText;
        // A saved value outside a slider's range is shown clamped but kept until the slider moves.
        SliderBlurRadiusScale.Value = settings.BlurRadiusScale;
        SliderFontSizeScale.Value = settings.FontSizeScale;
        LabelBlurRadiusScale.Text = ScaleText(settings.BlurRadiusScale);
        LabelFontSizeScale.Text = ScaleText(settings.FontSizeScale);
        initialized = true;
    }

    private static string ScaleText(double scale) => $"{scale:0.00}×";

    private void Current_RequestedThemeChanged(object sender, AppThemeChangedEventArgs e)
    {
        var color = Application.Current.RequestedTheme == OSAppTheme.Dark
            ? new Color(0.9333333333333333, 0.9333333333333333, 0.9333333333333333)
            : new Color(0.2, 0.2, 0.2);
        // Labels sit either directly in the list or inside a setting's row grid.
        foreach (var item in GridWelcome.Children)
        {
            if (item is Label label)
            {
                label.TextColor = color;
            }
            else if (item is Grid row)
            {
                foreach (var child in row.Children)
                {
                    if (child is Label rowLabel) rowLabel.TextColor = color;
                }
            }
        }
        LabelLyricifyMobile.TextColor = color;

        if (Application.Current.RequestedTheme == OSAppTheme.Dark)
        {
            BackgroundColor = new(0.15294117647058825, 0.15294117647058825, 0.15294117647058825);
            RectangleTitleBottomLine.BackgroundColor = new(0.26666666666666666, 0.26666666666666666, 0.26666666666666666);
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.VisualElement.UseBlurEffect(GridTitleBlurCover.On<iOS>(), Xamarin.Forms.PlatformConfiguration.iOSSpecific.BlurEffectStyle.Dark);
            // The tint is the opposite of the theme and is kept faint by the opacity set below.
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

        // Non-iOS platforms get no blur, so an opaque cover in the page colour hides content
        // scrolling behind the title. The scrollbar strip is painted to match.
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
    }

    private void SwitchChineseTranslation_Toggled(object sender, ToggledEventArgs e)
    {
        if (!initialized) return;
        SettingsHelper.Settings.ChineseTranslation = e.Value;
        SettingsHelper.SaveSettings();
    }

    private void SwitchPullingEffect_Toggled(object sender, ToggledEventArgs e)
    {
        if (!initialized) return;
        SettingsHelper.Settings.PullingEffect = e.Value;
        SettingsHelper.SaveSettings();
    }

    private void SwitchBlurEffect_Toggled(object sender, ToggledEventArgs e)
    {
        if (!initialized) return;
        SettingsHelper.Settings.BlurEffect = e.Value;
        SettingsHelper.SaveSettings();
    }

    private void SwitchBoldText_Toggled(object sender, ToggledEventArgs e)
    {
        if (!initialized) return;
        SettingsHelper.Settings.BoldText = e.Value;
        SettingsHelper.SaveSettings();
    }

    /// <summary>
    /// Slider values are rounded to two decimals, so dragging stores 1.25 rather than 1.2483....
    /// </summary>
    private void SliderBlurRadiusScale_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        if (!initialized) return;
        var scale = Math.Round(e.NewValue, 2);
        LabelBlurRadiusScale.Text = ScaleText(scale);
        SettingsHelper.Settings.BlurRadiusScale = scale;
        SettingsHelper.SaveSettings();
    }

    private void SliderFontSizeScale_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        if (!initialized) return;
        var scale = Math.Round(e.NewValue, 2);
        LabelFontSizeScale.Text = ScaleText(scale);
        SettingsHelper.Settings.FontSizeScale = scale;
        SettingsHelper.SaveSettings();
    }

    /// <summary>
    /// Shared by the back button, the downward swipe on the title, the tap on the pull bar and the
    /// right swipe from the left edge.
    /// </summary>
    private async void Button_Clicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    /// <summary>
    /// The constructor runs once, so contrast is re-enabled each time the page reappears.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        DependencyService.Get<INavigationBarService>()?.SetNavigationBarContrast(true);
        // Detached first, as the constructor has attached it; a theme changed while the page was
        // hidden is applied.
        Application.Current.RequestedThemeChanged -= Current_RequestedThemeChanged;
        Application.Current.RequestedThemeChanged += Current_RequestedThemeChanged;
        Current_RequestedThemeChanged(this, null);
    }

    /// <summary>
    /// Restores normal navigation bar contrast and lets the main page apply the new settings to
    /// the lyrics it shows.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        DependencyService.Get<INavigationBarService>()?.SetNavigationBarContrast(false);
        Application.Current.RequestedThemeChanged -= Current_RequestedThemeChanged;
        if (Application.Current.MainPage is MainPage mainPage) _ = mainPage.ApplySettings();
    }

    private void ContentPage_SizeChanged(object sender, EventArgs e)
    {
        var statusBarHeightService = DependencyService.Get<IStatusBarHeightService>();
        if (statusBarHeightService != null)
        {
            var height = statusBarHeightService.GetStatusBarHeight();
            // Keeps the title clear of the status bar with a floor of 15: a 24-unit status bar
            // gives a top margin of 34, a zero height gives 15.
            RootStackLayout.Margin = new(0, Math.Max(height + 10, 15), 0, 15);
        }
    }
}
