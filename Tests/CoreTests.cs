using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SynoLix;
using Xunit;

namespace Tests
{
    public class CoreTests
    {
        [Fact]
        public void GpxLoadStoreLoadKeepsWaypointsAndTracks()
        {
            string folder = Host.TempFolder();
            string first = Path.Combine(folder, "in.gpx");
            File.WriteAllText(first, "<?xml version=\"1.0\"?><gpx version=\"1.1\" creator=\"t\" xmlns=\"http://www.topografix.com/GPX/1/1\">" +
                "<wpt lat=\"48.5\" lon=\"-2.25\"><ele>12.5</ele><name>Home</name><desc>door</desc><sym>Flag</sym></wpt>" +
                "<trk><name>Walk</name><trkseg><trkpt lat=\"48.1\" lon=\"2.1\"><ele>100</ele><time>2020-05-01T10:00:00Z</time></trkpt><trkpt lat=\"48.2\" lon=\"2.2\"/></trkseg>" +
                "<trkseg><trkpt lat=\"48.3\" lon=\"2.3\"/></trkseg></trk></gpx>");
            // The waypoint and track lists are shared by the whole program, so counts are taken
            // first and the assertions below work relative to them.
            int waypoints = FormMainUI.GetWaypoints().Count, tracks = FormMainUI.GetTracks().Count;
            FormMainUI.LoadWaypointsTracks(new[] { first });
            string stored = Path.Combine(folder, "out.gpx");
            FormMainUI.StoreWaypointsTracks(stored);
            FormMainUI.LoadWaypointsTracks(new[] { stored });

            // the stored file holds the whole lists, which come back once more
            List<Waypoint> all = FormMainUI.GetWaypoints();
            // The first load adds one waypoint, storing writes all waypoints+1, and loading that
            // file adds them all again. With 3 waypoints before, that is 3 + 1 = 4, then 4 more,
            // so 8 = 2 * (3 + 1).
            Assert.Equal(2 * (waypoints + 1), all.Count);
            Waypoint back = all.Last();
            Assert.Equal(("Home", "door", "Flag", 48.5, -2.25, 12.5), (back.name, back.description, back.symbol, back.latitude, back.longitude, back.elevation));
            Track track = FormMainUI.GetTracks().Last();
            Assert.Equal(2 * (tracks + 1), FormMainUI.GetTracks().Count);
            Assert.Equal("Walk", track.name);
            Assert.Equal(new[] { 2, 1 }, track.segments.Select(s => s.points.Length));
            // The loaded time is converted back to UTC so the comparison holds whatever the local
            // time zone.
            Assert.Equal(new DateTime(2020, 5, 1, 10, 0, 0, DateTimeKind.Utc), track.segments[0].points[0].timestamp.ToUniversalTime());
            Assert.Equal(100, track.segments[0].points[0].elevation);
            Assert.Equal(2.3, track.segments[1].points[0].longitude);
        }

        [Fact]
        public void SettingsHoldDefaultsFromCreationAndSettingReplacesANamedValue()
        {
            // A newly created saver already holds its defaults, so no settings have to be given
            // for them.
            MyPluginSettings saver = new TomTomMaps.TomTomSatMapsSave();
            Assert.Equal(2048, ((int[])saver.Settings["Maximum_Width"])[0]);
            // Only Maximum_Width is given. The first element of the array is the value read, and
            // MaxHeight keeps its default of 2048.
            saver.Settings = new Dictionary<string, object> { { "Maximum_Width", new int[] { 500, 16, 32768 } } };
            Assert.Equal(500, ((IMapSavePlugin)saver).MaxWidth);
            Assert.Equal(2048, ((IMapSavePlugin)saver).MaxHeight);
        }
    }
}
