/*
 * An Image subclass that adds no members of its own.
 */
using Xamarin.Forms;

namespace Lyricify_Mobile.Controls
{
    public class BlurredImage : Image
    {
        public BlurredImage() : base()
        {
        }
    }
}
