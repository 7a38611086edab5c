/*
 * Geodetic maths for the map code: a table of named datums, a Molodensky shift from a map datum to
 * WGS 84, Vincenty distances, forward Mercator projections, an inverse transverse Mercator grid
 * with a UTM variant, and integer helpers for shared prime factors. Datum derives flattening and
 * e² from its stored axis and inverse flattening, which the projection and shift code read;
 * MapDatumUtils fills its table once in the static constructor. Public angles are degrees, except
 * in the Mercator classes, which take radians.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SynoLix
{
    /// <summary>A geodetic datum: its ellipsoid and the shift of its centre to WGS 84.</summary>
    public class Datum
    {
        public string Name;
        public double SemiMajorAxis;
        public double InverseFlattening;
        public double DeltaX, DeltaY, DeltaZ;

        public Datum(string name, double semiMajorAxis, double inverseFlattening, double dx, double dy, double dz)
        {
            Name = name;
            SemiMajorAxis = semiMajorAxis;
            InverseFlattening = inverseFlattening;
            DeltaX = dx;
            DeltaY = dy;
            DeltaZ = dz;
        }

        /// <summary>
        /// Computed on each read: inverse flattening 298.257223563 gives f ≈ 0.0033528 and e² = f(2
        /// − f) ≈ 0.0066944.
        /// </summary>
        public double Flattening { get { return 1 / InverseFlattening; } }
        public double EccentricitySquared { get { return Flattening * (2 - Flattening); } }
    }

    /// <summary>Finds the datums that map files name and shifts their positions to WGS 84 (Molodensky).</summary>
    public class MapDatumUtils
    {
        const double Wgs84A = 6378137, Wgs84InvF = 298.257223563;
        /// <summary>
        /// Case-insensitive, holding each datum under its own name and under every extra name, so
        /// "wgs84", "WGS84" and "WGS 84" all find one object.
        /// </summary>
        static readonly Dictionary<string, Datum> m_datums = new Dictionary<string, Datum>(StringComparer.OrdinalIgnoreCase);

        static MapDatumUtils()
        {
            const double intl = 297, krassovsky = 298.3, bessel = 299.1528128, clarke1866 = 294.9786982;
            Add(new Datum("WGS 84", Wgs84A, Wgs84InvF, 0, 0, 0), "WGS84");
            Add(new Datum("NAD83", Wgs84A, 298.257222101, 0, 0, 0));
            Add(new Datum("European 1950", 6378388, intl, -87, -98, -121), "ED50");
            Add(new Datum("Rome 1940", 6378388, intl, -225, -65, 9));
            Add(new Datum("Pulkovo 1942 (1)", 6378245, krassovsky, 28, -130, -95), "Pulkovo 1942");
            Add(new Datum("S-JTSK", 6377397.155, bessel, 589, 76, 480));
            Add(new Datum("Potsdam Rauenberg DHDN", 6377397.155, bessel, 582, 105, 414));
            Add(new Datum("Hermannskogel", 6377397.155, bessel, 653, -212, 449));
            Add(new Datum("CH-1903", 6377397.155, bessel, 674, 15, 405));
            Add(new Datum("Tokyo", 6377397.155, bessel, -148, 507, 685));
            Add(new Datum("NAD27 CONUS", 6378206.4, clarke1866, -8, 160, 176), "NAD27");
            Add(new Datum("Ord Srvy Grt Britn", 6377563.396, 299.3249646, 375, -111, 431), "OSGB36");
        }

        static void Add(Datum datum, params string[] otherNames)
        {
            m_datums[datum.Name] = datum;
            foreach (string name in otherNames)
                m_datums[name] = datum;
        }

        public MapDatumUtils(string name)
        {
            MapDatum = GetMapDatum(name);
        }

        public Datum MapDatum { get; private set; }

        /// <summary>The datum of the name; WGS 84 where the name is not known.</summary>
        public static Datum GetMapDatum(string name)
        {
            Datum datum;
            // The name is trimmed first, so " ED50 " matches; null or any unknown name gives the
            // WGS 84 entry, which the static constructor always adds, so this indexer cannot miss.
            if (name == null || !m_datums.TryGetValue(name.Trim(), out datum))
                datum = m_datums["WGS 84"];
            return datum;
        }

        /// <summary>Degrees in this datum to degrees in WGS 84.</summary>
        public void FromMapDatum(double latitude, double longitude, ref double latitudeWgs84, ref double longitudeWgs84)
        {
            Datum from = MapDatum;
            // Degrees to radians for the trigonometry; the shifts dPhi and dLambda come out in
            // radians and are turned back into degrees when added.
            double phi = latitude * Math.PI / 180, lambda = longitude * Math.PI / 180;
            double a = from.SemiMajorAxis, f = from.Flattening, e2 = from.EccentricitySquared;
            // Differences to WGS 84 in semi-major axis and flattening; with the WGS 84 datum they
            // and the centre shifts are all 0, so the position comes back unchanged.
            double da = Wgs84A - a, df = 1 / Wgs84InvF - f;
            double sinPhi = Math.Sin(phi), cosPhi = Math.Cos(phi), sinLambda = Math.Sin(lambda), cosLambda = Math.Cos(lambda);
            double rn = a / Math.Sqrt(1 - e2 * sinPhi * sinPhi);
            double rm = a * (1 - e2) / Math.Pow(1 - e2 * sinPhi * sinPhi, 1.5);
            // Molodensky latitude shift with the ellipsoidal height taken as 0, as rm stands where
            // rm + h would; rn and rm are the prime-vertical and meridian radii of curvature.
            double dPhi = (-from.DeltaX * sinPhi * cosLambda - from.DeltaY * sinPhi * sinLambda + from.DeltaZ * cosPhi
                + da * rn * e2 * sinPhi * cosPhi / a + df * (rm / (1 - f) + rn * (1 - f)) * sinPhi * cosPhi) / rm;
            // Divides by the cosine of the latitude, so positions must lie off the poles.
            double dLambda = (-from.DeltaX * sinLambda + from.DeltaY * cosLambda) / (rn * cosPhi);
            // For ED50 at 0°, 0° every sine is 0: dPhi = −121 / rm ≈ −121 / 6335508 ≈ −1.91e−5 rad
            // ≈ −0.0011°, and dLambda = −98 / rn = −98 / 6378388 ≈ −0.00088°.
            latitudeWgs84 = latitude + dPhi * 180 / Math.PI;
            longitudeWgs84 = longitude + dLambda * 180 / Math.PI;
        }
    }

    /// <summary>The distance between two points (degrees) on the WGS 84 ellipsoid.</summary>
    public class Ellipsoid
    {
        public double latitude, longitude, latitude2, longitude2;
        public double earthSemiMajorAxis = 6378137;
        public double earthFlattening = 1 / 298.257223563;

        /// <summary>Metres between the two points (Vincenty's inverse formula).</summary>
        public double GetDistance()
        {
            double a = earthSemiMajorAxis, f = earthFlattening, b = a * (1 - f);
            double L = (longitude2 - longitude) * Math.PI / 180;
            double U1 = Math.Atan((1 - f) * Math.Tan(latitude * Math.PI / 180));
            double U2 = Math.Atan((1 - f) * Math.Tan(latitude2 * Math.PI / 180));
            double sinU1 = Math.Sin(U1), cosU1 = Math.Cos(U1), sinU2 = Math.Sin(U2), cosU2 = Math.Cos(U2);
            double lambda = L, sinSigma = 0, cosSigma = 0, sigma = 0, cos2Alpha = 0, cos2SigmaM = 0;
            // Iterates lambda, the longitude difference on the auxiliary sphere of reduced
            // latitudes U1 and U2, until it moves by under 1e-12 rad; after 200 rounds the last
            // values are used as they stand.
            for (int i = 0; i < 200; i++)
            {
                double sinLambda = Math.Sin(lambda), cosLambda = Math.Cos(lambda);
                sinSigma = Math.Sqrt(Math.Pow(cosU2 * sinLambda, 2) + Math.Pow(cosU1 * sinU2 - sinU1 * cosU2 * cosLambda, 2));
                // Coincident points give sinSigma 0; returning 0 here also keeps the division by
                // sinSigma below from being reached.
                if (sinSigma == 0)
                    return 0;
                cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosLambda;
                sigma = Math.Atan2(sinSigma, cosSigma);
                double sinAlpha = cosU1 * cosU2 * sinLambda / sinSigma;
                cos2Alpha = 1 - sinAlpha * sinAlpha;
                // cos2Alpha is 0 for a line along the equator, where this term is set to 0 instead
                // of being divided by zero.
                cos2SigmaM = cos2Alpha == 0 ? 0 : cosSigma - 2 * sinU1 * sinU2 / cos2Alpha;
                double C = f / 16 * cos2Alpha * (4 + f * (4 - 3 * cos2Alpha));
                double previous = lambda;
                lambda = L + (1 - C) * f * sinAlpha * (sigma + C * sinSigma * (cos2SigmaM + C * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
                if (Math.Abs(lambda - previous) < 1e-12)
                    break;
            }
            // With u² and the series A and B the angular length sigma becomes metres. On the
            // equator 1° apart, sinAlpha is 1 and cos2Alpha 0, so C, u² and B are 0, A is 1,
            // lambda settles at L / (1 − f) = sigma, and the result b·sigma = a·L ≈ 111319 m.
            double u2 = cos2Alpha * (a * a - b * b) / (b * b);
            double A = 1 + u2 / 16384 * (4096 + u2 * (-768 + u2 * (320 - 175 * u2)));
            double B = u2 / 1024 * (256 + u2 * (-128 + u2 * (74 - 47 * u2)));
            double deltaSigma = B * sinSigma * (cos2SigmaM + B / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)
                - B / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));
            return b * A * (sigma - deltaSigma);
        }
    }

    /// <summary>Mercator on the unit sphere: radians to map units of the equator's radius.</summary>
    public class MercatorProjection
    {
        public virtual void Transform(double longitude, double latitude, out double x, out double y)
        {
            x = longitude;
            // y = ln tan(π/4 + φ/2): 0 at the equator, about 0.8814 at 45° (π/4), growing without
            // bound toward ±π/2, so the poles are outside the range.
            y = Math.Log(Math.Tan(Math.PI / 4 + latitude / 2));
        }
    }

    /// <summary>Mercator on the ellipsoid of a datum, in units of its semi-major axis.</summary>
    public class MercatorEllipsoidProjection : MercatorProjection
    {
        readonly double m_eccentricity;

        public MercatorEllipsoidProjection(Datum datum)
        {
            m_eccentricity = Math.Sqrt(datum.EccentricitySquared);
        }

        public override void Transform(double longitude, double latitude, out double x, out double y)
        {
            double esin = m_eccentricity * Math.Sin(latitude);
            x = longitude;
            // The factor ((1 − e sin φ)/(1 + e sin φ))^(e/2) brings y nearer 0 than the sphere's
            // value at the same latitude; with e = 0 it is 1 and the result matches the base
            // class.
            y = Math.Log(Math.Tan(Math.PI / 4 + latitude / 2) * Math.Pow((1 - esin) / (1 + esin), m_eccentricity / 2));
        }
    }

    public class TransverseMercatorProjection
    {
        public struct stParameters
        {
            public double CentralMeridian;

            public override string ToString()
            {
                return "CentralMeridian=" + CentralMeridian.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    public class LambertConformalConicProjection
    {
        public struct stParameters
        {
            public double ReferenceLongitude;
            public double StandardParallel1;
            public double StandardParallel2;

            public override string ToString()
            {
                return "ReferenceLongitude=" + ReferenceLongitude.ToString(CultureInfo.InvariantCulture)
                    + ";StandardParallel1=" + StandardParallel1.ToString(CultureInfo.InvariantCulture)
                    + ";StandardParallel2=" + StandardParallel2.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>Transverse Mercator grid of a datum: easting and northing in metres to degrees.</summary>
    public class TM
    {
        protected readonly Datum m_datum;
        public double CentralMeridian;
        /// <summary>
        /// Plain fields read on every call, so set them before EasNor2LatLon; UTM sets its own
        /// scale and offsets. ScaleFactor divides both the northing and the easting offsets and
        /// must not be 0.
        /// </summary>
        public double ScaleFactor = 1;
        public double FalseEasting;
        public double FalseNorthing;

        public TM(Datum datum)
        {
            m_datum = datum;
        }

        public void EasNor2LatLon(double easting, double northing, ref double longitude, ref double latitude)
        {
            double a = m_datum.SemiMajorAxis, e2 = m_datum.EccentricitySquared, ep2 = e2 / (1 - e2);
            double m = (northing - FalseNorthing) / ScaleFactor;
            // The northing without its offset and scale is the meridian arc from the equator;
            // dividing by the rectifying radius gives mu, from which the series gives the
            // footprint latitude phi1.
            double mu = m / (a * (1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256));
            double e1 = (1 - Math.Sqrt(1 - e2)) / (1 + Math.Sqrt(1 - e2));
            double phi1 = mu + (3 * e1 / 2 - 27 * Math.Pow(e1, 3) / 32) * Math.Sin(2 * mu)
                + (21 * e1 * e1 / 16 - 55 * Math.Pow(e1, 4) / 32) * Math.Sin(4 * mu)
                + 151 * Math.Pow(e1, 3) / 96 * Math.Sin(6 * mu) + 1097 * Math.Pow(e1, 4) / 512 * Math.Sin(8 * mu);
            double sin1 = Math.Sin(phi1), cos1 = Math.Cos(phi1), tan1 = Math.Tan(phi1);
            double c1 = ep2 * cos1 * cos1, t1 = tan1 * tan1;
            double n1 = a / Math.Sqrt(1 - e2 * sin1 * sin1);
            double r1 = a * (1 - e2) / Math.Pow(1 - e2 * sin1 * sin1, 1.5);
            double d = (easting - FalseEasting) / (n1 * ScaleFactor);
            double phi = phi1 - n1 * tan1 / r1 * (d * d / 2 - (5 + 3 * t1 + 10 * c1 - 4 * c1 * c1 - 9 * ep2) * Math.Pow(d, 4) / 24
                + (61 + 90 * t1 + 298 * c1 + 45 * t1 * t1 - 252 * ep2 - 3 * c1 * c1) * Math.Pow(d, 6) / 720);
            double lambda = (d - (1 + 2 * t1 + c1) * Math.Pow(d, 3) / 6
                + (5 - 2 * c1 + 28 * t1 - 3 * c1 * c1 + 8 * ep2 + 24 * t1 * t1) * Math.Pow(d, 5) / 120) / cos1;
            // At easting equal to FalseEasting d is 0, so every series term vanishes: latitude is
            // phi1 and longitude exactly CentralMeridian.
            latitude = phi * 180 / Math.PI;
            longitude = CentralMeridian + lambda * 180 / Math.PI;
        }
    }

    /// <summary>UTM grid: a transverse Mercator grid with its zone's meridian.</summary>
    public class UTM : TM
    {
        public UTM(Datum datum) : base(datum)
        {
            // UTM's fixed scale and false easting; FalseNorthing and CentralMeridian change per
            // zone in UTM2LatLon, so they hold the zone of the last call.
            ScaleFactor = 0.9996;
            FalseEasting = 500000;
        }

        /// <summary>zone: its number and a latitude band letter ("33U"); "A", "B" and the bands C to M are south of the equator.</summary>
        public void UTM2LatLon(string zone, double easting, double northing, ref double longitude, ref double latitude)
        {
            char band = char.ToUpperInvariant(zone[zone.Length - 1]);
            // zone must end in its band letter; the rest is the zone number n, with central
            // meridian 6n − 183: "33U" gives 15°, zone 1 gives −177°.
            CentralMeridian = int.Parse(zone.Substring(0, zone.Length - 1), CultureInfo.InvariantCulture) * 6 - 183;
            // Letters before N, that is A to M after uppercasing, count as southern, where the
            // equator's northing is 10000000; "33u" works like "33U".
            FalseNorthing = band < 'N' ? 10000000 : 0;
            EasNor2LatLon(easting, northing, ref longitude, ref latitude);
        }
    }

    public static class Primes
    {
        /// <summary>The prime factors that all values share, ascending.</summary>
        public static int[] FindCommonDividers(int[] values)
        {
            List<int> primes = new List<int>();
            // values must hold at least one item. Only factors of the first value are tried, as
            // any common prime divides it, and dividing rest down ends the loop at its largest
            // prime factor; a composite p never divides rest by then. For {12, 18}: 2 divides both
            // and rest goes from 12 to 3; 3 divides both and rest becomes 1; the result is [2, 3].
            int rest = values[0];
            for (int p = 2; p <= rest; p++)
            {
                if (rest % p != 0)
                    continue;
                while (rest % p == 0)
                    rest /= p;
                if (Array.TrueForAll(values, v => v % p == 0))
                    primes.Add(p);
            }
            return primes.ToArray();
        }

        /// <summary>The largest divider of all values made of the given primes.</summary>
        public static int FindBiggestDivider(int[] values, int[] primes)
        {
            // Each prime is multiplied in while every value stays divisible by the grown product;
            // with {12, 18} and [2, 3], 2 gives 2 (4 fails on 18), then 3 gives 6 (18 fails on
            // 12), so the result is 6, their greatest common divisor.
            int divider = 1;
            foreach (int p in primes)
                while (Array.TrueForAll(values, v => v % (divider * p) == 0))
                    divider *= p;
            return divider;
        }
    }
}
