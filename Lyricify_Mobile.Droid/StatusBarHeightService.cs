/*
 * Android implementation of IStatusBarHeightService, registered with the Xamarin.Forms
 * DependencyService, that reports the status bar height in density-independent units plus screen
 * dpi and density scale.
 */
using Android.App;
using Android.Content;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(Lyricify_Mobile.Droid.StatusBarHeightService))]
namespace Lyricify_Mobile.Droid
{
    public class StatusBarHeightService : IStatusBarHeightService
    {
        public float GetStatusBarHeight()
        {
            int result = 0;

            // Looks up the platform's own dimension; an id of 0 means it is absent and the height
            // stays 0.
            int resourceId = Android.App.Application.Context.Resources.GetIdentifier("status_bar_height", "dimen", "android");

            if (resourceId > 0)
            {
                result = Android.App.Application.Context.Resources.GetDimensionPixelSize(resourceId);
            }

            // An int divided by a float gives a float: 66 px at density 2.75 gives 24.
            return result / GetScreenScale();
        }

        public float GetScreenDpi()
        {
            Context context = Xamarin.Essentials.Platform.CurrentActivity ?? Android.App.Application.Context;

            var displayMetrics = context.Resources.DisplayMetrics;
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
