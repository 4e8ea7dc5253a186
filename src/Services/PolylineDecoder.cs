/*
 * Decodes the Google encoded polyline format into map positions. Each point is two zigzag-encoded
 * signed deltas, latitude then longitude, written as 5-bit chunks offset by 63, summed into
 * running totals and scaled by 1e-5.
 */
using System.Collections.Generic;
using Xamarin.Forms.Maps;

namespace QuabeLio.Services
{
    public static class PolylineDecoder
    {
        public static List<Position> Decode(string encodedPoints)
        {
            // Null or empty input yields null, not an empty list.
            if (string.IsNullOrEmpty(encodedPoints))
                return null;

            var poly = new List<Position>();
            int index = 0, len = encodedPoints.Length;
            int lat = 0, lng = 0;
            while (index < len)
            {
                int b;
                int shift = 0;
                int result = 0;
                do
                {
                    b = encodedPoints[index++] - 63;
                    result |= (b & 0x1f) << shift;
                    // The 0x20 bit marks that another chunk follows, and the index check stops the
                    // loop at the end of the string.
                    shift += 5;
                } while (b >= 0x20 && index < len);
                // A latitude that ends the string has no longitude to pair with, so no point is
                // added for it.
                if (index >= len)
                    break;
                // Zigzag decoding makes an odd result negative. For example, result 3 gives ~1 =
                // -2, while result 4 gives 2.
                lat += ((result & 1) == 1 ? ~(result >> 1) : (result >> 1));

                shift = 0;
                result = 0;
                do
                {
                    b = encodedPoints[index++] - 63;
                    result |= (b & 0x1f) << shift;
                    shift += 5;
                } while (b >= 0x20 && index < len);
                // The loop stops only when the longitude was cut off mid-value, so a complete
                // final longitude still produces a point.
                if (index >= len && b >= 0x20)
                    break;
                lng += ((result & 1) == 1 ? ~(result >> 1) : (result >> 1));

                poly.Add(new Position(lat / 1E5, lng / 1E5));
            }
            return poly;
        }
    }
}
