namespace QuabeLio.Services
{
    // Created by the map page; the driver's position itself is read there from Geolocation.
    public class LocationService
    {
    }
}
