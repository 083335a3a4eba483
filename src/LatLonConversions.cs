/*
 * Converts between latitude and longitude in degrees and transverse Mercator grid eastings and
 * northings in metres on the Airy 1830 ellipsoid. The true origin is at 49° north, 2° west, with
 * false easting 400000 and false northing −100000. OSEastNorthToLatLon iterates the meridional-arc
 * series until it matches the northing, then applies series terms in the easting offset.
 * LatLongToOSEastNorth computes the arc directly and expands it in the longitude offset. No datum
 * shift is applied, so latitude and longitude belong to the same ellipsoid as the grid.
 */
using System;

namespace Telderix.Applications.Common
{
    public class LatLonConversions
    {
        private const double a = 6377563.396, b = 6356256.91; // Airy 1830 major & minor semi-axes

        /// <summary>
        /// First eccentricity squared, e² = 1 − b²/a². Both directions use it for the radii of
        /// curvature.
        /// </summary>
        private const double e2 = 1 - (b * b) / (a * a); // Airy 1830

        /// <summary>
        /// phi0 and lambda0 are in radians; the forward method rebuilds them from 49 and −2 degrees
        /// with toRad. n0 and e0 are the metre offsets that both methods apply.
        /// </summary>
        private const double n0 = -100000, e0 = 400000, // True Origin
                             f0 = 0.999601272, phi0 = 0.855211333, lambda0 = -0.034906585; // True Origin

        /// <summary>
        /// Equals (a − b)/(a + b). The forward method recomputes the same value as x.
        /// </summary>
        private const double n = 0.0016732202503250534; // Airy 1830

        /// <summary>
        /// Private, so the class is used only through its static methods.
        /// </summary>
        private LatLonConversions() { }

        public static LatLon OSEastNorthToLatLon(double E, double N)
        {
            // E and N are grid metres, and the returned LatLon is in degrees.
            double phiPrime = 0;

            //  Compute initial value for phi
            phiPrime = ((N - n0) / (a * f0)) + phi0;

            //  Iterate to get phi
            double M = b * f0 * (((1 + n
                + ((5.0 / 4) * Math.Pow(n, 2))
                + ((5.0 / 4) * Math.Pow(n, 3))) * (phiPrime - phi0))
                - (((3 * n)
                + (3 * Math.Pow(n, 2))
                + ((21.0 / 8) * Math.Pow(n, 3))) * (Math.Sin(phiPrime - phi0)) * (Math.Cos(phiPrime + phi0)))
                + ((((15.0 / 8) * Math.Pow(n, 2))
                    + ((15.0 / 8) * Math.Pow(n, 3))) * Math.Sin(2 * (phiPrime - phi0)) * (Math.Cos(2 * (phiPrime + phi0))))
                - ((35.0 / 24) * Math.Pow(n, 3) * (Math.Sin(3 * (phiPrime - phi0))) * (Math.Cos(3 * (phiPrime + phi0)))));

            // Each pass moves phiPrime by the remaining northing divided by a·f0 and recomputes
            // the arc M, until less than 0.01 m remains. With N = −100000, phiPrime starts at
            // phi0, M is 0, and the loop does not run.
            while ((N - n0 - M) >= 0.01)
            {
                phiPrime = ((N - n0 - M) / (a * f0)) + phiPrime;

                M = b * f0 * (((1 + n
                
                + ((5.0 / 4) * Math.Pow(n, 2))
                + ((5.0 / 4) * Math.Pow(n, 3))) * (phiPrime - phi0))
                - (((3 * n)
                + (3 * Math.Pow(n, 2))
                + ((21.0 / 8) * Math.Pow(n, 3))) * (Math.Sin(phiPrime - phi0)) * (Math.Cos(phiPrime + phi0)))
                + ((((15.0 / 8) * Math.Pow(n, 2))
                    + ((15.0 / 8) * Math.Pow(n, 3))) * Math.Sin(2 * (phiPrime - phi0)) * (Math.Cos(2 * (phiPrime + phi0))))
                - ((35.0 / 24) * Math.Pow(n, 3) * (Math.Sin(3 * (phiPrime - phi0))) * (Math.Cos(3 * (phiPrime + phi0)))));
            }

            // Calculate lots of useful variables
            double nu = a * f0 * Math.Pow(1 - (e2 * Math.Pow(Math.Sin(phiPrime), 2)), -0.5);
            // nu and rho are the radii of curvature across and along the meridian at phiPrime, and
            // eta2 = nu/rho − 1.
            double rho = a * f0 * Math.Pow(1 - (e2 * Math.Pow(Math.Sin(phiPrime), 2)), -1.5) * (1 - e2);
            double eta2 = (nu / rho) - 1;
            // VII to XIIA are the series coefficients. Latitude uses the even powers of the
            // easting offset and longitude the odd powers.
            double VII = Math.Tan(phiPrime) / (2 * rho * nu);
            double VIII = Math.Tan(phiPrime) / (24 * rho * Math.Pow(nu, 3))
                * (5 + (3 * Math.Pow(Math.Tan(phiPrime), 2)) + eta2 - (9 * Math.Pow(Math.Tan(phiPrime), 2) * eta2));
            double IX = Math.Tan(phiPrime) / (720 * rho * Math.Pow(nu, 5)) * (61 + (90 * Math.Pow(Math.Tan(phiPrime), 2)) + (45 * Math.Pow(Math.Tan(phiPrime), 4)));
            double X = 1 / Math.Cos(phiPrime) / nu;
            double XI = 1 / Math.Cos(phiPrime) / (6 * Math.Pow(nu, 3)) * ((nu / rho) + (2 * Math.Pow(Math.Tan(phiPrime), 2)));
            double XII = 1 / Math.Cos(phiPrime) / (120 * Math.Pow(nu, 5)) * ((5 + (28 * Math.Pow(Math.Tan(phiPrime), 2))) + (24 * Math.Pow(Math.Tan(phiPrime), 4)));
            double XIIA = 1 / Math.Cos(phiPrime) / (5040 * Math.Pow(nu, 7)) * ((61 + (662 * Math.Pow(Math.Tan(phiPrime), 2))) + (1320 * Math.Pow(Math.Tan(phiPrime), 4)) + (720 * Math.Pow(Math.Tan(phiPrime), 6)));

            // Calculate difference in easting
            double EE = E - e0;

            // Calculate latitude and longitude in radians
            double latitude = phiPrime - (VII * Math.Pow(EE, 2)) + (VIII * Math.Pow(EE, 4)) - (IX * Math.Pow(EE, 6));
            // With E = 400000, EE is 0, so the result is phiPrime itself and lambda0, about −2°
            // once converted.
            double longitude = lambda0 + (X * EE) - (XI * Math.Pow(EE, 3)) + (XII * Math.Pow(EE, 5)) - (XIIA * Math.Pow(EE, 7));

            // Conver to degrees
            latitude = latitude * 180 / Math.PI;
            longitude = longitude * 180 / Math.PI;

            return new LatLon(latitude, longitude);
        }

        private static double toRad(double val)
        {
            return val * (Math.PI / 180.0);
        }

        /// <summary>
        /// Inputs are in degrees. The result holds northing first, then easting, both in metres.
        /// </summary>
        public static NorthingsEastings LatLongToOSEastNorth(double latitude, double longitude)
        {
            // Convert latitude/longitude to radians
            latitude = toRad(latitude);
            longitude = toRad(longitude);

            // projection parameters
            double f0 = 0.9996012717;
            // These locals shadow the class constants f0, phi0 and lambda0 within this method.
            // This f0 carries one more digit than the class value.
            double phi0 = toRad(49), lambda0 = toRad(-2);

            // Derived constants
            // x recomputes n from the axes. m is the meridional arc from phi0 to the latitude, and
            // i adds the false northing.
            double x = (a - b) / (a + b);
            double x2 = x * x;
            double x3 = x * x * x;
            double cos = Math.Cos(latitude);
            double sin = Math.Sin(latitude);
            // v and rho are the radii of curvature at the latitude, and eta2 is their ratio minus
            // one.
            double v = a * f0 * (1 / Math.Sqrt(1 - e2 * sin * sin));
            double rho = a * f0 * (1 - e2) * (1 / Math.Pow(1 - e2 * sin * sin, 1.5));
            double eta2 = (v / rho) - 1;

            // The four terms expand the meridional arc in powers of x. All of them are zero at
            // latitude 49°, because latitude − phi0 is then 0.
            double ma = (1 + x + ((5.0 / 4) * x2) + ((5.0 / 4) * x3)) * (latitude - phi0);
            double mb = ((3 * x) + (3 * x * x) + ((21.0 / 8) * x3)) * Math.Sin(latitude - phi0) * Math.Cos(latitude + phi0);
            double mc = ((15.0 / 8) * x2 + (15.0 / 8) * x3) * Math.Sin(2 * (latitude - phi0)) * Math.Cos(2 * (latitude + phi0));
            double md = (35.0 / 24) * x3 * Math.Sin(3 * (latitude - phi0)) * Math.Cos(3 * (latitude + phi0));
            double m = b * f0 * (ma - mb + mc - md); // meridional arc

            double cosn = cos * cos * cos;
            double cos2n = cosn * cos * cos;
            double tan2 = Math.Tan(latitude) * Math.Tan(latitude);
            double tan4 = tan2 * tan2;

            // Adds the false northing to the arc.
            double i = m + n0;
            double ii = (v / 2) * sin * cos;
            double iii = (v / 24) * sin * cosn * (5 - tan2 + 9 * eta2);
            double iiia = (v / 720) * sin * cos2n * (61 - 58 * tan2 + tan4);
            double iv = v * cos;
            double v2 = (v / 6) * cosn * ((v / rho) - tan2);
            double vi = (v / 120) * cos2n * (5 - 18 * tan2 + tan4 + 14 * eta2 - 58 * tan2 * eta2);

            // Longitude offset from the central meridian, in radians. Its even powers feed the
            // northing and its odd powers the easting.
            double dLong = longitude - lambda0;
            double dLong2 = dLong * dLong;
            double dLong3 = dLong2 * dLong;
            double dLong4 = dLong3 * dLong;
            double dLong5 = dLong4 * dLong;
            double dLong6 = dLong5 * dLong;

            double northings = i + (ii * dLong2) + (iii * dLong4) + (iiia * dLong6);
            double eastings = e0 + iv * dLong + v2 * dLong3 + vi * dLong5;

            // For 49°, −2°, both m and dLong are 0, so the result is northings −100000 and
            // eastings 400000, the grid values of the true origin.
            return new NorthingsEastings(northings, eastings);
        }
    }
}
