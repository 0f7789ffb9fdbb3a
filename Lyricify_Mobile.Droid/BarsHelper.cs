/*
 * Makes an activity's status and navigation bars transparent so content draws behind them, then
 * picks light or dark bar icons from the night-mode flag that IsNightMode supplies. Each public
 * bar method clears the translucent flag, asks the window to draw system bar backgrounds, adds
 * layout flags, sets a transparent color and calls its private icon-color helper. Every flag
 * change reads SystemUiVisibility and writes it back, so flags set by an earlier call are kept.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Views;

namespace Lyricify_Mobile.Droid
{
    public static class BarsHelper
    {
        public static void TransparentNavigationBar(Activity activity, bool isNightMode)
        {
            // NavigationBarContrastEnforced exists only from API 29 (Q); turning it off stops the
            // system adding a scrim behind the transparent navigation bar.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
            {
                activity.Window.NavigationBarContrastEnforced = false;
            }

            var window = activity.Window;

            window.ClearFlags(WindowManagerFlags.TranslucentNavigation);
            window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
            int systemUi = (int)window.DecorView.SystemUiVisibility;
            systemUi = systemUi | (int)SystemUiFlags.LayoutHideNavigation;
            window.DecorView.SystemUiVisibility = (StatusBarVisibility)systemUi;
            window.SetNavigationBarColor(Color.Transparent);
            
            SetNavigationBarButtonColor(window, isNightMode);
        }

        /// <summary>
        /// Callers pass the night-mode value here: true clears LightNavigationBar so buttons draw
        /// light over dark content, false sets it for dark buttons. Below API 26 (O) nothing
        /// changes.
        /// </summary>
        static void SetNavigationBarButtonColor(Window window, bool light)
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                int systemUi = (int)window.DecorView.SystemUiVisibility;
                if (light)
                {
                    systemUi &= ~(int)SystemUiFlags.LightNavigationBar;
                }
                else
                {
                    systemUi |= (int)SystemUiFlags.LightNavigationBar;
                }
                window.DecorView.SystemUiVisibility = (StatusBarVisibility)systemUi;
            }
        }

        public static void TransparentStatusBar(Activity activity, bool isNightMode)
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                var window = activity.Window;

                window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                int systemUi = (int)window.DecorView.SystemUiVisibility;
                // LayoutFullscreen lets content extend under the status bar, and LayoutStable
                // keeps the reported insets steady when bars change.
                systemUi |= (int)(SystemUiFlags.LayoutStable | SystemUiFlags.LayoutFullscreen);
                window.DecorView.SystemUiVisibility = (StatusBarVisibility)systemUi;
                window.SetStatusBarColor(Color.Transparent);

                SetStatusBarTextColor(window, isNightMode);
            }
        }

        static void SetStatusBarTextColor(Window window, bool isNightMode)
        {
            // LightStatusBar needs API 23 (M); on older versions the icons keep the system
            // default.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                int systemUi = (int)window.DecorView.SystemUiVisibility;
                if (isNightMode)
                {
                    systemUi &= ~(int)SystemUiFlags.LightStatusBar;
                }
                else
                {
                    systemUi |= (int)SystemUiFlags.LightStatusBar;
                }
                window.DecorView.SystemUiVisibility = (StatusBarVisibility)systemUi;
            }
        }

        public static bool IsNightMode(Context context)
        {
            // Masking keeps only the night bits, so NightNo and NightUndefined both return false.
            var nightMode = context.Resources.Configuration.UiMode & UiMode.NightMask;
            return nightMode == UiMode.NightYes;
        }
    }
}
