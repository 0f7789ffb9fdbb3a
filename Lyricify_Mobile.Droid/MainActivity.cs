using Android.App;
using Android.OS;

namespace Lyricify_Mobile.Droid
{
    [Activity(Label = "Lyricify", MainLauncher = true)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);

            // The bars are made transparent before the first page is loaded, with icon colours that suit the
            // current night mode.
            bool isNightMode = BarsHelper.IsNightMode(this);
            BarsHelper.TransparentStatusBar(this, isNightMode);
            BarsHelper.TransparentNavigationBar(this, isNightMode);

            LoadApplication(new App());
        }
    }
}
