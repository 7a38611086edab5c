/*
 * Describes two tile sources that share one geometry: a trail map and a shaded-relief overlay. The
 * overlay reuses the trail map's levels, tile size and tile code, but fetches from another path
 * into another cache folder. GenerateTileStructure turns a column, row and level into the server
 * code, download URL and cache path. Download and caching come from the web base, except where the
 * overlay overrides them at level 6 and deeper to rescale tiles. GetProjectionTilesCount and
 * ReferencePoints both read m_currentLevel, so CurrentLevel must be set before either is queried.
 */
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

using SynoLix;

namespace GMapsApiMaps
{
    /// <summary>
    /// Trail map plugin; its virtual members are the hooks that the relief overlay below replaces.
    /// </summary>
    public class MapSourceTuristautakHuMapedit : MapSourcePluginWebBase, IMapSourcePlugin
    {
        /// <summary>
        /// Index into LevelNames and LevelResolutions, set through CurrentLevel; the tile count and
        /// the far reference point are derived from it.
        /// </summary>
        protected int m_currentLevel;
        public virtual string Name { get { return "Turistaút-térkép"; } }
        public string Description { get { return "http://www.turistautak.hu"; } }
        public string Group { get { return "www.turistautak.hu"; } }
        public string Copyright { get { return "turistautak.hu"; } }
        /// <summary>
        /// Null here, whereas the relief subclass returns an array holding this map's Name, which
        /// ties the overlay to it.
        /// </summary>
        public virtual string[] IsLayerOnMaps { get { return null; } }
        public virtual int MenuOrder { get { return 1; } }

        public bool Start()
        {
            return true;
        }

        public void Finish()
        {
        }

        public string MapProjection { get { return "Latitude/Longitude"; } }
        public string MapDatum { get { return "WGS84"; } }
        public string ProjectionParameters { get { return null; } }

        /// <summary>
        /// Anchors the map with two points: pixel (0,0) at 16°E 49°N, and the far corner of the
        /// whole tile grid at 24°E 45°N.
        /// </summary>
        public stReferencePoint[] ReferencePoints
        {
            get
            {
                stReferencePoint[] referencePoint = new stReferencePoint[2];
                referencePoint[0] = default(stReferencePoint);
                referencePoint[0].x = 0;
                referencePoint[0].y = 0;
                referencePoint[0].longitude = 16.0;
                referencePoint[0].latitude = 49.0;

                referencePoint[1] = default(stReferencePoint);
                int width;
                int height;
                bool fullGlobe;
                // The far corner moves with the level: level 0 has a 2 by 2 grid, so the point
                // lands at pixel (820, 600); level 3 has 16 by 16 tiles, giving (6560, 4800).
                GetProjectionTilesCount(out width, out height, out fullGlobe);
                referencePoint[1].x = width * TileSize.Width;
                referencePoint[1].y = height * TileSize.Height;
                referencePoint[1].longitude = 24.0;
                referencePoint[1].latitude = 45.0;
                return referencePoint;
            }
        }

        /// <summary>
        /// Nine levels; LevelNames and LevelResolutions are both indexed by CurrentLevel, so the
        /// two arrays must keep the same length.
        /// </summary>
        public virtual string[] LevelNames { get { return new string[] { "200km", "100km", "50km", "20km", "10km", "5km", "2km", "1km", "500m" }; } }
        public virtual float[] LevelResolutions { get { return new float[] { 737, 368, 184, 92, 46, 23, 11.52f, 5.76f, 2.88f }; } }
        public int CurrentLevel
        {
            get { return m_currentLevel; }
            set { m_currentLevel = value; }
        }

        protected virtual int GetRealLevel(int level)
        {
            return level + 7;
        }

        /// <summary>
        /// Tiles are not square; the reference points and the pixel extent multiply by width 410
        /// and height 300 separately.
        /// </summary>
        public SynoLix.Size TileSize { get { return new SynoLix.Size(410, 300); } }
        public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
        {
            int level = m_currentLevel;
            // The grid starts at 2 tiles a side and doubles with each level: level 0 gives 2 and
            // level 8 gives 512.
            width = 2 << level;
            height = 2 << level;
            fullGlobe = false;
        }

        public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
        {
            left = 0;
            top = 0;
            right = 0;
            bottom = 0;
        }

        #region Settings
        public Dictionary<string, object> Settings { get { return null; } set { } }
        #endregion

        /// <summary>
        /// Relative path; GenerateCacheFilename adds a subfolder for each level below it.
        /// </summary>
        public virtual string CacheFolder { get { return "turistautak" + Path.DirectorySeparatorChar + "mapedit" + Path.DirectorySeparatorChar; } }

        protected override stTileDownload GenerateTileStructure(int x, int y, int level)
        {
            stTileDownload tileItem = new stTileDownload();
            tileItem.X = x;
            tileItem.Y = y;
            tileItem.level = level;
            // The server code and the cache name are built independently, so the cache layout does
            // not follow the server's URL scheme.
            string code = GetMapTileCode(x, y, level);
            tileItem.downloadUrl = GetTileUrl(code);
            tileItem.cacheFilename = GenerateCacheFilename(x, y, level);
            return tileItem;
        }

        protected virtual string GetMapTileCode(int x, int y, int level)
        {
            // Each part is zero-padded to three digits: level 3, column 5, row 12 gives
            // "008x/005/012"; values above 999 print wider.
            return (1 << level).ToString("000") + "x/" + x.ToString("000") + "/" + y.ToString("000");
        }
        protected virtual string GetTileUrl(string code)
        {
            const string ServerBase = "http://www.turistautak.hu";
            string downloadUrl = ServerBase + @"/maps/mapedit/" + code + ".png";
            return downloadUrl;
        }
        protected virtual string GenerateCacheFilename(int x, int y, int level)
        {
            // Uses the plugin level and the raw column and row: level 3, column 5, row 12 ends in
            // 3/5_12.png below CacheFolder.
            string cacheFilename = CacheFolder + level + Path.DirectorySeparatorChar + x + "_" + y + ".png";
            return cacheFilename;
        }
    }

    /// <summary>
    /// Relief overlay with the same grid and tile code as the trail map; only the URL path, the
    /// cache folder and the bitmap handling from level 6 on differ.
    /// </summary>
    public class MapSourceTuristautakHuShading : MapSourceTuristautakHuMapedit
    {
        public override string Name { get { return "Turistaút-térkép shaded relief"; } }
        public override string[] IsLayerOnMaps { get { return new string[] { "Turistaút-térkép" }; } }
        public override int MenuOrder { get { return 2; } }

        protected override string GetTileUrl(string code)
        {
            const string ServerBase = "http://www.turistautak.hu";
            string downloadUrl = ServerBase + @"/maps/shading/" + code + ".png";
            return downloadUrl;
        }

        public override string CacheFolder { get { return "turistautak" + Path.DirectorySeparatorChar + "shading" + Path.DirectorySeparatorChar; } }

        /// <summary>
        /// From level 6 on, a bitmap from the base lookup is redrawn at one pixel wider and taller
        /// than TileSize (411 by 301), and the original is disposed. Below level 6, or when the
        /// base returns null, the base result passes through unchanged.
        /// </summary>
        public override Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback)
        {
            Bitmap bmp = base.GetTileBitmap(x, y, level, callback);
            if (level < 6)
                return bmp;
            if (bmp == null)
                return null;
            Bitmap shadingbmp = new Bitmap(bmp, TileSize.Width+1, TileSize.Height+1);
            bmp.Dispose();
            return shadingbmp;
        }

        /// <summary>
        /// Below level 6 this defers wholly to the base. From level 6 it downloads the tile itself,
        /// so the callback gets the same 411 by 301 rescaled bitmap that GetTileBitmap returns.
        /// </summary>
        protected override void GetTileBitmapBackground(stTileDownload tileItem)
        {
            if (tileItem.level < 6)
            {
                base.GetTileBitmapBackground(tileItem);
                return;
            }
            byte[] imgBytes = null;
            Bitmap bmp = DownloadImage(tileItem.downloadUrl, ref imgBytes);
            if (bmp == null)
                return;
            Bitmap shadingbmp = new Bitmap(bmp, TileSize.Width + 1, TileSize.Height + 1);
            bmp.Dispose();
            // Saving to the cache and invoking the callback both happen under a lock on this
            // plugin, so concurrent background downloads run these steps one at a time.
            lock (this)
            {
                try
                {
                    // The bytes that DownloadImage filled in are what gets cached, not the
                    // rescaled bitmap.
                    CachedFiles.SaveCacheFile(tileItem.cacheFilename, imgBytes);
                }
                catch
                {
                    // If the save fails, the rescaled bitmap is disposed before the exception is
                    // rethrown.
                    shadingbmp.Dispose();
                    throw;
                }
                // The callback takes the bitmap; when there is no callback it is disposed here
                // instead.
                if (tileItem.callback != null)
                    tileItem.callback(tileItem.X, tileItem.Y, tileItem.level, shadingbmp);
                else
                    shadingbmp.Dispose();
            }
        }
    }
     


}
