/*
 * Map control that adds a two-way bindable UserCurrentLocation property and turns off the built-in
 * user location display when it is constructed.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace QuabeLio.Controls
{
    public class MapCustomPin : Map
    {
        /// <summary>
        /// The default is null and the mode is TwoWay, so a value set on the control flows back to
        /// the bound source.
        /// </summary>
        public static readonly BindableProperty UserCurrentLocationProperty = BindableProperty.Create(
            "UserCurrentLocation",
            typeof(Location),
            typeof(MapCustomPin),
            null,
            BindingMode.TwoWay);

        public Location UserCurrentLocation
        {
            get => (Location)GetValue(UserCurrentLocationProperty);
            set => SetValue(UserCurrentLocationProperty, value);
        }

        public MapCustomPin()
        {
            IsShowingUser = false;
        }
    }
}
