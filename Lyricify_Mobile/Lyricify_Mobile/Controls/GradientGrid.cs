/*
 * A Grid that carries two bindable heights, the top one defaulting to 50 and the bottom one to
 * 200; nothing in this class reads them.
 */
using Xamarin.Forms;

namespace Lyricify_Mobile.Controls
{
    public class GradientGrid : Grid
    {
        public double TopGradientHeight
        {
            get { return (double)GetValue(TopGradientHeightProperty); }
            set { SetValue(TopGradientHeightProperty, value); }
        }

        public double BottomGradientHeight
        {
            get { return (double)GetValue(BottomGradientHeightProperty); }
            set { SetValue(BottomGradientHeightProperty, value); }
        }

        /// <summary>
        /// Both properties bind TwoWay by default, so a value set on the control is written back to
        /// the bound source.
        /// </summary>
        public static readonly BindableProperty TopGradientHeightProperty = BindableProperty.Create(
            nameof(TopGradientHeight),
            typeof(double),
            typeof(GradientGrid),
            50.0,
            defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty BottomGradientHeightProperty = BindableProperty.Create(
            nameof(BottomGradientHeight),
            typeof(double),
            typeof(GradientGrid),
            200.0,
            defaultBindingMode: BindingMode.TwoWay);
    }
}
