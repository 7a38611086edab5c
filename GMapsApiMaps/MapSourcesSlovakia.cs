/*
 * Defines two tile sources for one hiking map server that share a Mercator grid: a trail-marking
 * overlay and a topographic map derived from it. Start fetches the home page so that m_cookies
 * holds the server's cookies, or a fixed fallback pair when none come back. GetRealLevel maps each
 * plugin level to a server zoom, which sizes the tile grid, scales the crop frame and forms the
 * tile path. The overlay mirrors the row index and splits indices into three-digit path groups.
 * The topographic map uses plain level/x/y paths.
 */
using System.Net;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

using System.Security.Cryptography;

using SynoLix;

namespace GMapsApiMaps
{
    /// <summary>
    /// Trail overlay plugin and base for the topographic map; the virtual members are what the
    /// subclass replaces.
    /// </summary>
    public class MapSourceTuristickaMapaSk : MapSourcePluginWebBase, IMapSourcePlugin
    {
        protected int m_currentLevel;
        public virtual string Name { get { return "turistické značky"; } }
        public string Description { get { return "http://mapy.hiking.sk/"; } }
        public string Group { get { return "Turistická mapa .sk"; } }
        public virtual string Copyright { get { return "(c) HIKING.SK"; } }
        /// <summary>
        /// Lists the maps this overlay can be stacked on, including the topographic map below by
        /// its Name.
        /// </summary>
        public virtual string[] IsLayerOnMaps { get { return new string[] { "turistická mapa", "maps.google.com|*", "OpenStreetMap|*", "www.bing.com/maps|*" }; } }
        public virtual int MenuOrder { get { return 2; } }

        public bool Start()
        {
            // In offline mode the cookie fetch is skipped and start still succeeds.
            if (Network.Offline)
                return true;

            #region try to get cookie
            const string UrlServer = "http://mapy.hiking.sk/";
            // m_cookies is passed by reference so the download can fill it with the server's
            // cookies.
            string html = Network.DownloadHtml(UrlServer, null, new string[] { "text/html" }, null, ref m_cookies);
            // An empty or missing page counts as a failed start.
            if (string.IsNullOrEmpty(html))
                return false;
            // If the server returned no cookies, a fixed two-cookie collection for the server's
            // domain is built instead.
            if (m_cookies == null)
            {
                m_cookies = new CookieCollection();
                m_cookies.Add(new Cookie("ui_m2", "1", "/", "mapy.hiking.sk"));
                m_cookies.Add(new Cookie("auth_new", "AUTH_NEW_COOKIE_PLACEHOLDER", "/", "mapy.hiking.sk"));
            }
            #endregion

            return true;
        }

        public void Finish()
        {
        }

        public string MapProjection { get { return "Mercator"; } }
        public string MapDatum { get { return "WGS84"; } }
        public string ProjectionParameters { get { return null; } }
        public stReferencePoint[] ReferencePoints { get { return null; } }

        public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
        {
            // The grid is 2 to the power of the real level a side: level 0 maps to real level 10
            // and gives 1024 tiles.
            int level = GetRealLevel(m_currentLevel);
            width = 1 << level;
            height = 1 << level;
            fullGlobe = false;
        }

        public virtual string[] LevelNames { get { return new string[] { "10km", "5km", "2km", "1km", "500m", "200m" }; } }
        public virtual float[] LevelResolutions { get { return new float[] { 128.0f, 64.0f, 32.0f, 16.0f, 8.0f, 4.0f }; } }
        public int CurrentLevel
        {
            get { return m_currentLevel; }
            set { m_currentLevel = value; }
        }

        public SynoLix.Size TileSize { get { return new SynoLix.Size(256, 256); } }

        /// <summary>
        /// Limits the grid to a tile rectangle given at real level 13 (columns 4476 to 4612, rows
        /// 2790 to 2860), scaled by powers of two. Example: real level 11 divides by 4, giving
        /// 1119, 697, 1153, 715; real level 15 multiplies by 4, giving 17904, 11160, 18448, 11440.
        /// </summary>
        public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
        {
            int realLevel = GetRealLevel(m_currentLevel);
            if (realLevel >= 13)
            {
                int zoomFactor = 1 << (realLevel - 13);
                left = 4476 * zoomFactor;
                top = 2790 * zoomFactor;
                right = 4612 * zoomFactor;
                bottom = 2860 * zoomFactor;
            }
            else
            {
                // Integer division rounds the frame edges down at coarser levels, as with 2790 / 4
                // = 697.
                int zoomFactor = 1 << (13 - realLevel);
                left = 4476 / zoomFactor;
                top = 2790 / zoomFactor;
                right = 4612 / zoomFactor;
                bottom = 2860 / zoomFactor;
            }
        }

        #region Settings
        public Dictionary<string, object> Settings { get { return null; } set { } }
        #endregion

        public virtual string CacheFolder { get { return "HikingSk" + Path.DirectorySeparatorChar + "trails" + Path.DirectorySeparatorChar; } }

        /// <summary>
        /// Plugin level 0 is server zoom 10; the topographic subclass overrides this offset.
        /// </summary>
        protected virtual int GetRealLevel(int level)
        {
            return level + 10;
        }

        protected override stTileDownload GenerateTileStructure(int x, int y, int level)
        {
            stTileDownload tileItem = new stTileDownload();
            int realLevel = GetRealLevel(level);
            // The server counts rows from the opposite edge, so the row is mirrored: at real level
            // 10, maxtile is 1023 and row 0 becomes 1023. Only the URL uses the mirrored row; the
            // cache name keeps the original.
            int maxtile = (1 << realLevel) - 1;
            tileItem.X = x;
            tileItem.Y = y;
            tileItem.level = level;
            string code = GetMapTileCode(x, maxtile - y, level);
            tileItem.downloadUrl = GetTileUrl(code);
            tileItem.cacheFilename = GenerateCacheFilename(x, y, level);
            return tileItem;
        }

        protected virtual string GetMapTileCode(int x, int y, int level)
        {
            // Each index is split into three zero-padded three-digit groups. Example: level 3
            // (real 13), column 4476 and mirrored row 5401 give "13/000/004/476/000/005/401".
            int xbase = x / 1000;
            int ybase = y / 1000;
            return GetRealLevel(level) + "/" + (xbase / 1000).ToString("000") + "/" + (xbase % 1000).ToString("000") + "/" + (x % 1000).ToString("000") +
                "/" + (ybase / 1000).ToString("000") + "/" + (ybase % 1000).ToString("000") + "/" + (y % 1000).ToString("000");
        }
        protected virtual string GetTileUrl(string code)
        {
            const string ServerBase = "http://mapy.hiking.sk";
            string downloadUrl = ServerBase + @"/layers/tzt/" + code + ".png";
            return downloadUrl;
        }
        protected virtual string GenerateCacheFilename(int x, int y, int level)
        {
            // The cache name uses the plugin level and the unmirrored row.
            string cacheFilename = CacheFolder + level + Path.DirectorySeparatorChar + x + "_" + y + ".png";
            return cacheFilename;
        }
    }

    /// <summary>
    /// Topographic map: reuses the overlay's cookie start, projection and crop frame, with its own
    /// levels, level offset and plain tile paths.
    /// </summary>
    public class MapSourceTuristickaMapaSkTopo : MapSourceTuristickaMapaSk
    {
        public override string Name { get { return "turistická mapa"; } }
        public override string Copyright { get { return "(c) SHOCart"; } }
        public override string[] IsLayerOnMaps { get { return null; } }
        public override int MenuOrder { get { return 1; } }
        /// <summary>
        /// Three levels with the overlay's last three resolutions, because the real level here
        /// starts at 13.
        /// </summary>
        public override string[] LevelNames { get { return new string[] { "1km", "500m", "200m" }; } }
        public override float[] LevelResolutions { get { return new float[] { 16.0f, 8.0f, 4.0f }; } }

        /// <summary>
        /// Level 0 is server zoom 13, so the crop frame is unscaled at level 0 and doubles with
        /// each level above.
        /// </summary>
        protected override int GetRealLevel(int level)
        {
            return level + 13;
        }
        /// <summary>
        /// Unlike the overlay, the row is not mirrored; the server row is the plugin row.
        /// </summary>
        protected override stTileDownload GenerateTileStructure(int x, int y, int level)
        {
            stTileDownload tileItem = new stTileDownload();

            tileItem.X = x;
            tileItem.Y = y;
            tileItem.level = level;
            string code = GetMapTileCode(x, y, level);
            tileItem.downloadUrl = GetTileUrl(code);
            tileItem.cacheFilename = GenerateCacheFilename(x, y, level);
            return tileItem;
        }

        protected override string GetMapTileCode(int x, int y, int level)
        {
            // Example: level 1, column 8952, row 5580 gives "14/8952/5580".
            return GetRealLevel(level) + "/" + x.ToString() + "/" + y.ToString();
        }
        protected override string GetTileUrl(string code)
        {
            const string ServerBase = "http://mapy.hiking.sk";
            string downloadUrl = ServerBase + @"/layers/topo/" + code + ".png";
            return downloadUrl;
        }

        /// <summary>
        /// A separate folder keeps these tiles apart from the overlay's cache.
        /// </summary>
        public override string CacheFolder { get { return "HikingSk" + Path.DirectorySeparatorChar + "Shocart" + Path.DirectorySeparatorChar; } }
    }

}
