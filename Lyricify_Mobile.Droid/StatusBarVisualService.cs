using static Lyricify_Mobile.IStatusBarVisualService;

[assembly: Xamarin.Forms.Dependency(typeof(Lyricify_Mobile.Droid.StatusBarVisualService))]
namespace Lyricify_Mobile.Droid
{
    public class StatusBarVisualService : IStatusBarVisualService
    {
        public float UpdateStatusBarStyle(StatusBarStyles style)
        {
            var activity = Xamarin.Essentials.Platform.CurrentActivity;
            if (activity != null)
            {
                // BarsHelper takes the night-mode value as "light icons": Light and LightBackgroundLightIcons get
                // light icons, the other styles dark ones.
                bool lightIcons = style == StatusBarStyles.Light || style == StatusBarStyles.LightBackgroundLightIcons;
                BarsHelper.TransparentStatusBar(activity, lightIcons);
            }

            return new StatusBarHeightService().GetStatusBarHeight();
        }
    }
}
