/*
 * Holds a latitude/longitude pair and formats it as a culture-independent "lat,long" string.
 */
namespace Alvorio.ICPSDK
{
    public class Coordinate
    {
        public float Latitude { get; set; }
        public float Longtitude { get; set; }

        public Coordinate(float lat, float log)
        {
            Latitude = lat;
            Longtitude = log;
        }

        public override string ToString()
        {
            // Each value is rounded to at most four decimals with a '.' separator whatever the
            // current culture, so 31.23456f and 121.5f give "31.2346,121.5".
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:#.####},{1:#.####}", Latitude, Longtitude);
        }
    }
}
