using System;
using System.Drawing;
using System.IO;
using System.Threading;
using SynoLix;
using Xunit;

namespace Tests
{
    public class WebTests
    {
        public WebTests()
        {
            WebMaps.Use();
        }

        [Fact]
        public void BingAerialIsMadeFromFourTilesOfTheNextLevel()
        {
            IMapSourcePlugin aerial = Host.Source<IMapSourcePlugin>("www.bing.com/maps|Aerial");
            using (Bitmap image = WebMaps.Export("www.bing.com/maps|Aerial", 2, 1, 2))
            {
                // A one-tile export is 256 pixels square; these are the centres of its four
                // 128-pixel quadrants.
                Color[] quadrants = { image.GetPixel(64, 64), image.GetPixel(192, 64), image.GetPixel(64, 192), image.GetPixel(192, 192) };
                // Masking with 0xF0F0F0 drops alpha and the low four bits of each channel, so JPEG
                // noise cannot split equal colours; four distinct values mean four different
                // source tiles.
                Assert.Equal(4, new System.Collections.Generic.HashSet<int>(Array.ConvertAll(quadrants, c => c.ToArgb() & 0xF0F0F0)).Count);
            }
            // Tile x 2, y 4 at level 3 is the top-left child of level 2 tile x 1, y 2 (2·1, 2·2),
            // so it is cached only if the export fetched it.
            MapSourcePluginWebBase.stTileDownload part = WebMaps.TileStructure(aerial, 2, 4, 3);
            Assert.True(CachedFiles.IsCachedFile(part.cacheFilename));
            // quadkey of x 2, y 4 at level 3 (zoom 4) and the tile generation of the start page
            Assert.Matches(@"^http://ak\.t[0-3]\.tiles\.virtualearth\.net/tiles/a0210\.jpeg\?g=1234&", part.downloadUrl);
            // Road, started after Aerial, has the generations of the same page
            IMapSourcePlugin road = Host.Source<IMapSourcePlugin>("www.bing.com/maps|Road");
            Assert.True(road.Start());
            Assert.Contains("&og=567&", WebMaps.TileStructure(road, 2, 4, 3).downloadUrl);
        }

        [Fact]
        public void SigPacTopograficoMaps()
        {
            using (Bitmap image = WebMaps.Export("SigPac Topografico maps", 3, 1, 1))
                Assert.True(WebMaps.IsTile(image));
            Assert.Equal(1, WebMaps.Requests("sigpac.magrama.es/sdg/raster/mtn2000@3857/8."));
        }

        [Fact]
        public void KtimatologioAsksGetMapBoundingBoxesAndDownsamples()
        {
            IMapSourcePlugin source = Host.Source<IMapSourcePlugin>("Ktimatologio S.A. orthophotographs maps");
            Assert.True(source.Start());
            Assert.Equal(1, WebMaps.Requests("REQUEST=GetCapabilities"));
            using (Bitmap image = WebMaps.Export("Ktimatologio S.A. orthophotographs maps", 4, 0, 0))
                Assert.True(WebMaps.IsTile(image));
            MapSourcePluginWebBase.stTileDownload tile = WebMaps.TileStructure(source, 0, 0, 5);
            Assert.Contains("REQUEST=GetMap&layers=KTBASEMAP&srs=EPSG:4326&width=", tile.downloadUrl);
            Assert.Contains("&bbox=19.153,", tile.downloadUrl);
            // level 4 is made from level 5: its four tiles were fetched and cached
            Assert.True(CachedFiles.IsCachedFile(tile.cacheFilename, WebMaps.TileStructure(source, 1, 1, 5).cacheFilename));
            // the finest level is downloaded itself
            using (Bitmap finest = WebMaps.Export("Ktimatologio S.A. orthophotographs maps", 9, 0, 0))
                Assert.True(WebMaps.IsTile(finest));
        }

        [Fact]
        public void OfflineTilesComeFromTheCacheAndNothingIsFetched()
        {
            WebMaps.Export("OpenStreetMap", 3, 2, 2).Dispose();
            int requests = WebMaps.Requests("tile.openstreetmap.org/3/");
            Network.Offline = true;
            try
            {
                using (Bitmap image = WebMaps.Export("OpenStreetMap", 3, 2, 2, 2, 1))
                {
                    Assert.True(WebMaps.IsTile(image));
                    // The second tile (3, 2) was never cached, so its centre at x 384 must be
                    // black offline; the OR then XOR clears the low four bits of each channel.
                    Assert.Equal(Color.Black.ToArgb(), image.GetPixel(384, 128).ToArgb() | 0x0F0F0F ^ 0x0F0F0F);
                }
            }
            finally
            {
                Network.Offline = false;
            }
            // An unchanged count shows that nothing was fetched while offline.
            Assert.Equal(requests, WebMaps.Requests("tile.openstreetmap.org/3/"));
        }

        [Fact]
        public void ATileAskedForTwiceIsFetchedOnceAndABrokenImageIsNotHandedOn()
        {
            IMapSourcePlugin source = Host.Source<IMapSourcePlugin>("OpenStreetMap");
            int calls = 0;
            // Interlocked is used because the callback may run on a download thread.
            delegateTileDownloaded callback = (x, y, level, bmp) => Interlocked.Increment(ref calls);
            Assert.Null(source.GetTileBitmap(5, 6, 4, callback));
            Assert.Null(source.GetTileBitmap(5, 6, 4, callback));
            // This waits up to ten seconds for a first callback, then 300 ms more so that a
            // duplicate would be counted.
            for (int wait = 0; wait < 100 && calls == 0; wait++)
                Thread.Sleep(100);
            Thread.Sleep(300);
            Assert.Equal(1, calls);
            Assert.Equal(1, WebMaps.Requests("tile.openstreetmap.org/4/5/6.png"));

            // a server that has no such tile answers with a page, not an image: no callback
            string folder = Host.TempFolder();
            File.WriteAllText(Path.Combine(folder, "missing.xml"), "<layer><name>Missing</name><tile width=\"256\" height=\"256\"/><url>http://tiles.example/%level/%x/%y</url>" +
                "<zoomlevels><z id=\"1\">z1</z></zoomlevels><calibration><tiles level=\"1\" horizontal=\"2\" vertical=\"2\"/></calibration></layer>");
            IMapSourcePlugin missing = new GMapsApiMaps.UserDefined(folder, 0, 0);
            calls = 0;
            Assert.Null(missing.GetTileBitmap(1, 1, 0, callback));
            // The trailing space ends the path in the log line, so longer paths do not match.
            for (int wait = 0; wait < 50 && WebMaps.Requests("tiles.example/1/1/1 ") == 0; wait++)
                Thread.Sleep(100);
            Thread.Sleep(300);
            Assert.Equal(1, WebMaps.Requests("tiles.example/1/1/1 "));
            // The answer was not an image, so no bitmap reached the callback.
            Assert.Equal(0, calls);
        }
    }
}
