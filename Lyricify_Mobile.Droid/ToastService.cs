/*
 * Shows a message as an Android toast through the application context; the two alerts differ only
 * in how long the toast stays.
 */
using Android.Widget;

[assembly: Xamarin.Forms.Dependency(typeof(Lyricify_Mobile.Droid.ToastService))]
namespace Lyricify_Mobile.Droid
{
    public class ToastService : IToast
    {
        public void ShortAlert(string message)
        {
            Toast.MakeText(Android.App.Application.Context, message, ToastLength.Short).Show();
        }

        public void LongAlert(string message)
        {
            Toast.MakeText(Android.App.Application.Context, message, ToastLength.Long).Show();
        }
    }
}
