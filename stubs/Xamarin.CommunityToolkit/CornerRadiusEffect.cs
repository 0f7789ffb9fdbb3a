// Stand-in for the Xamarin.CommunityToolkit library: CornerRadiusEffect and its CornerRadius attached property.
using System.Linq;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Effects
{
    /// <summary>
    /// Setting a corner radius attaches the effect to the element; setting it back to none removes it.
    /// </summary>
    public class CornerRadiusEffect : RoutingEffect
    {
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.CreateAttached(
            "CornerRadius", typeof(CornerRadius), typeof(CornerRadiusEffect), default(CornerRadius), propertyChanged: OnCornerRadiusChanged);

        public CornerRadiusEffect()
            : base("Xamarin.CommunityToolkit.Effects.CornerRadiusEffect")
        {
        }

        public static CornerRadius GetCornerRadius(BindableObject bindable)
            => (CornerRadius)bindable.GetValue(CornerRadiusProperty);

        public static void SetCornerRadius(BindableObject bindable, CornerRadius value)
            => bindable.SetValue(CornerRadiusProperty, value);

        private static void OnCornerRadiusChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is not Element element) return;
            var effect = element.Effects.OfType<CornerRadiusEffect>().FirstOrDefault();
            if ((CornerRadius)newValue == default(CornerRadius))
            {
                if (effect != null) element.Effects.Remove(effect);
            }
            else if (effect == null)
            {
                element.Effects.Add(new CornerRadiusEffect());
            }
        }
    }
}
