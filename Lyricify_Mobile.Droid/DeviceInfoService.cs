using Android.OS;
using Xamarin.Forms;

[assembly: Dependency(typeof(Lyricify_Mobile.Droid.DeviceInfoService))]
namespace Lyricify_Mobile.Droid
{
    public class DeviceInfoService : IDeviceInfo
    {
        public bool IsXiaomi15()
        {
            return Build.Manufacturer == "Xiaomi" && Build.Model != null && Build.Model.Contains("15");
        }

        public Thickness GetCameraOffset()
        {
            // Display cutouts exist only from API 28. Below that, or with no cutout, there is no offset.
            if (Build.VERSION.SdkInt < BuildVersionCodes.P)
            {
                return new Thickness(0);
            }

            var activity = Xamarin.Essentials.Platform.CurrentActivity;
            var cutout = activity?.Window?.DecorView?.RootWindowInsets?.DisplayCutout;
            if (cutout == null)
            {
                return new Thickness(0);
            }

            // The safe insets are in pixels; over density they give device-independent units.
            float density = activity.Resources.DisplayMetrics.Density;
            return new Thickness(cutout.SafeInsetLeft / density, cutout.SafeInsetTop / density, cutout.SafeInsetRight / density, cutout.SafeInsetBottom / density);
        }
    }
}
