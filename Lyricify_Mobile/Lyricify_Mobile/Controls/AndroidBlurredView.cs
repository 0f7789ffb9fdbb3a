/*
 * A content view that only stores a bindable float blur radius, defaulting to 10; the class itself
 * applies no blur.
 */
using Xamarin.Forms;
using Lyricify_Mobile.Controls;
using Xamarin.Forms.Internals;

namespace Lyricify_Mobile.Controls
{
    public class AndroidBlurredView : ContentView
    {
        /// <summary>
        /// The default is written as a float so the stored value matches the float property type,
        /// since GetValue's unboxing cast would fail on an int or double.
        /// </summary>
        public static readonly BindableProperty BlurRadiusProperty = BindableProperty.Create(nameof(BlurRadius), typeof(float), typeof(AndroidBlurredView), (float)10);
        public float BlurRadius
        {
            get
            {
                return (float)GetValue(BlurRadiusProperty);
            }
            set
            {
                SetValue(BlurRadiusProperty, value);
            }
        }
    }
}
