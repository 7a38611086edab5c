/*
 * Drives the Google map source plug-ins, both the new-API ones and the classic ones, through
 * WebMaps. Exported images are checked by their pixels. Built URLs are checked against the
 * fragments WebMaps.Requests reports and against the download URL WebMaps.TileStructure gives for
 * a tile x, y, level. Sources must be started before they build URLs, and the classic hybrid
 * source is read from two cached files, satellite and labels. A captcha page reached through the
 * proxy address from WebMaps.Launch opens FormCaptcha on the main window's thread; closing it
 * leaves the tile null.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using SynoLix;
using Xunit;

namespace Tests
{
    public class GoogleMapsTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so WebMaps.Use runs before each one.
        /// </summary>
        public GoogleMapsTests()
        {
            WebMaps.Use();
        }

        [Theory]
        [InlineData("maps.google.com|Google street map", "!2m2!1e0!2sm")]
        [InlineData("maps.google.com|satellite labels", "!2m2!1e0!2sm!3m4!2sen-US!3sUS!12m1!1e4")]
        [InlineData("maps.google.com (classic)|Google satellite map", "khms")]
        [InlineData("maps.google.com (classic)|Google hybrid map", "lyrs=h@298000000")]
        public void ExportsThroughTheStandIn(string source, string request)
        {
            // Every source must give a tile image, except the labels source, which is excused. It
            // must also have made at least one request with its URL fragment.
            using (Bitmap image = WebMaps.Export(source, 3, 5, 2))
                Assert.True(WebMaps.IsTile(image) || source.Contains("labels"));
            Assert.NotEqual(0, WebMaps.Requests(request));
        }

        [Fact]
        public void NewApiTileUrisAndSatelliteFromFourTilesOfTheNextLevelAfterStart()
        {
            IMapSourcePlugin satellite = new GoogleMaps.MapSourceSatellite();
            // Before Start, the satellite source gives null and requests nothing for this tile.
            Assert.Null(satellite.GetTileBitmap(1, 1, 1, null));
            Assert.Equal(0, WebMaps.Requests("!1i1!2i1!3i1!2m2!1e1"));
            Assert.True(satellite.Start());
            // The arguments x = 3, y = 2, level 4 reappear in the pb string as 4, 3, 2, with the
            // level first.
            Assert.Equal("https://mts0.googleapis.com/vt?pb=!1m4!1m3!1i4!2i3!3i2!2m2!1e1!2sm", WebMaps.TileStructure(satellite, 3, 2, 4).downloadUrl);
            using (Bitmap image = WebMaps.Export("maps.google.com|Google satellite map", 1, 1, 1))
            {
                // One pixel is taken in each quadrant of the image. The mask keeps the high nibble
                // of every channel, so small shifts from compression do not separate colours. Four
                // distinct values mean four different source tiles were pasted in.
                Color[] quadrants = { image.GetPixel(64, 100), image.GetPixel(192, 100), image.GetPixel(64, 228), image.GetPixel(192, 228) };
                Assert.Equal(4, quadrants.Select(c => c.ToArgb() & 0xF0F0F0).Distinct().Count());
            }
            // The level-1 tile was built from level-2 tiles, and this one, x = 3, y = 3, was
            // fetched exactly once.
            Assert.Equal(1, WebMaps.Requests("!1i2!2i3!3i3!2m2!1e1"));
        }

        [Fact]
        public void ClassicUrlsComeFromTheServerListWithTheGalileoCounter()
        {
            IMapSourcePlugin street = new GoogleMapsClassic.MapSourceStreetClassic();
            Assert.True(street.Start());
            // Nine calls for the same tile may use host mts0 or mts1. The s= suffix grows by one
            // letter of "Galileo" per call and is empty again on the ninth.
            string[] urls = Enumerable.Range(0, 9).Select(i => WebMaps.TileStructure(street, 5, 6, 7).downloadUrl).ToArray();
            Assert.All(urls, url => Assert.Matches(@"^https://mts[01]\.google\.com/vt/lyrs=m@298000000&hl=en&src=app&x=5&y=6&z=7&s=", url));
            Assert.Equal(new[] { "", "G", "Ga", "Gal", "Gali", "Galil", "Galile", "Galileo", "" }, urls.Select(url => url.Substring(url.IndexOf("&s=") + 3)));
        }

        [Fact]
        public void ClassicHybridIsTheSatelliteTileWithTheLabelsDrawnOnIt()
        {
            IMapSourcePlugin hybrid = Host.Source<IMapSourcePlugin>("maps.google.com (classic)|Google hybrid map");
            using (Bitmap image = WebMaps.Export("maps.google.com (classic)|Google hybrid map", 4, 3, 9))
            {
                MapSourcePluginWebBase.stTileDownload tile = WebMaps.TileStructure(hybrid, 3, 9, 4);
                string satelliteFile = (string)tile.GetType().GetField("cacheFilenameSat").GetValue(tile);
                Assert.True(CachedFiles.IsCachedFile(tile.cacheFilename, satelliteFile));
                using (Bitmap satellite = CachedFiles.GetCachedBitmap(satelliteFile))
                using (Bitmap labels = CachedFiles.GetCachedBitmap(tile.cacheFilename))
                {
                    // Where the labels tile is fully transparent, the hybrid image shows the
                    // satellite pixel, within 24 per channel.
                    Host.AssertColor(satellite.GetPixel(200, 60), image.GetPixel(200, 60), 24);
                    Host.AssertColor(labels.GetPixel(1, 1), image.GetPixel(1, 100), 24);
                    Assert.Equal(0, labels.GetPixel(200, 60).A);
                }
            }
        }

        [Fact]
        public void CaptchaPageOpensTheDialogAndClosingItAnswersNotSolved()
        {
            // The default proxy is swapped for the address WebMaps.Launch returns and restored in
            // finally, so later tests get the old one back.
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy(WebMaps.Launch("--captcha"));
            Form main = (Form)FormMainUI.Win32Window;
            string dialogTitle = null;
            // Polls every 100 ms for at most 200 tries (20 s). The form is looked up and closed
            // through Invoke on the main window's thread, where forms live. The loop stops once a
            // title has been recorded.
            Thread closer = new Thread(() =>
            {
                for (int wait = 0; wait < 200 && dialogTitle == null; wait++)
                {
                    Thread.Sleep(100);
                    main.Invoke(new MethodInvoker(() =>
                    {
                        Form captcha = Application.OpenForms.OfType<FormCaptcha>().FirstOrDefault();
                        if (captcha != null)
                        {
                            dialogTitle = captcha.Name + " " + captcha.Icon.Size;
                            captcha.Close();
                        }
                    }));
                }
            });
            closer.Start();
            try
            {
                IMapSourcePlugin street = new GoogleMaps.MapSourceStreet();
                Assert.True(street.Start());
                int calls = 0;
                // The callback would count deliveries of the tile; with the captcha closed
                // unsolved, the source returns null and must never call it.
                Assert.Null(street.GetTileBitmap(7, 7, 6, (x, y, level, bmp) => calls++));
                closer.Join();
                // Gives any late callback half a second to run before calls is read.
                Thread.Sleep(500);
                Assert.Equal("FormCaptcha {Width=16, Height=16}", dialogTitle);
                Assert.Equal(0, calls);
                Assert.NotEqual(0, WebMaps.Requests("https://www.google.com/sorry/index?continue=mts0.googleapis.com"));
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }
    }
}
