/*
 * A Label with one bindable flag, IsMarquee, which is true by default; the class does nothing with
 * it itself.
 */
using Xamarin.Forms;

namespace Lyricify_Mobile.Controls
{
    public class MarqueeLabel : Label
    {
        /// <summary>
        /// Binds TwoWay by default, so changes go back to the bound source.
        /// </summary>
        public static readonly BindableProperty IsMarqueeProperty =
                BindableProperty.Create(nameof(IsMarquee), typeof(bool), typeof(MarqueeLabel), true, defaultBindingMode: BindingMode.TwoWay);

        public bool IsMarquee
        {
            get => (bool)GetValue(IsMarqueeProperty);
            set => SetValue(IsMarqueeProperty, value);
        }
    }
}
