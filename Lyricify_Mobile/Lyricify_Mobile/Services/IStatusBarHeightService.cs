/*
 * PageSettings adds 10 to this height for its top margin, with a floor of 15.
 */
namespace Lyricify_Mobile
{
    public interface IStatusBarHeightService
    {
        float GetStatusBarHeight();
    }
}
