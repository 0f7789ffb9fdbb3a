using Xamarin.Forms;

namespace Lyricify_Mobile
{
    public interface IDeviceInfo
    {
        bool IsXiaomi15();

        /// <summary>
        /// Room taken by the camera cutout on each side, in device-independent units.
        /// </summary>
        Thickness GetCameraOffset();
    }
}
