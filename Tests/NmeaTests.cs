/*
 * Runs the NMEA 0183 device plug-in against a Python TCP server under stubs/ and checks the live
 * positions it prints and its status window. StartReceiver must run first. It launches the server
 * with port 0, reads the actual port from the server's first output line, and writes TCP mode,
 * that address and the Car symbol into the plug-in's settings. The device command is then run with
 * console output captured. Afterwards the status form is read and closed on the main window's
 * thread.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SynoLix;
using Xunit;

namespace Tests
{
    public class NmeaTests
    {
        /// <summary>Starts the NMEA 0183 stand-in of stubs/ (a fix every 0.2 s, every third sentence spoilt) and points the device's settings at it.</summary>
        static void StartReceiver()
        {
            Process receiver = Host.StartStandIn("nmea/server.py", "--port 0 --seconds 30 --interval 0.2 --corrupt 3 --lat 50 --lon 14");
            // The first line ends in ":port", so whatever follows the last colon is the port.
            string port = receiver.StandardOutput.ReadLine().Split(':').Last();
            // The Settings type is found by name in the plug-in's assembly, and its Default
            // instance is changed through its properties.
            Type settings = typeof(Nmea0183Device.FormStatus).Assembly.GetType("Nmea0183Device.Properties.Settings");
            object values = settings.GetProperty("Default").GetValue(null);
            settings.GetProperty("Mode").SetValue(values, "TCP");
            settings.GetProperty("TCPparams").SetValue(values, "127.0.0.1:" + port);
            settings.GetProperty("Symbol").SetValue(values, "Car");
        }

        [Fact]
        public void LivePositionsMoveIgnoreBadChecksumsAndStopOnDisconnect()
        {
            StartReceiver();
            IDevicePlugin device = Host.Device("NMEA 0183");
            Assert.True(device.IsEnabled);
            string output = Host.Capture(_ => Assert.True(Example.Program.Device(new[] { "NMEA 0183", "Status", "--wait", "2" })));
            string[] lines = output.Split('\n').Where(l => l.StartsWith("Live position NMEA 0183: ")).ToArray();
            // Only northern fixes are parsed: a line ending ": 50.00123°N ..." gives 50.00123,
            // read with the invariant culture so the decimal point holds.
            double[] latitudes = lines.Where(l => l.Contains("°N")).Select(l => double.Parse(Regex.Match(l, @": ([\d.]+)°N").Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
            Assert.True(latitudes.Length >= 8, output);
            // moving north-east from 50°N; a spoilt sentence (latitude 90°+) is never taken
            Assert.All(latitudes, lat => Assert.InRange(lat, 50, 50.01));
            Assert.True(latitudes.Last() > latitudes.First());
            Assert.Contains("(Car)", lines[0]);
            // Once the server's connection ends, the last line reports no position and the device
            // is no longer active.
            Assert.Equal("Live position NMEA 0183: none", lines.Last().Trim());
            Assert.False(device.IsActive);

            // the status window shows the lines, the position, DOP, satellites and date
            Form main = (Form)FormMainUI.Win32Window;
            string[] status = null;
            // The status form belongs to the main window's thread, so it is read and closed
            // through Invoke.
            main.Invoke(new MethodInvoker(() =>
            {
                Form form = Application.OpenForms.OfType<Nmea0183Device.FormStatus>().Single();
                StatusStrip strip = form.Controls.OfType<StatusStrip>().Single();
                // The status strip items come first, in order satellites, position, DOP and date,
                // and the text box of received sentences comes last.
                status = strip.Items.Cast<ToolStripItem>().Select(i => i.Text).Concat(new[] { form.Controls.OfType<TextBox>().Single().Text }).ToArray();
                form.Close();
            }));
            Assert.Equal("satellites: 8", status[0]);
            Assert.Matches(@"^50\.0\d+°N 14\.0\d+°E$", status[1]);
            Assert.Equal("DOP: 0.9", status[2]);
            Assert.Equal(DateTime.UtcNow.ToLocalTime().Date, DateTime.Parse(status[3]).Date);
            Assert.Contains("$GPGGA,", status[4]);
            Assert.Contains("$GPRMC,", status[4]);
        }
    }
}
