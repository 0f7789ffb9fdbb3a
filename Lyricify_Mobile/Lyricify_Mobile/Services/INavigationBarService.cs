/*
 * PageSettings enables contrast while shown and uses the height as bottom margin.
 */
namespace Lyricify_Mobile
{
    public interface INavigationBarService
    {
        void SetNavigationBarContrast(bool isEnabled = false);

        float GetNavigationBarHeight();
    }
}
