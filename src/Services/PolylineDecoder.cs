using System;
using System.Collections.Generic;
using Xamarin.Forms.Maps;

namespace QuabeLio.Services
{
    public static class PolylineDecoder
    {
        public static List<Position> Decode(string encodedPoints)
        {
            if (string.IsNullOrEmpty(encodedPoints))
                return null;

            var poly = new List<Position>();
            int index = 0, len = encodedPoints.Length;
            int lat = 0, lng = 0;
            char[] temp = encodedPoints.ToCharArray();
            while (index < len)
            {
                int b;
                int shift = 0;
                int result = 0;
                do
                {
                    b = temp[index++] - 63;
                    result |= (b & 0x1f) << shift;
                    shift += 5;
                } while (b >= 0x20 && index < len);
                if (index >= len)
                    break;
                lat += ((result & 1) == 1 ? ~(result >> 1) : (result >> 1));

                shift = 0;
                result = 0;
                do
                {
                    b = temp[index++] - 63;
                    result |= (b & 0x1f) << shift;
                    shift += 5;
                } while (b >= 0x20 && index < len);
                if (index >= len && b >= 0x20)
                    break;
                lng += ((result & 1) == 1 ? ~(result >> 1) : (result >> 1));

                double p_lat = Convert.ToDouble(lat) / 1E5;
                double p_lng = Convert.ToDouble(lng) / 1E5;
                poly.Add(new Position(p_lat, p_lng));
            }
            return poly;
        }
    }
}
