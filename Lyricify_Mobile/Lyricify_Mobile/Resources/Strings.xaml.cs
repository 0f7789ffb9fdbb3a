using Xamarin.Forms;

namespace Lyricify_Mobile.Resources
{
    /// <summary>
    /// The app's English strings, merged into the application's resources.
    /// </summary>
    public partial class Strings : ResourceDictionary
    {
        public Strings()
        {
            InitializeComponent();
        }
    }
}
