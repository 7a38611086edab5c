/*
 * Serves the plug-ins as the main window would, printing status texts, messages and live positions
 * to the console and keeping waypoints and tracks in two in-memory lists, each guarded by a lock
 * on itself. Status texts sit in a dictionary keyed by handles that the one-argument StatusText
 * hands out; the same handle later updates or clears its text. GPX 1.1 files are parsed with
 * namespace-bound XPath into the lists through LoadWaypoints and LoadTracks, and
 * StoreWaypointsTracks writes copies of the lists back out, both through small read and write
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.Xml;

namespace SynoLix
{
    /// <summary>
    /// The face of the main window that the plug-ins use: status texts, messages, the waypoint and track lists.
    /// The host prints what a window would show.
    /// </summary>
    public static class FormMainUI
    {
        const string GpxNamespace = "http://www.topografix.com/GPX/1/1";
        /// <summary>
        /// Current text per live handle; its lock also guards m_lastStatusHandle.
        /// </summary>
        static readonly Dictionary<int, string> m_statusTexts = new Dictionary<int, string>();
        /// <summary>
        /// Last handle given out; handles start at 1 and only grow, so 0 is never issued.
        /// </summary>
        static int m_lastStatusHandle = 0;
        /// <summary>
        /// Shared across threads; locked on itself, and the getters hand out copies.
        /// </summary>
        static readonly List<Waypoint> m_waypoints = new List<Waypoint>();
        static readonly List<Track> m_tracks = new List<Track>();

        /// <summary>The main window: plug-ins show their dialogs on it and Invoke on its thread.</summary>
        public static IWin32Window Win32Window { get; set; }

        public static bool WaitState { get; set; }

        public static int StatusText(string text)
        {
            lock (m_statusTexts)
            {
                // Incremented under the lock so no two callers share a handle: the first call
                // returns 1, the next 2.
                m_statusTexts[++m_lastStatusHandle] = text;
                Console.WriteLine("Status: " + text);
                return m_lastStatusHandle;
            }
        }

        public static void StatusText(int handle)
        {
            StatusText(handle, null);
        }

        /// <summary>Updates the status text of the handle, or clears it when text is null.</summary>
        public static void StatusText(int handle, string text)
        {
            lock (m_statusTexts)
            {
                // Null removes the entry; setting text on a handle never issued or already cleared
                // adds it anew.
                if (text == null)
                    m_statusTexts.Remove(handle);
                else
                {
                    m_statusTexts[handle] = text;
                    Console.WriteLine("Status: " + text);
                }
            }
        }

        public static void MessageBox(string text)
        {
            MessageBox(text, MessageBoxIcon.Information);
        }

        public static void MessageBox(string text, MessageBoxIcon icon)
        {
            Console.WriteLine("Message (" + icon + "): " + text);
        }

        public static void InvalidateMapControl()
        {
        }

        public static void MapSourceLoaded(IMapSourcePlugin source)
        {
            Console.WriteLine("Map source loaded: " + source.Name);
        }

        public static void GpsLivePosition(string name, EarthPosition position, string symbol)
        {
            Console.WriteLine("Live position " + name + ": " + (position == null ? "none" : position + " (" + symbol + ")"));
        }

        public static void LoadWaypoints(List<Waypoint> waypoints)
        {
            // Appended, never replaced, so loading one file twice duplicates its items.
            lock (m_waypoints)
                m_waypoints.AddRange(waypoints);
        }

        public static void LoadTracks(List<Track> tracks)
        {
            lock (m_tracks)
                m_tracks.AddRange(tracks);
        }

        public static List<Waypoint> GetWaypoints()
        {
            // A new list, so callers can iterate while other threads load more; the items
            // themselves are the same objects.
            lock (m_waypoints)
                return new List<Waypoint>(m_waypoints);
        }

        public static List<Track> GetTracks()
        {
            lock (m_tracks)
                return new List<Track>(m_tracks);
        }

        /// <summary>Reads the waypoints and tracks of GPX 1.1 files into the lists.</summary>
        public static void LoadWaypointsTracks(string[] files)
        {
            foreach (string file in files)
            {
                XmlDocument doc = new XmlDocument();
                // No resolver, so external DTDs and entities named in the file are not fetched.
                doc.XmlResolver = null;
                doc.Load(file);
                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                // GPX elements live in a default namespace, which XPath can only match through a
                // bound prefix; unprefixed paths would find nothing.
                ns.AddNamespace("g", GpxNamespace);
                List<Waypoint> waypoints = new List<Waypoint>();
                foreach (XmlElement wpt in doc.SelectNodes("/g:gpx/g:wpt", ns))
                {
                    Waypoint waypoint = new Waypoint();
                    ReadPoint(wpt, ns, out waypoint.latitude, out waypoint.longitude, out waypoint.elevation);
                    // A missing name, desc or sym becomes "", which WriteChild leaves out on
                    // saving.
                    waypoint.name = ChildText(wpt, ns, "name") ?? "";
                    waypoint.description = ChildText(wpt, ns, "desc") ?? "";
                    waypoint.symbol = ChildText(wpt, ns, "sym") ?? "";
                    waypoint.originalFrom = file;
                    waypoint.visible = true;
                    waypoints.Add(waypoint);
                }
                List<Track> tracks = new List<Track>();
                foreach (XmlElement trk in doc.SelectNodes("/g:gpx/g:trk", ns))
                {
                    Track track = new Track();
                    track.name = ChildText(trk, ns, "name") ?? "";
                    List<TrackSegment> segments = new List<TrackSegment>();
                    foreach (XmlElement trkseg in trk.SelectNodes("g:trkseg", ns))
                    {
                        List<TrackPoint> points = new List<TrackPoint>();
                        foreach (XmlElement trkpt in trkseg.SelectNodes("g:trkpt", ns))
                        {
                            TrackPoint point = new TrackPoint();
                            ReadPoint(trkpt, ns, out point.latitude, out point.longitude, out point.elevation);
                            string time = ChildText(trkpt, ns, "time");
                            if (time != null)
                                point.timestamp = XmlConvert.ToDateTime(time, XmlDateTimeSerializationMode.Utc);
                            points.Add(point);
                        }
                        segments.Add(new TrackSegment(points.ToArray()));
                    }
                    track.segments = segments.ToArray();
                    track.originalFrom = file;
                    track.visible = true;
                    tracks.Add(track);
                }
                // Added only after the whole file is read, so a file that fails midway adds
                // nothing, while earlier files stay loaded.
                LoadWaypoints(waypoints);
                LoadTracks(tracks);
            }
        }

        /// <summary>Writes the lists as a GPX 1.1 file.</summary>
        public static void StoreWaypointsTracks(string filename)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            using (XmlWriter writer = XmlWriter.Create(filename, settings))
            {
                // Children are written without a namespace and so take this default one.
                writer.WriteStartElement("gpx", GpxNamespace);
                writer.WriteAttributeString("version", "1.1");
                writer.WriteAttributeString("creator", "SynoLix");
                foreach (Waypoint waypoint in GetWaypoints())
                {
                    // WritePoint leaves the element open for its children; the WriteEndElement
                    // below closes it.
                    WritePoint(writer, "wpt", waypoint.latitude, waypoint.longitude, waypoint.elevation);
                    WriteChild(writer, "name", waypoint.name);
                    WriteChild(writer, "desc", waypoint.description);
                    WriteChild(writer, "sym", waypoint.symbol);
                    writer.WriteEndElement();
                }
                foreach (Track track in GetTracks())
                {
                    writer.WriteStartElement("trk");
                    WriteChild(writer, "name", track.name);
                    foreach (TrackSegment segment in track.segments)
                    {
                        writer.WriteStartElement("trkseg");
                        foreach (TrackPoint point in segment.points)
                        {
                            WritePoint(writer, "trkpt", point.latitude, point.longitude, point.elevation);
                            // DateTime.MinValue marks a point without time, so no time element is
                            // written for it.
                            if (point.timestamp != DateTime.MinValue)
                                WriteChild(writer, "time", XmlConvert.ToString(point.timestamp, XmlDateTimeSerializationMode.Utc));
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        static void ReadPoint(XmlElement element, XmlNamespaceManager ns, out double latitude, out double longitude, out double elevation)
        {
            // Invariant culture, so "48.25" parses the same under every locale; a missing lat or
            // lon reads as "" and throws FormatException.
            latitude = double.Parse(element.GetAttribute("lat"), CultureInfo.InvariantCulture);
            longitude = double.Parse(element.GetAttribute("lon"), CultureInfo.InvariantCulture);
            string ele = ChildText(element, ns, "ele");
            // A missing ele gives 0, which WritePoint then writes, so a round trip adds an ele of
            // 0 to such points.
            elevation = ele == null ? 0 : double.Parse(ele, CultureInfo.InvariantCulture);
        }

        static string ChildText(XmlElement element, XmlNamespaceManager ns, string name)
        {
            // Only direct children in the GPX namespace match; the first one wins.
            XmlNode node = element.SelectSingleNode("g:" + name, ns);
            return node == null ? null : node.InnerText;
        }

        static void WritePoint(XmlWriter writer, string name, double latitude, double longitude, double elevation)
        {
            writer.WriteStartElement(name);
            // "R" keeps enough digits that reading back gives the same double.
            writer.WriteAttributeString("lat", latitude.ToString("R", CultureInfo.InvariantCulture));
            writer.WriteAttributeString("lon", longitude.ToString("R", CultureInfo.InvariantCulture));
            WriteChild(writer, "ele", elevation.ToString("R", CultureInfo.InvariantCulture));
        }

        static void WriteChild(XmlWriter writer, string name, string value)
        {
            // Null or empty values are not written at all, so an empty name makes no name element.
            if (!string.IsNullOrEmpty(value))
                writer.WriteElementString(name, value);
        }
    }
}
