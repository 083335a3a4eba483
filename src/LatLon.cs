/*
 * Simple holders for the coordinate pairs that LatLonConversions takes in and returns. LatLon
 * holds degrees of latitude and longitude, and NorthingsEastings holds grid metres. Fields are
 * public and writable, and the parameterless constructors set both to zero.
 */
namespace Telderix.Applications.Common
{
    public class LatLon
    {
        public double Latitude;
        public double Longitude;

        public LatLon()
        {
            this.Latitude = 0;
            this.Longitude = 0;
        }

        public LatLon(double lat, double lon)
        {
            this.Latitude = lat;
            this.Longitude = lon;
        }
    }

    public class NorthingsEastings
    {
        public double Northings;
        public double Eastings;

        public NorthingsEastings()
        {
            this.Northings = 0;
            this.Eastings = 0;
        }

        public NorthingsEastings(double northings, double eastings)
        {
            this.Northings = northings;
            this.Eastings = eastings;
        }
    }
}
