/*
 * Holds the plain data shared by the host and plug-ins: reference points tying a map pixel to a
 * geographic position, an integer size, a rectangle in degrees, waypoints, and tracks made of
 * segments of timestamped points. EarthPosition turns a coordinate pair into text with hemisphere
 * letters, and Languages returns text unchanged.
 */
using System;
using System.Globalization;

namespace SynoLix
{
    /// <summary>A pixel of a map and its geographic position.</summary>
    public struct stReferencePoint
    {
        public int x;
        public int y;
        public double latitude;
        public double longitude;
    }

    /// <summary>
    /// The interfaces are declared inside namespace SynoLix, so their Size means this struct rather
    /// than the System.Drawing.Size they also import.
    /// </summary>
    public struct Size
    {
        public int Width;
        public int Height;

        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    /// <summary>X is the west edge, Y the north edge; Height is negative going south.</summary>
    public struct RectangleD
    {
        /// <summary>
        /// Example: a box from 10°E to 12°E and from 50°N down to 48°N is X 10, Y 50, Width 2,
        /// Height -2.
        /// </summary>
        public double X;
        public double Y;
        public double Width;
        public double Height;

        public RectangleD(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }

    public class EarthPosition
    {
        public double latitude;
        public double longitude;

        public EarthPosition(double latitude, double longitude)
        {
            this.latitude = latitude;
            this.longitude = longitude;
        }

        public override string ToString()
        {
            // For latitude 48.1 and longitude -2.25 this gives 48.100000°N 2.250000°W.
            return Format(latitude, 'N', 'S') + " " + Format(longitude, 'E', 'W');
        }

        static string Format(double value, char positive, char negative)
        {
            // Invariant culture keeps the decimal point a dot in every locale. Zero is not below
            // zero, so it takes the positive letter: 0 gives 0.000000°N.
            return Math.Abs(value).ToString("0.000000", CultureInfo.InvariantCulture) + "°" + (value < 0 ? negative : positive);
        }
    }

    public class Waypoint
    {
        public string name;
        public double latitude;
        public double longitude;
        public double elevation;
        public string description;
        public string symbol;
        public string originalFrom;
        public bool visible;
        public bool modified;
    }

    public class TrackPoint
    {
        public double latitude;
        public double longitude;
        public double elevation;
        public DateTime timestamp;
    }

    public class TrackSegment
    {
        public TrackPoint[] points;

        public TrackSegment(TrackPoint[] points)
        {
            // Keeps the array passed in rather than a copy, so later changes to that array show
            // through the segment.
            this.points = points;
        }
    }

    public class Track
    {
        public string name;
        public System.Drawing.Color color;
        public TrackSegment[] segments;
        public string originalFrom;
        public bool visible;
        public bool modified;
    }

    public static class Languages
    {
        /// <summary>The program has no translations: the text itself.</summary>
        public static string TranslateText(string text)
        {
            return text;
        }
    }
}
