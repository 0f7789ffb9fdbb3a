/*
 * Android implementation of INavigationBarService, registered with the Xamarin.Forms
 * DependencyService, that toggles navigation bar contrast and reports navigation bar height and
 * screen density to shared code.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(Lyricify_Mobile.Droid.NavigationBarService))]
namespace Lyricify_Mobile.Droid
{
    public class NavigationBarService : INavigationBarService
    {
        public void SetNavigationBarContrast(bool isEnabled = false)
        {
            var current = Xamarin.Essentials.Platform.CurrentActivity;
            // Below API 29, or with no current activity, the call does nothing.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Q && current != null)
            {
                current.Window.NavigationBarContrastEnforced = isEnabled;
            }
        }

        public float GetNavigationBarHeight()
        {
            int result = 0;

            int resourceId = Android.App.Application.Context.Resources.GetIdentifier("navigation_bar_height", "dimen", "android");

            // An id of 0 means the dimension is not defined, and the height stays 0.
            if (resourceId > 0)
            {
                result = Android.App.Application.Context.Resources.GetDimensionPixelSize(resourceId);
            }

            // Converts pixels to density-independent units, e.g. 132 px at density 2.75 gives 48.
            return result / GetScreenScale();
        }

        public float GetScreenDpi()
        {
            Context context = Xamarin.Essentials.Platform.CurrentActivity ?? Android.App.Application.Context;

            var displayMetrics = context.Resources.DisplayMetrics;
            // Density is relative to the 160 dpi baseline, so a density of 2.75 gives 440.
            float dpi = displayMetrics.Density * 160;

            return dpi;
        }

        public float GetScreenScale()
        {
            Context context = Xamarin.Essentials.Platform.CurrentActivity ?? Android.App.Application.Context;

            var displayMetrics = context.Resources.DisplayMetrics;

            return displayMetrics.Density;
        }
    }
}
