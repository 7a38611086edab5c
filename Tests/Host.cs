/*
 * Shared harness for the tests. A static constructor starts the example program's main window and
 * loads its plug-ins, from the test folder and its UserDefinedMaps subfolder, once per process;
 * the lookups then find loaded sources, savers and devices by name. Helpers make fresh temporary
 * folders, solid-coloured tiles and a level-1 .mbtiles of them. They also run the program's export
 * with console output captured, start Python scripts found under a stubs folder, and compare
 * colours within a tolerance. Parallel test runs are switched off at assembly level, because tests
 * share this one host, its settings and Console.Out.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using SynoLix;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The host with the plug-ins beside the tests, loaded once, as Example.exe loads them.</summary>
    public static class Host
    {
        /// <summary>
        /// Runs once per process, on the first use of any Host member. The empty Use method exists
        /// only to trigger this.
        /// </summary>
        static Host()
        {
            Example.Program.StartMainWindow();
            Example.Program.LoadPlugins(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserDefinedMaps"));
        }

        /// <summary>Loads the host (once) before a test uses its plug-ins or its main window.</summary>
        public static void Use()
        {
        }

        public static T Source<T>(string name) where T : IMapSourcePlugin
        {
            // Names are the ones SourceName gives, such as "maps.google.com (classic)|Google
            // hybrid map". First throws InvalidOperationException when no source matches, and the
            // cast throws if the source is not a T.
            return (T)Example.Program.Sources.First(s => Example.Program.SourceName(s) == name);
        }

        public static IMapSavePlugin Saver(string name)
        {
            return Example.Program.Savers.First(s => s.Name == name);
        }

        public static IDevicePlugin Device(string name)
        {
            return Example.Program.Devices.First(d => d.Name == name);
        }

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "synolix-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A tile whose colour tells where it is; RGBA, as web map tiles come.</summary>
        public static Bitmap Tile(int x, int y, int size = 256)
        {
            Bitmap bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
                g.Clear(TileColor(x, y));
            return bmp;
        }

        public static Color TileColor(int x, int y)
        {
            // Red grows with x and green with y, 160 per step: tile (0,0) is 40,40,100 and tile
            // (1,1) is 200,200,100. Only x and y of 0 or 1 keep each channel within 255; x = 2
            // would give 360, and FromArgb throws on that.
            return Color.FromArgb(40 + x * 160, 40 + y * 160, 100);
        }

        public static byte[] Png(Bitmap bmp)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>An .mbtiles of level 1 holding the four tiles of the world (TMS rows).</summary>
        public static string MakeMbTiles(string folder)
        {
            string file = Path.Combine(folder, "test.mbtiles");
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + file))
            {
                connection.Open();
                new SQLiteCommand("create table metadata(name text, value text); create table tiles(zoom_level integer, tile_column integer, tile_row integer, tile_data blob);" +
                    "insert into metadata values('name', 'Test tiles'); insert into metadata values('type', 'overlay');", connection).ExecuteNonQuery();
                for (int x = 0; x < 2; x++)
                    for (int y = 0; y < 2; y++)
                    {
                        SQLiteCommand insert = new SQLiteCommand("insert into tiles values(1, @x, @row, @data)", connection);
                        insert.Parameters.AddWithValue("@x", x);
                        // MBTiles rows count from the bottom (TMS), so the top tile, y = 0, is
                        // stored in row 1 and y = 1 in row 0.
                        insert.Parameters.AddWithValue("@row", 1 - y);
                        insert.Parameters.AddWithValue("@data", Png(Tile(x, y)));
                        insert.ExecuteNonQuery();
                    }
            }
            return file;
        }

        /// <summary>Runs the host's export command and returns what it printed.</summary>
        public static string Export(params string[] args)
        {
            // The writer is handed to the action, so a failed export's exception carries
            // everything printed up to that point.
            return Capture(output =>
            {
                if (!Example.Program.Export(args))
                    throw new Exception("export failed: " + output);
            });
        }

        /// <summary>What the program prints (status texts, messages, live positions) while the action runs.</summary>
        public static string Capture(Action<StringWriter> action)
        {
            StringWriter output = new StringWriter();
            TextWriter old = Console.Out;
            // Console.Out is process-wide, so it is redirected only while the action runs and is
            // put back even if the action throws.
            Console.SetOut(output);
            try
            {
                action(output);
            }
            finally
            {
                Console.SetOut(old);
            }
            return output.ToString();
        }

        /// <summary>Starts a stand-in script of stubs/ (path below stubs/) with python3, its output redirected.</summary>
        public static Process StartStandIn(string script, string options)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until one holds stubs/script. If none does,
            // GetDirectoryName ends at null and Path.Combine throws.
            while (!File.Exists(Path.Combine(folder, "stubs", script)))
                folder = Path.GetDirectoryName(folder);
            // The script path is quoted so folders with spaces survive. Standard output is
            // redirected so callers can read what the script prints, such as the port line.
            return Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(folder, "stubs", script) + "\" " + options)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
        }

        public static void AssertColor(Color expected, Color actual, int tolerance = 12)
        {
            // Alpha is ignored, and R, G and B must each be within the tolerance: (100,100,100)
            // against (110,90,112) passes at the default 12.
            Xunit.Assert.True(Math.Abs(expected.R - actual.R) <= tolerance && Math.Abs(expected.G - actual.G) <= tolerance && Math.Abs(expected.B - actual.B) <= tolerance,
                "expected " + expected + " but was " + actual);
        }
    }
}
