/*
 * Tests the example program's command-line side. It covers listing plug-ins, the MbTiles source
 * reading the file Host.MakeMbTiles builds, and exports from that file through several savers,
 * whose files are read back. Export arguments are the source name, five numbers, the saver name,
 * the output path, then --map with the map file and --set K=V for saver settings. The last four
 * numbers act as a tile range of left, top, right and bottom, as the image sizes show. Settings a
 * test changes are set back in finally, because the host keeps them for the whole run.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using SynoLix;
using Xunit;

namespace Tests
{
    public class HostTests
    {
        [Fact]
        public void ListPrintsEverySourceSaverAndDevice()
        {
            StringWriter output = new StringWriter();
            // Touching Host.Saver makes the static Host constructor load the plug-ins before List
            // prints them.
            Host.Saver("TomTom map");
            Example.Program.List(output);
            string text = output.ToString();
            foreach (string name in new[] { "MbTiles", "Opengis kmz map (.kmz)", "TomTom map (.sat)", "GpsDash map (.mcx)" })
                Assert.Contains(name, text);
        }

        [Fact]
        public void MbTilesOpensAndGivesTilesWithTheTmsRowFlip()
        {
            IMapFileSourcePlugin source = Host.Source<IMapFileSourcePlugin>("MbTiles");
            Assert.True(source.StartWithFile(Host.MakeMbTiles(Host.TempFolder())));
            try
            {
                Assert.Equal(new[] { "1" }, source.LevelNames);
                source.GetTilesCropFrame(out int left, out int top, out int right, out int bottom);
                Assert.Equal((0, 0, 2, 2), (left, top, right, bottom));
                // x = 1, y = 0 at level index 0 must give the top-right tile, which MakeMbTiles
                // stored in TMS row 1.
                using (Bitmap tile = source.GetTileBitmap(1, 0, 0, null))
                    Host.AssertColor(Host.TileColor(1, 0), tile.GetPixel(10, 10));
            }
            finally
            {
                source.Finish();
            }
        }

        [Fact]
        public void MbTilesLevelWithoutTilesHasNoCropFrame()
        {
            string file = Host.MakeMbTiles(Host.TempFolder());
            using (System.Data.SQLite.SQLiteConnection connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + file))
            {
                connection.Open();
                // Adds a zoom-3 tile whose data is one byte, so the file holds more than one zoom.
                // For CurrentLevel 1, the crop frame must come back all zeros.
                new System.Data.SQLite.SQLiteCommand("insert into tiles values(3, 0, 0, x'00')", connection).ExecuteNonQuery();
            }
            IMapFileSourcePlugin source = Host.Source<IMapFileSourcePlugin>("MbTiles");
            Assert.True(source.StartWithFile(file));
            try
            {
                source.CurrentLevel = 1;
                source.GetTilesCropFrame(out int left, out int top, out int right, out int bottom);
                Assert.Equal((0, 0, 0, 0), (left, top, right, bottom));
            }
            finally
            {
                source.Finish();
            }
        }

        [Fact]
        public void MbTilesThatIsNotADatabaseDoesNotStart()
        {
            string file = Path.Combine(Host.TempFolder(), "broken.mbtiles");
            File.WriteAllText(file, "not a database");
            // A plain text file cannot be read as SQLite, and StartWithFile must answer false
            // rather than throw.
            Assert.False(Host.Source<IMapFileSourcePlugin>("MbTiles").StartWithFile(file));
        }

        [Fact]
        public void ExportFromMbTilesThroughGpsDashTomTomAndKmz()
        {
            string folder = Host.TempFolder();
            string mbtiles = Host.MakeMbTiles(folder);

            // Tiles 0 to 2 across and 0 to 1 down of level 1 are the world's top half: 512×256
            // pixels, starting at -180°.
            Host.Export("MbTiles", "0", "0", "0", "2", "1", "GpsDash map", Path.Combine(folder, "dash.mcx"), "--map", mbtiles);
            XmlDocument mcx = new XmlDocument();
            mcx.Load(Path.Combine(folder, "dash.mcx"));
            Assert.Equal("512", mcx.SelectSingleNode("//Size/@width").Value);
            Assert.Equal("-180.000000", mcx.SelectSingleNode("//RefPoint/GeoPosition/@longitude").Value);
            using (Bitmap image = new Bitmap(Path.Combine(folder, "dash.jpg")))
            {
                Assert.Equal(new System.Drawing.Size(512, 256), image.Size);
                // Pixel (400, 100) is in the right-hand tile, coloured TileColor(1, 0).
                Host.AssertColor(Host.TileColor(1, 0), image.GetPixel(400, 100));
            }

            Host.Export("MbTiles", "0", "0", "1", "2", "2", "TomTom map", Path.Combine(folder, "tomtom.sat"), "--map", mbtiles);
            string[] sat = File.ReadAllLines(Path.Combine(folder, "tomtom.sat"));
            // Rows 1 to 2 are the bottom half, so the .sat file runs from -180° to 180° and from
            // 0° to -85.051129°, the Mercator limit. The image size, 512×256, comes last.
            Assert.Equal(new[] { "-", "-180.000000", "0.000000", "180.000000", "-85.051129", "0", "200", "512", "256" }, sat);
            Assert.True(File.Exists(Path.Combine(folder, "tomtom.jpg")));

            // Exports the whole 2×2 world as PNG images. Each image packed in the .kmz must be
            // referenced by doc.kml.
            Host.Export("MbTiles", "0", "0", "0", "2", "2", "Opengis kmz map", Path.Combine(folder, "map.kmz"), "--map", mbtiles, "--set", "Image_Format=Png");
            using (ZipArchive kmz = ZipFile.OpenRead(Path.Combine(folder, "map.kmz")))
            {
                string kml = new StreamReader(kmz.GetEntry("doc.kml").Open()).ReadToEnd();
                string[] images = kmz.Entries.Select(e => e.FullName).Where(n => n != "doc.kml").ToArray();
                Assert.NotEmpty(images);
                Assert.All(images, image => Assert.Contains(image, kml));
            }
        }

        [Fact]
        public void ExportRefusesAMapFileOfAnotherKind()
        {
            string folder = Host.TempFolder();
            // An .mbtiles file handed to a source of another kind is refused with a message naming
            // that source. A --set without "=" is refused too.
            Exception refused = Assert.Throws<Exception>(() => Host.Export("OziExplorer map", "0", "0", "0", "1", "1", "GpsDash map", Path.Combine(folder, "o.mcx"), "--map", Host.MakeMbTiles(folder)));
            Assert.Contains("not a file of OziExplorer map", refused.Message);
            Assert.Contains("--set needs K=V: Image_Format", Assert.Throws<Exception>(() => Host.Export("MbTiles", "0", "0", "0", "1", "1", "GpsDash map", Path.Combine(folder, "m.mcx"), "--set", "Image_Format")).Message);
        }

        [Fact]
        public void ExportLargerThanTheSaverAllowsIsRefused()
        {
            string folder = Host.TempFolder();
            // Lowering the width limit below the 512 pixels requested makes the saver refuse and
            // write no file. Finally restores 2048 for the tests that follow.
            Example.Program.SetSetting("Maximum_Width=256");
            try
            {
                Assert.Throws<Exception>(() => Host.Export("MbTiles", "0", "0", "0", "2", "2", "TomTom map", Path.Combine(folder, "big.sat"), "--map", Host.MakeMbTiles(folder)));
                Assert.False(File.Exists(Path.Combine(folder, "big.sat")));
            }
            finally
            {
                Example.Program.SetSetting("Maximum_Width=2048");
            }
        }
    }
}
