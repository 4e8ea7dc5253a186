/*
 * The lower-case property names follow the JSON fields of a Google Maps Directions response.
 * Routes hold legs, legs hold steps, and each step carries start and end coordinates plus an
 * encoded polyline string for PolylineDecoder.
 */
using System.Collections.Generic;

namespace QuabeLio.Services
{
    public class GoogleMapsDirectionsResponse
    {
        public List<Route> routes { get; set; }
    }

    public class Route
    {
        public List<Leg> legs { get; set; }
    }

    public class Leg
    {
        public List<Step> steps { get; set; }
    }

    public class Step
    {
        public Location start_location { get; set; }
        public Location end_location { get; set; }
        public Polyline polyline { get; set; }
    }

    public class Location
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }

    public class Polyline
    {
        public string points { get; set; }
    }
}
