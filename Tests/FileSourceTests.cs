using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using SynoLix;
using Xunit;

namespace Tests
{
    /// <summary>Round trips: a map saved by the program's saver opens in its source and gives the pixels it was made from.</summary>
    public class FileSourceTests
    {
        /// <summary>Opens the file in the source and exports its whole full-resolution level as a GpsDash map; checks pixels and corners.</summary>
        static void AssertOpensWithItsPixels(string sourceName, string file, double north = 85.0511, double south = 0, double west = -180, double east = 180)
        {
            IMapFileSourcePlugin source = Host.Source<IMapFileSourcePlugin>(sourceName);
            Assert.True(source.IsMyFile(file));
            Assert.True(source.StartWithFile(file));
            string mcx = Path.Combine(Host.TempFolder(), "back.mcx");
            try
            {
                // The last of the level names is the full-resolution level that gets exported.
                int level = source.LevelNames.Length - 1;
                source.CurrentLevel = level;
                source.GetProjectionTilesCount(out int width, out int height, out bool fullGlobe);
                // The rectangle spans every tile of the level, so the whole map is exported.
                Host.Capture(_ => Assert.True(Example.Program.Export(source, level, new Rectangle(0, 0, width, height), Host.Saver("GpsDash map"), mcx)));
            }
            finally
            {
                // Finish runs even when the export throws, so the source never stays open for the
                // next test.
                source.Finish();
            }
            using (Bitmap image = new Bitmap(Path.ChangeExtension(mcx, ".jpg")))
            {
                // Pixels (128,128) and (384,128) are the centres of the first and second 256-pixel
                // tiles. The tolerance of 24 allows for JPEG loss.
                Host.AssertColor(Host.TileColor(0, 0), image.GetPixel(128, 128), 24);
                Host.AssertColor(Host.TileColor(1, 0), image.GetPixel(384, 128), 24);
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(mcx);
            XmlNodeList geo = doc.SelectNodes("//GeoPosition");
            // Invariant culture keeps the decimal point parsing independent of the machine's
            // locale.
            Func<int, string, double> value = (i, name) => double.Parse(geo[i].Attributes[name].Value, System.Globalization.CultureInfo.InvariantCulture);
            int pixelsWide = int.Parse(doc.SelectSingleNode("//Size/@width").Value), pixelsHigh = int.Parse(doc.SelectSingleNode("//Size/@height").Value);
            // GeoPosition 0 is the north-west corner and 3 is the opposite corner.
            Assert.Equal(north, value(0, "latitude"), 3);
            Assert.Equal(west, value(0, "longitude"), 3);
            // the exported area may hold more pixels than the map: its corner lies on the map's scale
            Assert.Equal(west + (east - west) * pixelsWide / 512, value(3, "longitude"), 3);
            // The south edge may lie below the map's own south edge, but not beyond the Mercator
            // limit.
            Assert.InRange(value(3, "latitude"), -85.06, south + 0.001);
        }

        [Fact]
        public void BsbKapOpensWithItsPixels()
        {
            AssertOpensWithItsPixels("BSB.KAP map", SaverTests.ExportTopHalf("BSB.KAP map", "chart.kap"));
        }

        [Fact]
        public void BsbKapWithoutHeaderEndOrWithAMalformedHeaderDoesNotOpen()
        {
            string kap = Path.Combine(Host.TempFolder(), "broken.kap");
            // This header lacks the end marker "\x1a\0". The next one has the marker, but its RA
            // width is not a number.
            File.WriteAllText(kap, "VER/2.0\r\nBSB/NA=x\r\n    NU=,RA=256,256,DU=72\r\nREF/1,0,0,1,1\r\n");
            Assert.False(Host.Source<IMapFileSourcePlugin>("BSB.KAP map").StartWithFile(kap));
            File.WriteAllText(kap, "VER/2.0\r\nBSB/NA=x\r\n    NU=,RA=wide,256,DU=72\r\n\x1a\0");
            Assert.False(Host.Source<IMapFileSourcePlugin>("BSB.KAP map").StartWithFile(kap));
            // A failed open must not leave the host in its wait state.
            Assert.False(FormMainUI.WaitState);
        }

        [Fact]
        public void OziExplorerOpensWithItsPixels()
        {
            AssertOpensWithItsPixels("OziExplorer map", SaverTests.ExportTopHalf("OziExplorer map", "ozi.map"));
        }

        [Fact]
        public void OziExplorerMapClosedRightAfterOpeningEndsItsPreparation()
        {
            string map = SaverTests.ExportTopHalf("OziExplorer map", "ozi.map");
            // the host closes the map at once when it lacks the level
            Assert.Contains("the levels of", Host.Capture(_ => Assert.False(Example.Program.Export(new[] { "OziExplorer map", "9", "0", "0", "1", "1", "GpsDash map", map + ".mcx", "--map", map }))));
            // the background thread that the opening started makes no blocks for the closed map and ends its wait state
            Thread.Sleep(1000);
            // The sleep gives the background thread time to finish before the wait state is
            // checked.
            Assert.False(FormMainUI.WaitState);
        }

        [Fact]
        public void TiMapServesTilesAfterLevelChangesWhileItRescales()
        {
            string folder = Host.TempFolder();
            using (Bitmap image = new Bitmap(512, 256, PixelFormat.Format24bppRgb))
                image.Save(Path.Combine(folder, "map.png"), ImageFormat.Png);
            string tix = Path.Combine(folder, "map.tix");
            File.WriteAllText(tix, "<timap><name>Test</name><projection>Mercator</projection><tiles width=\"512\" height=\"256\"><file>map.png</file></tiles>" +
                "<calibration><point x=\"0\" y=\"0\" latitude=\"50\" longitude=\"14\"/><point x=\"512\" y=\"256\" latitude=\"49\" longitude=\"15\"/></calibration></timap>");
            IMapFileSourcePlugin source = Host.Source<IMapFileSourcePlugin>("TI map");
            Assert.True(source.StartWithFile(tix));
            bool served = false;
            Host.Capture(_ =>
            {
                // the user zooms in and out while the map asks for the tiles of each level
                int column = 0;
                // For three seconds the level flips between 2 and 3. The column grows on each
                // pass, so every request is for a tile not asked for before.
                for (DateTime end = DateTime.Now.AddSeconds(3); DateTime.Now < end; column++)
                    for (int level = 2; level < 4; level++)
                    {
                        source.CurrentLevel = level;
                        source.GetTileBitmap(column, 0, level, null);
                    }
                // After the switching, a request with a callback must still be answered. The loop
                // polls for up to five seconds.
                source.GetTileBitmap(0, 0, 1, (x, y, level, bmp) => served = true);
                for (int wait = 0; wait < 50 && !served; wait++)
                    Thread.Sleep(100);
            });
            Assert.True(served);
            // Finish runs on a task with a five-second limit, so a hang shows up as a failure
            // rather than blocking the test run.
            Assert.True(Task.Run(() => source.Finish()).Wait(5000));
            // opened again, its closing waits again for the background thread that a tile starts: the thread has removed its temporary files
            string temporary = Path.Combine(Path.GetTempPath(), "synolix");
            Assert.True(source.StartWithFile(tix));
            Host.Capture(_ => source.GetTileBitmap(0, 5, 2, null));
            // The test waits until the background thread has made its temporary folder, so closing
            // the source has something to wait for.
            for (int wait = 0; wait < 50 && !Directory.Exists(temporary); wait++)
                Thread.Sleep(100);
            Assert.True(Task.Run(() => source.Finish()).Wait(5000));
            Assert.False(Directory.Exists(temporary));
            // an image that can't be read is reported
            File.WriteAllText(Path.Combine(folder, "map.png"), "not an image");
            // Arguments run left to right: the copy reads map.tix, and only then does tix name
            // broken.tix.
            File.Copy(tix, tix = Path.Combine(folder, "broken.tix"));
            Assert.Contains("TI map file", Host.Capture(output =>
            {
                Assert.True(source.StartWithFile(tix));
                source.GetTileBitmap(0, 0, 1, (x, y, level, bmp) => { });
                for (int wait = 0; wait < 50 && !output.ToString().Contains("TI map file"); wait++)
                    Thread.Sleep(100);
                Assert.True(Task.Run(() => source.Finish()).Wait(5000));
            }));
        }

        [Fact]
        public void OziExplorerMapWithoutItsImageOrPointsDoesNotOpen()
        {
            string map = SaverTests.ExportTopHalf("OziExplorer map", "ozi.map");
            IMapFileSourcePlugin source = Host.Source<IMapFileSourcePlugin>("OziExplorer map");

            string[] lines = File.ReadAllLines(map);
            string lonely = Path.Combine(Host.TempFolder(), "lonely.map");
            File.WriteAllLines(lonely, lines);
            // The same lines written to a fresh folder leave the map without its image beside it.
            Assert.Contains("Bitmap image file not found!", Host.Capture(_ => Assert.False(source.StartWithFile(lonely))));

            // Point02 loses its coordinates, which leaves too few reference points.
            lines[10] = "Point02,xy,     ,     ,in, deg,    ,        ,,    ,        ,, grid,   ,           ,           ,";
            File.WriteAllLines(map, lines);
            Assert.Contains("Reference points are missing", Host.Capture(_ => Assert.False(source.StartWithFile(map))));
        }

        [Fact]
        public void OziExplorerTileSizeFromTheImageDimensions()
        {
            string map = Path.Combine(Host.TempFolder(), "odd.map");
            IMapSavePlugin saver = Host.Saver("OziExplorer map");
            saver.ReferencePoints = new[] { new stReferencePoint { latitude = 50, longitude = 14 }, new stReferencePoint { x = 1000, y = 800, latitude = 49, longitude = 15 } };
            saver.TileSize = new SynoLix.Size(256, 256);
            Assert.True(saver.Start(map, 1000, 800, new[] { "Mercator", null, "WGS 84" }));
            using (Bitmap image = new Bitmap(1000, 800))
                saver.AddMapTile(new Point(0, 0), image, new RectangleD(14, 50, 1, -1));
            saver.Finish();

            IMapFileSourcePlugin source = Host.Source<IMapFileSourcePlugin>("OziExplorer map");
            Assert.True(source.StartWithFile(map));
            try
            {
                // Both 1000 and 800 divide by 200, giving 5 by 4 tiles, while neither divides by
                // 256.
                Assert.Equal((200, 200), (source.TileSize.Width, source.TileSize.Height));
                // a tile of the full level once the map is prepared on its background thread
                Host.Capture(_ => Assert.True(Example.Program.Export(source, 2, new Rectangle(4, 3, 1, 1), Host.Saver("GpsDash map"), Path.ChangeExtension(map, ".mcx"))));
            }
            finally
            {
                source.Finish();
            }
        }

        [Fact]
        public void SmartComGpsOpensWithItsPixelsFromMapOrOgf2()
        {
            string map = SaverTests.ExportTopHalf("SmartComGPS map", "smart.map");
            AssertOpensWithItsPixels("SmartComGPS map", map);
            // The same map also opens through its .ogf2 companion.
            AssertOpensWithItsPixels("SmartComGPS map", Path.ChangeExtension(map, ".ogf2"));
        }

        [Theory]
        [InlineData(PixelFormat.Format24bppRgb, "14", 14)]
        [InlineData(PixelFormat.Format32bppArgb, "-0 30", -0.5)]
        public void TiMapOpensWithItsPixelsAndCalibration(PixelFormat format, string longitude, double west)
        {
            string folder = Host.TempFolder();
            // Both a 24-bit and a 32-bit ARGB image are checked.
            using (Bitmap image = new Bitmap(512, 256, format))
            {
                using (Graphics g = Graphics.FromImage(image))
                {
                    g.DrawImage(Host.Tile(0, 0), 0, 0);
                    g.DrawImage(Host.Tile(1, 0), 256, 0);
                }
                image.Save(Path.Combine(folder, "map.png"), ImageFormat.Png);
            }
            string tix = Path.Combine(folder, "map.tix");
            File.WriteAllText(tix, "<timap><name>Test</name><projection>Mercator</projection><tiles width=\"512\" height=\"256\"><file>map.png</file></tiles>" +
                "<calibration><point x=\"0\" y=\"0\" latitude=\"50 30\" longitude=\"" + longitude + "\"/><point x=\"512\" y=\"256\" utm=\"33U 500000 5538630.70\"/></calibration></timap>");
            AssertOpensWithItsPixels("TI map", tix, 50.5, 50, west, 15);
        }
    }
}
