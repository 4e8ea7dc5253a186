// Stand-in for the Xamarin.Forms.Maps assembly, which NuGet does not serve here. It holds only the
// members the app calls; the host program prints what a phone's map would draw.
using System;
using System.Collections.ObjectModel;

namespace Xamarin.Forms.Maps
{
    public enum MapType
    {
        Street,
        Satellite,
        Hybrid
    }

    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = Math.Min(Math.Max(latitude, -90.0), 90.0);
            // Longitude is kept as given here, whereas Xamarin.Forms.Maps clamps it to -180..180,
            // as it clamps latitude to -90..90.
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }

        public override string ToString() => FormattableString.Invariant($"{Latitude:0.#####}, {Longitude:0.#####}");
    }

    public struct Distance
    {
        const double MetrosPorMilha = 1609.344;

        public Distance(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }
        public double Kilometers => Meters / 1000.0;
        public double Miles => Meters / MetrosPorMilha;

        public static Distance FromMeters(double meters) => new Distance(meters);
        public static Distance FromKilometers(double kilometers) => new Distance(kilometers * 1000.0);
        public static Distance FromMiles(double miles) => new Distance(miles * MetrosPorMilha);
    }

    public sealed class MapSpan
    {
        // Mean radius of the Earth: one degree of latitude is about 111.2 km.
        const double RaioTerraKm = 6371.0;

        public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = Math.Min(Math.Max(latitudeDegrees, 0), 90.0);
            LongitudeDegrees = Math.Min(Math.Max(longitudeDegrees, 0), 180.0);
        }

        public Position Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }

        // Half the smaller side of the span.
        public Distance Radius => Distance.FromKilometers(Math.Min(KmPorGrauLatitude * LatitudeDegrees,
            KmPorGrauLatitude * Math.Cos(Center.Latitude * Math.PI / 180.0) * LongitudeDegrees) / 2);

        static double KmPorGrauLatitude => RaioTerraKm * Math.PI / 180.0;

        public static MapSpan FromCenterAndRadius(Position center, Distance radius)
        {
            double latitudeDegrees = 2 * radius.Kilometers / KmPorGrauLatitude;
            double longitudeDegrees = latitudeDegrees / Math.Max(Math.Cos(center.Latitude * Math.PI / 180.0), 1e-6);
            return new MapSpan(center, latitudeDegrees, longitudeDegrees);
        }
    }

    public class Pin : Element
    {
        public string Label { get; set; }
        public Position Position { get; set; }
    }

    public class MapElement : Element
    {
    }

    public class Polyline : MapElement
    {
        public ObservableCollection<Position> Geopath { get; } = new ObservableCollection<Position>();
    }

    public class Map : View
    {
        public static readonly BindableProperty MapTypeProperty = BindableProperty.Create(nameof(MapType), typeof(MapType), typeof(Map), MapType.Street);
        public static readonly BindableProperty IsShowingUserProperty = BindableProperty.Create(nameof(IsShowingUser), typeof(bool), typeof(Map), false);
        public static readonly BindableProperty HasZoomEnabledProperty = BindableProperty.Create(nameof(HasZoomEnabled), typeof(bool), typeof(Map), true);

        public MapType MapType
        {
            get => (MapType)GetValue(MapTypeProperty);
            set => SetValue(MapTypeProperty, value);
        }

        public bool IsShowingUser
        {
            get => (bool)GetValue(IsShowingUserProperty);
            set => SetValue(IsShowingUserProperty, value);
        }

        public bool HasZoomEnabled
        {
            get => (bool)GetValue(HasZoomEnabledProperty);
            set => SetValue(HasZoomEnabledProperty, value);
        }

        public ObservableCollection<Pin> Pins { get; } = new ObservableCollection<Pin>();
        public ObservableCollection<MapElement> MapElements { get; } = new ObservableCollection<MapElement>();
        public MapSpan VisibleRegion { get; private set; }

        public void MoveToRegion(MapSpan mapSpan)
        {
            // VisibleRegion takes the span at once here. In Xamarin.Forms.Maps, MoveToRegion only
            // asks the platform renderer to move, and the renderer sets VisibleRegion after the
            // map has moved.
            VisibleRegion = mapSpan ?? throw new ArgumentNullException(nameof(mapSpan));
        }
    }
}
