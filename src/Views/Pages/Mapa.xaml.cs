/*
 * Shows a map with origin, destination and driver pins built from coordinates held in Global, and
 * draws a driving route between origin and destination fetched from the Google Directions API. A
 * threading timer keeps copying the device's last known location into Global.LatUser and
 * Global.LongUser. A UI timer started by CriarPins copies those values onto the driver pin, so the
 * two timers share the position only through Global. CriarPins must run before DrawRoute because
 * it fills the coordinate fields the route request uses. The classes at the end mirror the JSON
 * response, and PolylineDecoder turns its encoded line into positions.
 */
using QuabeLio.Controls;
using QuabeLio.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;
using Location = Xamarin.Essentials.Location;
using Polyline = Xamarin.Forms.Maps.Polyline;

namespace QuabeLio.Views.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class Mapa : ContentPage
{
    /// <summary>
    /// x and y hold the origin latitude and longitude, and x_ and y_ the destination's; CriarPins
    /// parses them from Global and DrawRoute reads them.
    /// </summary>
    private float x;
    private float y;
    private float x_;
    private float y_;

    private string erro;
    private readonly int intervaloMilissegundos = 5000; // 5 segundos
    // Held here so that it is not collected; it runs only while the page is shown.
    private readonly System.Threading.Timer timer;
    /// <summary>
    /// True only between OnAppearing and OnDisappearing; the driver pin refresh loop stops once it
    /// turns false.
    /// </summary>
    private bool visivel;

    public Mapa()
    {
        InitializeComponent();

        // Timer para envia localização
        timer = new System.Threading.Timer(EnviarLocalizacaoPeriodicamente, null, 0, intervaloMilissegundos);

        LocationService locationService = new();

        voltarbtn.Clicked += VoltarButton_Clicked;

        erro = "0";
        // Runs before DrawRoute, which would otherwise build its request from unparsed zero
        // coordinates.
        CriarPins();
        if (erro == "0")
        {
            DrawRoute(myMap);
        }
    }

    private async void DrawRoute(Map map)
    {
        string apiKey = "YOUR_GOOGLE_MAPS_API_KEY";
        // float.ToString follows the current culture, which may write a comma decimal, so -23,55
        // becomes -23.55 as the URL needs.
        string originLat = x.ToString().Replace(",", ".");
        string originLong = y.ToString().Replace(",", ".");
        string destLat = x_.ToString().Replace(",", ".");
        string destLong = y_.ToString().Replace(",", ".");

        // An empty string, "[]" or Sopa.NaoEncontrado all count as no waypoints; nulling Global.wp
        // selects the plain URL below.
        if (Global.wp == "" || Global.wp == Sopa.NaoEncontrado || Global.wp == "[]")
        {
            Global.wp = null;
        }

        string origin = $"{originLat}, {originLong}";
        string destination = $"{destLat}, {destLong}";
        string url;

        if (Global.wp != null)
        {
            var placeIds = Global.placeIds;
            var stopOvers = Global.stopover;
            string concatAll = "";

            string paramPlaceIds = "place_id:";
            string paramStopOvers = "&stopover:";

            // Joins the IDs with a pipe, so IDs p1 and p2 give "place_id:p1|place_id:p2"; the
            // stopover loop builds its list the same way after an "&stopover:" prefix.
            for (int i = 0; i < placeIds.Count; i++)
            {
                paramPlaceIds += placeIds[i];
                if (i != placeIds.Count - 1)
                {
                    paramPlaceIds += "|place_id:";
                }
            }

            for (int i = 0; i < stopOvers.Count; i++)
            {
                paramStopOvers += stopOvers[i];
                if (i != stopOvers.Count - 1)
                {
                    paramStopOvers += "|stopover:";
                }
            }
            concatAll += paramPlaceIds + paramStopOvers;
            url = $"https://maps.googleapis.com/maps/api/directions/json?origin={origin}&destination={destination}&waypoints={concatAll}&key={apiKey}";
        }
        else
        {
            url = $"https://maps.googleapis.com/maps/api/directions/json?origin={origin}&destination={destination}&key={apiKey}";
        }

        var client = new HttpClient();
        var response = await client.GetAsync(url);
        string json = await response.Content.ReadAsStringAsync();

        // Newtonsoft matches property names without regard to case, so the JSON keys routes and
        // overview_polyline fill Routes and Overview_polyline.
        var routeData = JsonConvert.DeserializeObject<RouteResponse>(json);
        // Only the first route's overview line is drawn. With no route (no path, or an error
        // status) the map keeps its pins alone.
        if (routeData?.Routes == null || routeData.Routes.Count == 0)
            return;
        var points = routeData.Routes[0].Overview_polyline.Points;


        var positions = PolylineDecoder.Decode(points);

        var polyline = new Polyline();
        foreach (var position in positions)
        {
            polyline.Geopath.Add(position);
        }

        map.MapElements.Add(polyline);
        // Centres on the first decoded point with a 50-mile radius, replacing the pin-fitting
        // region set by CriarPins.
        map.MoveToRegion(MapSpan.FromCenterAndRadius(positions[0], Distance.FromMiles(50)));
    }
    protected virtual void VoltarButton_Clicked(object sender, EventArgs e)
    {
        // Replaces the whole main page rather than pushing onto a navigation stack.
        Application.Current.MainPage = new Frete();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        visivel = true;
        // A due time of 0 fetches a location at once, then every five seconds.
        timer.Change(0, intervaloMilissegundos);

        // Each appearance rebuilds the pins and starts a fresh refresh loop for the new driver
        // pin.
        CriarPins();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        visivel = false;
        // Infinite for both arguments pauses the timer without disposing it, so OnAppearing can
        // restart it.
        timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }


    public void CriarPins()
    {
        // InvariantCulture means the Global strings must use a dot decimal; text that does not
        // parse throws.
        x = float.Parse(Global.x, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        y = float.Parse(Global.y, System.Globalization.CultureInfo.InvariantCulture);
        x_ = float.Parse(Global.x_, System.Globalization.CultureInfo.InvariantCulture);
        y_ = float.Parse(Global.y_, System.Globalization.CultureInfo.InvariantCulture);

        var pinOrigem = new CustomPin
        {
            Position = new Position(x, y),
            Label = "Origem",
            IconType = "a",
        };

        var pinDestino = new CustomPin
        {
            Position = new Position(x_, y_),
            Label = "Destino",
            IconType = "b",
        };

        var pinMotorista = new Pin()
        {
            Label = "Motorista",
            Position = new Position(Global.LatUser, Global.LongUser)
        };

        // Repeats every 5 seconds while the page is shown and this pin is still on the map (the
        // next call of CriarPins replaces it).
        Device.StartTimer(TimeSpan.FromMilliseconds(intervaloMilissegundos), () =>
        {
            pinMotorista.Position = new Position(Global.LatUser, Global.LongUser);

            return visivel && myMap.Pins.Contains(pinMotorista); // Continue atualizando
        });

        // Clearing first keeps repeated calls from stacking pins, and removing the old driver pin
        // ends its refresh loop through the Contains check.
        myMap.Pins.Clear();
        myMap.Pins.Add(pinOrigem);
        myMap.Pins.Add(pinDestino);
        myMap.Pins.Add(pinMotorista);

        double minLatitude = Math.Min(pinOrigem.Position.Latitude, pinDestino.Position.Latitude);
        double maxLatitude = Math.Max(pinOrigem.Position.Latitude, pinDestino.Position.Latitude);
        double minLongitude = Math.Min(pinOrigem.Position.Longitude, pinDestino.Position.Longitude);
        double maxLongitude = Math.Max(pinOrigem.Position.Longitude, pinDestino.Position.Longitude);

        // Calcula o centro do mapa
        double centerLatitude = (minLatitude + maxLatitude) / 2;
        double centerLongitude = (minLongitude + maxLongitude) / 2;

        // Calcula a distância entre os pinos
        double latitudeDistance = maxLatitude - minLatitude;
        double longitudeDistance = maxLongitude - minLongitude;

        // Define o zoom com base na maior distância
        double zoomLevel = Math.Max(latitudeDistance, longitudeDistance) * 1.5;

        myMap.MoveToRegion(new MapSpan(new Position(centerLatitude, centerLongitude), zoomLevel, zoomLevel));
    }

    private async void EnviarLocalizacaoPeriodicamente(object state)
    {
        // This runs on a timer thread, and waits for the lookup to complete.
        Location location = await Geolocation.GetLastKnownLocationAsync();

        if (location != null)
        {

            // Written from the timer thread and read by the UI refresh loop in CriarPins.
            Global.LatUser = location.Latitude;
            Global.LongUser = location.Longitude;
        }
        else
        {
            Console.WriteLine("Nulo");
        }
    }
}


/// <summary>
/// RouteResponse mirrors the Directions JSON; DrawRoute reads only the first route's overview
/// polyline, not Legs or Steps.
/// </summary>
public class RouteResponse
{
    public List<Route> Routes { get; set; }
}

public class Route
{
    public OverviewPolyline Overview_polyline { get; set; }

    public List<Leg> Legs { get; set; }
}

public class Leg
{
    public List<Step> Steps { get; set; }
}

public class Step
{
    public ExtendedPolyline Polyline { get; set; }
}


public class ExtendedPolyline : Polyline
{
    public string Points { get; set; }
}


public class OverviewPolyline
{
    public string Points { get; set; }
}

public static class PolylineDecoder
{
    /// <summary>
    /// Each value is read in 5-bit groups, lowest first, from characters offset by 63; bit 0x20
    /// marks that another group follows. A set low bit means negative: result 1 gives -1, result 2
    /// gives 1. The values are deltas summed into lat and lng and divided by 1E5. Latitude and
    /// longitude alternate, so "??" decodes to one point (0, 0). Null or empty input returns null,
    /// not an empty list.
    /// </summary>
    public static List<Position> Decode(string encodedPoints)
    {
        if (string.IsNullOrEmpty(encodedPoints))
            return null;

        var poly = new List<Position>();
        int index = 0, len = encodedPoints.Length;
        int lat = 0, lng = 0;

        while (index < len)
        {
            int shift = 0, result = 0;
            int b;
            do
            {
                b = encodedPoints[index++] - 63;
                result |= (b & 0x1f) << shift;
                shift += 5;
            } while (b >= 0x20);
            int dlat = ((result & 1) != 0) ? ~(result >> 1) : (result >> 1);
            lat += dlat;

            shift = 0;
            result = 0;
            do
            {
                b = encodedPoints[index++] - 63;
                result |= (b & 0x1f) << shift;
                shift += 5;
            } while (b >= 0x20);
            int dlng = ((result & 1) != 0) ? ~(result >> 1) : (result >> 1);
            lng += dlng;

            double latitude = lat / 1E5;
            double longitude = lng / 1E5;

            poly.Add(new Position(latitude, longitude));
        }

        return poly;
    }
}
