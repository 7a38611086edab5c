using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GarminDevice;
using SynoLix;
using Xunit;

namespace Tests
{
    public class GarminTests
    {
        public GarminTests()
        {
            // Each test gets its own instance, so the host is set up before every test.
            Host.Use();
        }

        /// <summary>Starts the Garmin stand-in of stubs/ with the options; it is stopped (and cleans up) when disposed.</summary>
        sealed class StandIn : IDisposable
        {
            readonly Process m_process;
            public readonly List<string> Output = new List<string>();

            public StandIn(string options)
            {
                m_process = Host.StartStandIn("garmin/device.py", "--seconds 300 " + options);
                ManualResetEvent ready = new ManualResetEvent(false);
                m_process.OutputDataReceived += (s, e) => { lock (Output) if (e.Data != null) Output.Add(e.Data); ready.Set(); };
                m_process.BeginOutputReadLine();
                // The wait lasts at most ten seconds; a timeout does not fail here.
                ready.WaitOne(10000);
            }

            public void Dispose()
            {
                Process.Start("kill", m_process.Id.ToString()).WaitForExit();
                m_process.WaitForExit();
            }
        }

        static string Run(IDevicePlugin device, string item, string gpx = null)
        {
            List<string> args = new List<string> { device.Name, item, "--wait", "2" };
            if (gpx != null)
                args.AddRange(new[] { "--gpx", gpx });
            // on a thread without the test runner's synchronization context, as the host's own main thread
            return Host.Capture(output => Assert.True(System.Threading.Tasks.Task.Run(() => Example.Program.Device(args.ToArray())).Result, output.ToString()));
        }

        [Theory]
        [InlineData(typeof(DeviceSerial))]
        [InlineData(typeof(DeviceUsb))]
        public void ImportExportLivePositionsAndTurnOff(Type kind)
        {
            string usb = Path.Combine(Host.TempFolder(), "garmin-usb");
            // The host finds the USB device file through this variable.
            Environment.SetEnvironmentVariable("GARMIN_USB_DEVICE", usb);
            // each test's device has its own model name: the host finds devices by their names
            using (StandIn standIn = new StandIn("--serial /dev/ttyUSB7 --usb " + usb + " --interval 0.2 --noise 5 --model " + kind.Name))
            {
                IDevicePlugin device = Example.Program.Devices.Single(d => d.GetType() == kind);
                Assert.True(device.IsEnabled);

                Run(device, "Import Waypoints");
                // After the first import the device name includes the model and version reported
                // by the device.
                Assert.Equal("Garmin " + kind.Name + " Software Version 3.10", device.Name);
                Waypoint home = FormMainUI.GetWaypoints().Last(w => w.name == "HOME");
                // Positions are rounded to six places because they pass through a conversion that
                // is not exact.
                Assert.Equal((50.0, 14.0, 35.0, "start", "house"), (Math.Round(home.latitude, 6), Math.Round(home.longitude, 6), home.elevation, home.description, home.symbol));
                // a menu item that the device lacks leaves it inactive
                Host.Capture(_ => Assert.False(System.Threading.Tasks.Task.Run(() => Example.Program.Device(new[] { device.Name, "Format" })).Result));
                Assert.False(device.IsActive);
                // The device is disabled for a while after the failed item; the next run waits up
                // to five seconds for it.
                for (int wait = 0; wait < 50 && !device.IsEnabled; wait++)
                    Thread.Sleep(100);

                Run(device, "Import Tracks");
                Track log = FormMainUI.GetTracks().Last(t => t.name == "ACTIVE LOG");
                Assert.Equal(new[] { 3, 2 }, log.segments.Select(s => s.points.Length));
                Assert.Equal(60, (log.segments[0].points[1].timestamp - log.segments[0].points[0].timestamp).TotalSeconds);

                // what was exported comes back on import
                string gpx = Path.Combine(Host.TempFolder(), "out.gpx");
                File.WriteAllText(gpx, "<?xml version=\"1.0\"?><gpx version=\"1.1\" creator=\"t\" xmlns=\"http://www.topografix.com/GPX/1/1\">" +
                    "<wpt lat=\"48.5\" lon=\"-2.25\"><ele>12.5</ele><name>BOAT</name><desc>harbour</desc><sym>Anchor</sym></wpt>" +
                    "<wpt lat=\"47.5\" lon=\"1.5\"><name>WELL</name></wpt>" +
                    "<trk><name>Ride</name><trkseg><trkpt lat=\"48.1\" lon=\"2.1\"><ele>100</ele><time>2020-05-01T10:00:00Z</time></trkpt>" +
                    "<trkpt lat=\"48.2\" lon=\"2.2\"><ele>101</ele><time>2020-05-01T10:01:00Z</time></trkpt></trkseg>" +
                    "<trkseg><trkpt lat=\"48.3\" lon=\"2.3\"><ele>102</ele><time>2020-05-01T10:05:00Z</time></trkpt></trkseg></trk>" +
                    "<trk><trkseg><trkpt lat=\"47.1\" lon=\"1.1\"><time>2020-05-01T11:00:00Z</time></trkpt></trkseg></trk></gpx>");
                Run(device, "Export Waypoints", gpx);
                Run(device, "Export Tracks");
                Run(device, "Import Waypoints");
                // Filtering on originalFrom skips the BOAT read from the GPX file itself and takes
                // the one read back from the device.
                Waypoint boat = FormMainUI.GetWaypoints().Last(w => w.name == "BOAT" && w.originalFrom == device.Name);
                Assert.Equal((48.5, -2.25, 12.5, "harbour"), (Math.Round(boat.latitude, 6), Math.Round(boat.longitude, 6), boat.elevation, boat.description));
                Assert.Contains(FormMainUI.GetWaypoints(), w => w.name == "WELL" && w.originalFrom == device.Name);
                Run(device, "Import Tracks");
                Track ride = FormMainUI.GetTracks().Last(t => t.name == "Ride" && t.originalFrom == device.Name);
                Assert.Equal(new[] { 2, 1 }, ride.segments.Select(s => s.points.Length));
                Assert.Equal(new DateTime(2020, 5, 1, 10, 5, 0, DateTimeKind.Utc), ride.segments[1].points[0].timestamp);
                Assert.Equal(48.3, ride.segments[1].points[0].latitude, 6);
                // The unnamed track comes back with an empty name.
                Assert.Contains(FormMainUI.GetTracks(), t => t.name == "" && t.originalFrom == device.Name && Math.Round(t.segments[0].points[0].latitude, 6) == 47.1);

                // live positions until Disconnect
                string pvt = Run(device, "PVT");
                string[] positions = pvt.Split('\n').Where(l => l.StartsWith("Live position Garmin PVT: 50.")).Distinct().ToArray();
                Assert.True(positions.Length >= 3, pvt);
                string afterDisconnect = Host.Capture(output =>
                {
                    // Live positions stop only on Disconnect, which then reports "none". The test
                    // waits up to five seconds for it.
                    device.GetMenu().Single(i => i.Text == "Disconnect").PerformClick();
                    for (int wait = 0; wait < 50 && !output.ToString().Contains("Live position Garmin PVT: none"); wait++)
                        Thread.Sleep(100);
                });
                Assert.Contains("Live position Garmin PVT: none", afterDisconnect);

                Run(device, "Turn off");
                Thread.Sleep(500);
                lock (standIn.Output)
                    Assert.Contains("turned off", standIn.Output);
                Assert.False(device.IsActive);
            }
        }

        [Fact]
        public void MassStorageIsFoundByItsDeviceFileWithItsNameAndMenu()
        {
            string drive = Host.TempFolder();
            // An empty serial path leaves only the mass storage device.
            using (new StandIn("--serial '' --storage " + drive))
            {
                IDevicePlugin device = Example.Program.Devices.OfType<DeviceMassStorage>().Single();
                Assert.True(device.IsEnabled);
                Assert.Equal("Garmin eTrex Stand-in", device.Name);
                Assert.Equal(new[] { "Import GPX", "Store GPX" }, device.GetMenu().Select(i => i.Text));
            }
            Assert.False(Example.Program.Devices.OfType<DeviceMassStorage>().Single().IsEnabled);
        }

        [Fact]
        public void TimeConvertsBothWays()
        {
            // Time 0 is 1989-12-31 00:00 UTC.
            Assert.Equal(new DateTime(1989, 12, 31, 0, 0, 0, DateTimeKind.Utc), GarminProtocol.ConvertTime(0u));
            DateTime time = new DateTime(2020, 5, 1, 10, 0, 0, DateTimeKind.Utc);
            Assert.Equal(time, GarminProtocol.ConvertTime(GarminProtocol.ConvertTime(time)));
            // 0x7FFFFFFF and DateTime.MinValue map to each other both ways.
            Assert.Equal(DateTime.MinValue, GarminProtocol.ConvertTime(0x7FFFFFFFu));
            Assert.Equal(0x7FFFFFFFu, GarminProtocol.ConvertTime(DateTime.MinValue));
        }

        [Fact]
        public void SerialFramesStuffDleAndEndWithTheChecksum()
        {
            // The frame is DLE, id 35, size 2, the data with its 0x10 doubled, checksum, then DLE
            // ETX. The checksum is 256 - (35 + 2 + 16 + 3) = 200 = 0xC8, computed on the unstuffed
            // bytes.
            Assert.Equal(new byte[] { 0x10, 35, 2, 0x10, 0x10, 3, 0xC8, 0x10, 3 }, GarminSerialProtocol.Frame(35, new byte[] { 0x10, 3 }));
            // A size of 16 is 0x10, so it is doubled as well. The checksum is 256 - (10 + 16) =
            // 230.
            byte[] sixteen = GarminSerialProtocol.Frame(10, new byte[16]);
            Assert.Equal(new byte[] { 0x10, 10, 0x10, 0x10, 0 }, sixteen.Take(5));
            Assert.Equal(new byte[] { 230, 0x10, 3 }, sixteen.Skip(sixteen.Length - 3));
        }

        /// <summary>A link that records what the protocol writes and gives it what to read.</summary>
        class RecordingLink : GarminProtocol
        {
            public readonly List<KeyValuePair<byte, byte[]>> Sent = new List<KeyValuePair<byte, byte[]>>();
            public readonly Queue<KeyValuePair<byte, byte[]>> ToRead = new Queue<KeyValuePair<byte, byte[]>>();

            public RecordingLink(params ushort[] dataTypes) : base("recording")
            {
                // The protocol list is L1, A10 and A100, then the waypoint data type, A301, and
                // the track data types. It is set through the non-public SetProtocols.
                List<Protocol_Data_Type> protocols = new List<Protocol_Data_Type> { Tag('L', 1), Tag('A', 10), Tag('A', 100) };
                protocols.Add(Tag('D', dataTypes[0]));
                protocols.Add(Tag('A', 301));
                protocols.AddRange(dataTypes.Skip(1).Select(d => Tag('D', d)));
                typeof(GarminProtocol).GetMethod("SetProtocols", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, new object[] { protocols.ToArray() });
            }

            static Protocol_Data_Type Tag(char tag, ushort data)
            {
                return new Protocol_Data_Type { tag = (byte)tag, data = data };
            }

            /// <summary>Reads back what was sent, as a device sending it.</summary>
            public void Echo()
            {
                foreach (KeyValuePair<byte, byte[]> packet in Sent)
                    ToRead.Enqueue(packet);
                Sent.Clear();
            }

            protected override bool OpenLink() { return true; }
            protected override void CloseLink() { }
            protected override bool WriteLink(byte packetID, byte[] data) { Sent.Add(new KeyValuePair<byte, byte[]>(packetID, data)); return true; }
            protected override bool WriteLinkCommand(ushort command) { return true; }

            protected override bool ReadLink(out byte packetID, out byte[] data)
            {
                packetID = 0;
                data = new byte[0];
                // An empty queue makes the read fail, which ends whatever transfer is being read.
                if (ToRead.Count == 0)
                    return false;
                KeyValuePair<byte, byte[]> packet = ToRead.Dequeue();
                packetID = packet.Key;
                data = packet.Value;
                return true;
            }
        }

        [Theory]
        [InlineData(108, 1, 48)]
        [InlineData(110, 2, 62)]
        public void WaypointsEncodeAndDecode(ushort dataType, int colorOffset, int identOffset)
        {
            RecordingLink link = new RecordingLink(dataType, 312, 301);
            stWaypoint boat = new stWaypoint { ident = "BOAT", comment = "harbour", symbol = "Anchor", alt = 12.5f, color = Color.Red,
                position = new Semicircle_Type { lat = 0x22AAAAAA, lon = -0x01999999 } };
            link.SetWaypoints(new[] { boat });
            // The packets go out in order: 27, one waypoint packet 35, then 12.
            Assert.Equal(new byte[] { 27, 35, 12 }, link.Sent.Select(p => p.Key));
            byte[] data = link.Sent[1].Value;
            // Red is written as code 9 in the low five bits. Its offset depends on the data type.
            Assert.Equal(9, data[colorOffset] & 0x1F);
            // The ident and comment are written as null-terminated strings, with zero bytes after
            // them.
            Assert.Equal("BOAT\0harbour\0\0\0\0\0", System.Text.Encoding.ASCII.GetString(data, identOffset, data.Length - identOffset));

            link.Echo();
            stWaypoint back = link.GetWaypoints().Single();
            // The symbol comes back as "anchor", in lower case.
            Assert.Equal((boat.ident, boat.comment, "anchor", boat.alt, Color.Red, boat.position.lat, boat.position.lon),
                (back.ident, back.comment, back.symbol, back.alt, back.color, back.position.lat, back.position.lon));
        }

        [Theory]
        [InlineData(101, 62, "dive1", 4)]
        [InlineData(103, 58, "house", 1)]
        [InlineData(107, 58, "house", 1)]
        public void OneByteSymbolsEncodeAndDecode(ushort dataType, int symbolOffset, string symbol, int code)
        {
            RecordingLink link = new RecordingLink(dataType, 312, 301);
            link.SetWaypoints(new[] { new stWaypoint { ident = "REEF", comment = "", symbol = symbol } });
            // These data types hold the symbol in one byte, such as 4 for dive1 and 1 for house.
            Assert.Equal(code, link.Sent[1].Value[symbolOffset]);
            link.Echo();
            Assert.Equal(symbol, link.GetWaypoints().Single().symbol);
        }

        [Theory]
        [InlineData(310, 0xFF)]
        [InlineData(312, 16)]
        public void TrackHeadersEncodeAndDecode(ushort header, int transparentCode)
        {
            RecordingLink link = new RecordingLink(108, header, 301);
            stTrack ride = new stTrack { ident = "Ride", color = Color.Transparent, visible = true, points = new List<stTrackPoint> {
                new stTrackPoint { new_segment = true, time = 1000, alt = 100 }, new stTrackPoint { time = 1060, alt = 101 } } };
            link.SetTracks(new List<stTrack> { ride });
            // The packets are 27, the track header 99, one 34 per point, then 12.
            Assert.Equal(new byte[] { 27, 99, 34, 34, 12 }, link.Sent.Select(p => p.Key));
            // The count is 3: the header plus two points.
            Assert.Equal(3, BitConverter.ToUInt16(link.Sent[0].Value, 0));
            // The header bytes are visible (1), the colour code for transparent, then the ident
            // with its null.
            Assert.Equal(new byte[] { 1, (byte)transparentCode, (byte)'R', (byte)'i', (byte)'d', (byte)'e', 0 }, link.Sent[1].Value);

            link.Echo();
            stTrack back = link.GetTracks().Single();
            // Under 310 the code 0xFF reads back as Color.Empty; under 312 transparent survives.
            Assert.Equal(("Ride", true, header == 312 ? Color.Transparent : Color.Empty), (back.ident, back.visible, back.color));
            // The segment start flag and point times survive the round trip.
            Assert.Equal(new[] { true, false }, back.points.Select(p => p.new_segment));
            Assert.Equal(new uint[] { 1000, 1060 }, back.points.Select(p => p.time));
        }
    }
}
