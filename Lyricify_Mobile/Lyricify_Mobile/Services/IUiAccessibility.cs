/*
 * Reports whether the platform's system-wide bold text option is on.
 */
namespace Lyricify_Mobile
{
    public interface IUiAccessibility
    {
        bool IsBoldTextEnabled();
    }
}
