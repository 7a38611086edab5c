/*
 * Checks each map saver by exporting through the host and reading the written files back.
 * ExportTopHalf writes the top row of level-1 tiles from a fresh .mbtiles, a 512×256 image from
 * -180° to 180° and from 85.05°N to 0, through the named saver. AssertImage checks the image size
 * and that the right half has the colour of tile (1, 0). The .kap tests also drive the saver
 * directly, in this order: ReferencePoints and TileSize, PrepareValues, Start, AddMapTile, then
 * Finish. Settings changed with --set persist in the host, so they are reset in finally.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

namespace Tests
{
    /// <summary>Each saver writes its files from the host's export of the upper half of a MbTiles world (-180..180, 85.05..0).</summary>
    public class SaverTests
    {
        internal static string ExportTopHalf(string saver, string file, params string[] options)
        {
            string folder = Host.TempFolder();
            string mbtiles = Host.MakeMbTiles(folder);
            string output = Path.Combine(folder, file);
            try
            {
                Host.Export(new[] { "MbTiles", "0", "0", "0", "2", "1", saver, output, "--map", mbtiles }.Concat(options).ToArray());
            }
            finally
            {
                // Image_Format and Tar_packed go back to Jpg and true whatever options were
                // passed, because the host keeps settings between tests.
                Example.Program.SetSetting("Image_Format=Jpg");
                Example.Program.SetSetting("Tar_packed=true");
            }
            return output;
        }

        static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        internal static void AssertImage(string file, int width, int height)
        {
            using (Bitmap image = new Bitmap(file))
            {
                Assert.Equal(new System.Drawing.Size(width, height), image.Size);
                // Three quarters across and halfway down is inside the right tile; a tolerance of
                // 24 covers lossy formats such as JPEG.
                Host.AssertColor(Host.TileColor(1, 0), image.GetPixel(width * 3 / 4, height / 2), 24);
            }
        }

        [Fact]
        public void ArcViewWritesWorldFileInMercatorMetres()
        {
            string jpg = ExportTopHalf("ArcView map", "arc.jpg");
            string[] jgw = File.ReadAllLines(Path.ChangeExtension(jpg, ".jgw"));
            // The pixel width is the Mercator world width, 2 × 20037508.34 m, over 512 pixels,
            // about 78271.5 m. The fourth line is the negative of that, and the last two lines are
            // the top-left x and y in metres.
            Assert.Equal(2 * 20037508.34 / 512, Number(jgw[0]), 1);
            Assert.Equal(-Number(jgw[0]), Number(jgw[3]));
            Assert.Equal(-20037508.342789, Number(jgw[4]), 5);
            Assert.Equal(19994875.25, Number(jgw[5]), 1);
            Assert.Contains("Units          METER", File.ReadAllText(Path.ChangeExtension(jpg, ".prj")));
            Assert.Contains("Mercator_1SP", File.ReadAllText(jpg + ".aux.xml"));
            AssertImage(jpg, 512, 256);
        }

        [Fact]
        public void BsbKapWritesHeaderPaletteAndRowIndex()
        {
            string kap = ExportTopHalf("BSB.KAP map", "chart.kap");
            byte[] bytes = File.ReadAllBytes(kap);
            // The text header ends at the first 0x1A byte, and everything before it is read as
            // ASCII.
            int end = Array.IndexOf(bytes, (byte)0x1A);
            string header = System.Text.Encoding.ASCII.GetString(bytes, 0, end);
            Assert.Contains("! Map source: MbTiles", header);
            Assert.Contains("RA=512,256", header);
            Assert.Contains("REF/1,0,0,85.051129,-180.000000", header);
            Assert.Contains("REF/2,512,256,0.000000,180.000000", header);
            // The two entries are the two tile colours, 40,40,100 and 200,40,100.
            Assert.Equal(2, header.Split('\n').Count(l => l.StartsWith("RGB/"))); // the colours used, 127 at the most
            // the row index: 256 offsets and the offset of the index itself, big-endian, at the end of the file
            int indexStart = bytes.Length - 4 * 257;
            // Reads a big-endian 32-bit value at i: bytes 00 00 01 2C give 300.
            Func<int, int> at = i => (bytes[i] << 24) | (bytes[i + 1] << 16) | (bytes[i + 2] << 8) | bytes[i + 3];
            Assert.Equal(indexStart, at(bytes.Length - 4));
            // The byte at the first row's offset is 1, the number of that row.
            Assert.Equal(1, bytes[at(indexStart)]);
        }

        /// <summary>The BSB.KAP saver started on a map of 256 pixels wide from 50N 14E to 49N 15E, its tiles 256 pixels.</summary>
        static SynoLix.IMapSavePlugin StartBsbKap(string kap, int height, string[] projection)
        {
            // Two reference points span the image: 50N 14E at pixel (0,0) and 49N 15E at (256,
            // height). The projection array gives a name, a parameter string or null, and a datum.
            SynoLix.IMapSavePlugin saver = Host.Saver("BSB.KAP map");
            saver.ReferencePoints = new[] { new SynoLix.stReferencePoint { latitude = 50, longitude = 14 }, new SynoLix.stReferencePoint { x = 256, y = height, latitude = 49, longitude = 15 } };
            saver.TileSize = new SynoLix.Size(256, 256);
            saver.PrepareValues(new System.Collections.Generic.Dictionary<string, string>());
            Assert.True(saver.Start(kap, 256, height, projection));
            return saver;
        }

        [Fact]
        public void BsbKapWritesNoRowsBelowTheImage()
        {
            string kap = Path.Combine(Host.TempFolder(), "short.kap");
            // A height of 300 is not a multiple of 256, so the second tile reaches pixel 512 and
            // its lower 212 rows lie outside the image.
            SynoLix.IMapSavePlugin saver = StartBsbKap(kap, 300, new[] { "Mercator", null, "WGS 84" });
            for (int y = 0; y < 2; y++)
                using (Bitmap tile = new Bitmap(256, 256, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                {
                    using (Graphics g = Graphics.FromImage(tile))
                        g.Clear(Host.TileColor(0, y));
                    saver.AddMapTile(new Point(0, 256 * y), tile, new SynoLix.RectangleD(14, 50 - y * 0.85, 1, y - 0.85));
                }
            saver.Finish();
            // 300 row offsets and the offset of the index itself
            byte[] bytes = File.ReadAllBytes(kap);
            Assert.Equal(bytes.Length - 4 * 301, (bytes[bytes.Length - 4] << 24) | (bytes[bytes.Length - 3] << 16) | (bytes[bytes.Length - 2] << 8) | bytes[bytes.Length - 1]);
        }

        [Fact]
        public void BsbKapWritesAMapOfOneColourWithItsProjectionParameters()
        {
            string kap = Path.Combine(Host.TempFolder(), "sea.kap");
            SynoLix.IMapSavePlugin saver = StartBsbKap(kap, 256, new[] { "Transverse Mercator", "CentralMeridian=15;ScaleFactor=0.9996", "WGS 84" });
            // A new 24-bit bitmap is all black, so the palette holds the single entry RGB/1,0,0,0.
            using (Bitmap tile = new Bitmap(256, 256, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                saver.AddMapTile(new Point(0, 0), tile, new SynoLix.RectangleD(14, 50, 1, -1));
            saver.Finish();
            string header = File.ReadAllText(kap);
            // The parameter string's semicolons appear as commas after PP= in the header.
            Assert.Contains(",PP=CentralMeridian=15,ScaleFactor=0.9996", header);
            Assert.Contains("RGB/1,0,0,0", header);
            SynoLix.IMapFileSourcePlugin source = Host.Source<SynoLix.IMapFileSourcePlugin>("BSB.KAP map");
            Assert.True(source.StartWithFile(kap));
            source.Finish();
        }

        [Fact]
        public void OziExplorerWritesMapFileAndImageInTheChosenFormat()
        {
            string map = ExportTopHalf("OziExplorer map", "ozi.map", "--set", "Image_Format=Gif");
            string[] lines = File.ReadAllLines(map);
            Assert.Equal("OziExplorer Map Data File Version 2.2", lines[0]);
            Assert.Equal("ozi.Gif", lines[2]);
            Assert.Equal(30, lines.Count(l => l.StartsWith("Point")));
            // The eleventh line is the bottom-right corner, at pixel 512,256, on latitude 0.
            Assert.StartsWith("Point02,xy,  512,  256,in, deg,   0,  0.0000,", lines[10]);
            // The third corner is the bottom-right one, at 180° and 0°.
            Assert.Contains("MMPLL,3, 180.000000,   0.000000", lines);
            // MM1B is checked as metres per pixel: about 9.45e6 m over the 572.4-pixel diagonal
            // gives roughly 16500.
            double mm1b = Number(lines.First(l => l.StartsWith("MM1B,")).Substring(5));
            // the corners lie on one meridian (-180 = 180): 85.05° of its arc over the diagonal's pixels
            Assert.InRange(mm1b, 9.44e6 / Math.Sqrt(512 * 512 + 256 * 256), 9.46e6 / Math.Sqrt(512 * 512 + 256 * 256));
            AssertImage(Path.Combine(Path.GetDirectoryName(map), "ozi.Gif"), 512, 256);
        }

        [Fact]
        public void SmartComGpsWritesMapAndOgf2()
        {
            string map = ExportTopHalf("SmartComGPS map", "smart.map");
            Assert.Equal("OziExplorer Map Data File Version 2.2", File.ReadLines(map).First());
            // the full level and its six reductions, read back by the SmartComGPS source
            SynoLix.IMapFileSourcePlugin source = Host.Source<SynoLix.IMapFileSourcePlugin>("SmartComGPS map");
            // The .ogf2 written beside the .map is opened as a map file, and it must hold seven
            // levels.
            Assert.True(source.StartWithFile(Path.ChangeExtension(map, ".ogf2")));
            try
            {
                Assert.Equal(7, source.LevelNames.Length);
                // level 5 is the first reduction: half the size, one tile
                source.CurrentLevel = 5;
                source.GetProjectionTilesCount(out int width, out int height, out bool fullGlobe);
                Assert.Equal((1, 1), (width, height));
                // At level 5 the 512×256 image is halved to 256×128 in one tile, so pixel (192,
                // 32) is in the right half. A tolerance of 40 covers the scaling and compression.
                using (Bitmap reduced = source.GetTileBitmap(0, 0, 5, null))
                    Host.AssertColor(Host.TileColor(1, 0), reduced.GetPixel(192, 32), 40);
            }
            finally
            {
                source.Finish();
            }
        }

        [Fact]
        public void TrekBuddyPacksTarWithTmiIndex()
        {
            string map = ExportTopHalf("TrekBuddy map", "tb.map");
            // exported once more over the first export
            Host.Export("MbTiles", "0", "0", "0", "2", "1", "TrekBuddy map", map, "--map", Path.Combine(Path.GetDirectoryName(map), "test.mbtiles"));
            string tar = Path.ChangeExtension(map, ".tar");
            // The system tar command lists the archive, one entry name per output line.
            Process gnuTar = Process.Start(new ProcessStartInfo("tar", "tf \"" + tar + "\"") { RedirectStandardOutput = true, UseShellExecute = false });
            string[] entries = gnuTar.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            gnuTar.WaitForExit();
            Assert.Equal(0, gnuTar.ExitCode);
            Assert.Equal(new[] { "tb.map", "set/tb_0_0.jpg", "set/tb_256_0.jpg", "tb.set" }, entries);
            string[] tmi = File.ReadAllLines(Path.ChangeExtension(map, ".tmi"));
            // Each .tmi line that does not mention NULs ends in ": " and an entry name, and these
            // names must match the tar listing in order.
            Assert.Equal(entries, tmi.Where(l => !l.Contains("NULs")).Select(l => l.Substring(l.IndexOf(": ") + 2)));
        }

        [Fact]
        public void TrekBuddyUnpackedWritesSetFolder()
        {
            string map = ExportTopHalf("TrekBuddy map", "tb.map", "--set", "Tar_packed=false");
            string folder = Path.GetDirectoryName(map);
            // Unpacked, tb.set lists the tile files named by their x offsets, 0 and 256. The tiles
            // sit in a set folder and no tar is written.
            Assert.Equal(new[] { "tb_0_0.jpg", "tb_256_0.jpg" }, File.ReadAllLines(Path.Combine(folder, "tb.set")));
            Assert.True(File.Exists(Path.Combine(folder, "set", "tb_256_0.jpg")));
            Assert.False(File.Exists(Path.ChangeExtension(map, ".tar")));
        }

        [Fact]
        public void KmzHonoursMaxTileSizeAndCount()
        {
            string folder = Host.TempFolder();
            string kmz = Path.Combine(folder, "map.kmz");
            try
            {
                // With Max_Tile_Size 256, the 512×512 map splits into 256-pixel images. With
                // Max_Tile_Count 3, the test expects exactly three of them.
                Host.Export("MbTiles", "0", "0", "0", "2", "2", "Opengis kmz map", kmz, "--map", Host.MakeMbTiles(folder),
                    "--set", "Max_Tile_Size=256", "--set", "Max_Tile_Count=3", "--set", "Image_Format=Png");
            }
            finally
            {
                Example.Program.SetSetting("Max_Tile_Size=1024");
                Example.Program.SetSetting("Max_Tile_Count=100");
                Example.Program.SetSetting("Image_Format=Jpg");
            }
            using (ZipArchive archive = ZipFile.OpenRead(kmz))
            {
                string kml = new StreamReader(archive.GetEntry("doc.kml").Open()).ReadToEnd();
                ZipArchiveEntry[] images = archive.Entries.Where(e => e.FullName != "doc.kml").ToArray();
                Assert.Equal(3, images.Length);
                foreach (ZipArchiveEntry entry in images)
                {
                    Assert.EndsWith(".Png", entry.FullName);
                    Assert.Contains(entry.FullName, kml);
                    using (Stream stream = entry.Open())
                    using (MemoryStream copy = new MemoryStream())
                    {
                        // The entry is copied into a MemoryStream so Bitmap reads from a seekable
                        // stream.
                        stream.CopyTo(copy);
                        using (Bitmap image = new Bitmap(copy))
                            Assert.Equal(new System.Drawing.Size(256, 256), image.Size);
                    }
                }
            }
        }

        [Fact]
        public void UiViewWritesInfAndImage()
        {
            string inf = ExportTopHalf("UI View for APRS map", "ui.inf");
            string text = File.ReadAllText(inf);
            // Corners are written as degrees, then minutes to two decimals, with a hemisphere
            // letter: 0.051129° × 60 = 3.07', so 85.051129°N becomes 85.3.07N.
            Assert.Contains("85.3.07N, 180.0.00W", text);
            Assert.Contains("0.0.00S, 180.0.00E", text);
            AssertImage(Path.Combine(Path.GetDirectoryName(inf), "ui.Jpg"), 512, 256);
        }
    }
}
