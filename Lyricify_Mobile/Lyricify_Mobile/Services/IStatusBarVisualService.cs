namespace Lyricify_Mobile
{
    public interface IStatusBarVisualService
    {
        public enum StatusBarStyles
        {
            Light,
            Dark,
            DarkBackgroundDarkIcons,
            LightBackgroundLightIcons,
        }

        /// <summary>
        /// Sets the status bar style and returns the status bar height.
        /// </summary>
        float UpdateStatusBarStyle(StatusBarStyles style);
    }
}
