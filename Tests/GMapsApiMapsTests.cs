using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using SynoLix;
using Xunit;

namespace Tests
{
    public class GMapsApiMapsTests
    {
        public GMapsApiMapsTests()
        {
            WebMaps.Use();
        }

        [Theory]
        [InlineData("OpenStreetMap", 2, 1, 1, "tile.openstreetmap.org/2/1/1.png")]
        [InlineData("OpenTopoMap|Open Topo Map 2.0", 2, 1, 2, "opentopomap.org/2/1/2.png")]
        [InlineData("Bergfex|OEK", 0, 270, 176, "maps.bergfex.at/oek/standard/9/270/176.jpg")]
        [InlineData("www.turistautak.hu|Turistaút-térkép", 2, 1, 1, "turistautak.hu/maps/mapedit/")]
        [InlineData("Turistická mapa .sk|turistické značky", 0, 560, 360, "mapy.hiking.sk/layers/tzt/10/000/000/560/000/000/663.png")]
        [InlineData("Turistická mapa .sk|turistická mapa", 1, 1120, 720, "mapy.hiking.sk/")]
        [InlineData("TuttoCitta.it|Mappa", 2, 5, 6, "/256/RST/14/5/14_5_6.png")]
        [InlineData("WaymarkedTrails|Waymarked Trails: Hiking", 2, 1, 1, "tile.waymarkedtrails.org/hiking/2/1/1.png")]
        [InlineData("Geoportail.Gouv.Fr|Plan IGN", 2, 1, 1, "layer=GEOGRAPHICALGRIDSYSTEMS.PLANIGN&style=normal&tilematrixset=PM&Service=WMTS&Request=GetTile&Version=1.0.0&Format=image%2Fpng&TileMatrix=2&TileCol=1&TileRow=1")]
        [InlineData("Geoportail.Gouv.Fr|Photographies aériennes", 3, 4, 2, "layer=ORTHOIMAGERY.ORTHOPHOTOS&style=normal&tilematrixset=PM&Service=WMTS&Request=GetTile&Version=1.0.0&Format=image%2Fjpeg&TileMatrix=3&TileCol=4&TileRow=2")]
        [InlineData("Geoportail.Gouv.Fr|Cartes IGN classiques", 3, 4, 2, "layer=GEOGRAPHICALGRIDSYSTEMS.MAPS&style=normal&tilematrixset=PM&Service=WMTS&Request=GetTile&Version=1.0.0&Format=image%2Fpng&TileMatrix=3&TileCol=4&TileRow=2")]
        [InlineData("Preglednik.Arkod.Hr|Orto-Foto", 3, 10, 3, "preglednik.arkod.hr/images/DOF_OUT/HA/0A/HA0A0E.jpg")]
        [InlineData("Strava Heatmap|All Hot", 2, 1, 1, ".strava.com/tiles/all/hot/2/1/1.png?v=7")]
        [InlineData("Thunderforest|Landscape", 2, 1, 1, "tile.thunderforest.com/landscape/2/1/1.png")]
        [InlineData("User defined|OpenStreetMap", 3, 2, 5, "tile.openstreetmap.org/3/2/5.png")]
        public void ExportsThroughTheStandIn(string source, int level, int x, int y, string request)
        {
            using (Bitmap image = WebMaps.Export(source, level, x, y))
                Assert.True(WebMaps.IsTile(image));
            Assert.NotEqual(0, WebMaps.Requests(request));
        }

        /// <summary>A Geoportail layer that its layer list lacks.</summary>
        class UnlistedGeoportailLayer : GMapsApiMaps.GeoportailGouvFr
        {
            public UnlistedGeoportailLayer()
            {
                Layer = "NOT.IN.THE.LIST";
            }
        }

        [Fact]
        public void GeoportailLayerMissingFromTheListStopsOnlyItself()
        {
            // Only the source with the unlisted layer fails to start; a listed layer of the same
            // class still starts.
            Assert.False(new UnlistedGeoportailLayer().Start());
            Assert.True(Host.Source<IMapSourcePlugin>("Geoportail.Gouv.Fr|Plan IGN").Start());
        }

        [Fact]
        public void TuristautakShadingTileIsOnePixelLarger()
        {
            IMapSourcePlugin shading = Host.Source<IMapSourcePlugin>("www.turistautak.hu|Turistaút-térkép shaded relief");
            Assert.True(shading.Start());
            shading.CurrentLevel = 6;
            Bitmap arrived = null;
            // The first request returns null because the tile is not at hand yet; it arrives
            // through the callback. The loop polls for up to ten seconds.
            Assert.Null(shading.GetTileBitmap(35, 22, 6, (x, y, level, bmp) => arrived = bmp));
            for (int wait = 0; wait < 100 && arrived == null; wait++)
                System.Threading.Thread.Sleep(100);
            Assert.Equal(new System.Drawing.Size(411, 301), arrived.Size);
            // The second request is served without a callback and keeps the same size.
            using (Bitmap cached = shading.GetTileBitmap(35, 22, 6, null))
                Assert.Equal(new System.Drawing.Size(411, 301), cached.Size);
        }

        [Fact]
        public void HikingSkTilesGoWithTheSessionCookieOfTheStartPage()
        {
            // the stand-in refuses tiles without the cookie that its start page sets
            using (Bitmap image = WebMaps.Export("Turistická mapa .sk|turistické značky", 0, 561, 361))
                Assert.True(WebMaps.IsTile(image));
            Assert.NotEqual(0, WebMaps.Requests("GET http://mapy.hiking.sk/ "));
        }

        [Fact]
        public void BergfexCropFramesAndLevelOffset()
        {
            IMapSourcePlugin bergfex = Host.Source<IMapSourcePlugin>("Bergfex|OEK");
            bergfex.CurrentLevel = 2;
            bergfex.GetTilesCropFrame(out int left, out int top, out int right, out int bottom);
            Assert.Equal((1077, 703, 1123, 726), (left, top, right, bottom));
            // Level 2 is requested as server zoom 11, the same offset of 9 as level 0 giving zoom
            // 9 in the test data above.
            Assert.Equal("http://maps.bergfex.at/oek/standard/11/1100/710.jpg", WebMaps.TileStructure(bergfex, 1100, 710, 2).downloadUrl);
            bergfex.CurrentLevel = 9;
            bergfex.GetTilesCropFrame(out left, out top, out right, out bottom);
            // At level 9 there is no crop, and the frame spans all 2^18 tiles each way.
            Assert.Equal((0, 0, 1 << 18, 1 << 18), (left, top, right, bottom));
        }

        [Fact]
        public void UserDefinedDigitPlaceholdersAndReversals()
        {
            string folder = Host.TempFolder();
            File.WriteAllText(Path.Combine(folder, "grid.xml"), "<layer><name>Grid</name><tile width=\"256\" height=\"256\"/><reverseY/>" +
                "<url>http://grid.example/%level/%3x%2x%1x/%y.png</url><zoomlevels><z id=\"7\">z7</z></zoomlevels>" +
                "<calibration><tiles level=\"7\" horizontal=\"128\" vertical=\"100\"/><lefttop longitude=\"10\" latitude=\"50\"/><rightbottom longitude=\"12\" latitude=\"49\"/></calibration></layer>");
            IMapSourcePlugin grid = new GMapsApiMaps.UserDefined(folder, 0, 0);
            // The folder holds one layer with one zoom level, so any other index throws.
            Assert.Throws<OperationCanceledException>(() => new GMapsApiMaps.UserDefined(folder, 0, 1));
            Assert.Throws<OperationCanceledException>(() => new GMapsApiMaps.UserDefined(folder, 1, 0));
            // %3x, %2x and %1x are the hundreds, tens and units digits of x, so 45 gives "045".
            // With reverseY and 100 vertical tiles, y 10 becomes 100 - 1 - 10 = 89. Level 0 maps
            // to zoom id 7.
            Assert.Equal("http://grid.example/7/045/89.png", WebMaps.TileStructure(grid, 45, 10, 0).downloadUrl);
            // The right-bottom reference point lies at 128 * 256 = 32768 by 100 * 256 = 25600
            // pixels.
            Assert.Equal((128 * 256, 100 * 256, 12.0, 49.0), (grid.ReferencePoints[1].x, grid.ReferencePoints[1].y, grid.ReferencePoints[1].longitude, grid.ReferencePoints[1].latitude));
        }

        [Fact]
        public void ThunderforestApiKeyIsAppendedAndThePlaceholderCountsAsNone()
        {
            IMapSourcePlugin transport = Host.Source<IMapSourcePlugin>("Thunderforest|Transport");
            try
            {
                Example.Program.SetSetting("Api_Key=abc123");
                Assert.Equal("https://tile.thunderforest.com/transport/3/1/2.png?apikey=abc123", WebMaps.TileStructure(transport, 1, 2, 3).downloadUrl);
                // The unfilled placeholder counts as no key, so nothing is appended.
                Example.Program.SetSetting("Api_Key=<THUNDERFOREST_API_KEY>");
                Assert.Equal("https://tile.thunderforest.com/transport/3/1/2.png", WebMaps.TileStructure(transport, 1, 2, 3).downloadUrl);
            }
            finally
            {
                // The key is cleared in finally, so later tests see no key.
                Example.Program.SetSetting("Api_Key=");
            }
        }
    }
}
