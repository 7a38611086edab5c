/*
 * Describes a fixed rectangular window of a Web Mercator tile pyramid as a 15-level map source for
 * the host application. The constructor works out, for each level, the window's tile offset and
 * tile count in the global grid. ReferencePoints and GetProjectionTilesCount read those values for
 * whichever level CurrentLevel last selected. When a tile is requested, GenerateTileStructure adds
 * the offset back to the window-relative tile, flips the row to a bottom-origin code, picks a
 * raster layer by level, and builds the download URL and the local cache path.
 */
using System;
using System.Collections.Generic;
using SynoLix;
using System.IO;

namespace SigpacMaps
{
    public class SigpacMapSource_KmlTiles : MapSourcePluginWebBase, IMapSourcePlugin
    {
        /// <summary>
        /// Per-level arrays, indexed by level, all sized to LevelResolutions.Length (15).
        /// </summary>
        private int[] x_offset;
        private int[] y_offset;
        private int[] x_count;
        private int[] y_count;
        protected int m_currentLevel;
        public SigpacMapSource_KmlTiles()
        {
            x_count = new int[LevelResolutions.Length];
            y_count = new int[LevelResolutions.Length];
            x_offset = new int[LevelResolutions.Length];
            y_offset = new int[LevelResolutions.Length];
            for (int i = 0; i < LevelResolutions.Length; ++i)
            { 
                // Scales the level-6 window (columns 916–1056, rows 744–864) by 2^(i-6). For
                // example, at i=0 res is 1/64, so x_offset=floor(14.31)=14 and
                // x_count=ceil(16.5)-14=3; y_offset=11 and y_count=ceil(13.5)-11=3. Floor and ceil
                // make the window cover the whole area.
                double res = (1 << i) / 64.0;
                x_offset[i] = (int)Math.Floor(916 * res);
                y_offset[i] = (int)Math.Floor(744 * res);
                x_count[i] = ((int)Math.Ceiling(1056 * res)) - x_offset[i];
                y_count[i] = ((int)Math.Ceiling(864 * res)) - y_offset[i];
            }
        }
        #region IMapSourcePlugin Members

        public string Name { get { return "SigPac Topografico maps"; } }

        public String Description 
        {
            get { return "http://sigpac.mapa.es/fega/visor/"; }
        }

        public string Group { get { return null; } }

        public string Copyright { get { return "(c) Sistema de Información Geográfica de Identificación de Parcelas Agrarias"; } }

        public string[] IsLayerOnMaps
        {
            get { return null; }
        }

        public int MenuOrder { get { return 1; } }

        public bool Start() { return true; }

        public void Finish() {}

        public string MapProjection { get { return "Mercator"; } }

        public string MapDatum { get { return "WGS84"; } }

        public string ProjectionParameters { get { return null; } }

        public stReferencePoint[] ReferencePoints
        {
            get
            {
                // The grid at this level has 32<<level columns across 360 degrees, so at level 0
                // each tile spans 11.25 degrees. The top-left corner is then 14*11.25-180 = -22.5
                // longitude and a linear y of 180-11*11.25 = 56.25.
                double res = 360.0 / (32 << (m_currentLevel));
                stReferencePoint[] res_points = new stReferencePoint[2];
                res_points[0] = new stReferencePoint();
                res_points[0].x = 0;
                res_points[0].y = 0;
                res_points[0].longitude = x_offset[m_currentLevel] * res - 180.0;
                res_points[0].latitude = 180.0 - y_offset[m_currentLevel] * res;
                res_points[0].latitude = MercatorCorrection(res_points[0].latitude);
                res_points[1] = new stReferencePoint();
                bool full;
                // Tile counts give the bottom-right corner in tiles; they are turned into pixels
                // only after the coordinates are computed. At level 0 this gives (14+3)*11.25-180
                // = 11.25 longitude and a linear y of 22.5.
                GetProjectionTilesCount(out res_points[1].x, out res_points[1].y, out full);
                res_points[1].longitude = (x_offset[m_currentLevel] + res_points[1].x) * res - 180.0;
                res_points[1].latitude = 180.0 - (y_offset[m_currentLevel] + res_points[1].y) * res;
                res_points[1].latitude = MercatorCorrection(res_points[1].latitude);
                res_points[1].x *= TileSize.Width;
                res_points[1].y *= TileSize.Height;
                return res_points;
            }
        }

        /// <summary>
        /// Turns a linear Mercator y, scaled so the full map spans ±180, into a true latitude with
        /// the Gudermannian function. For example, 56.25 becomes about 48.9 degrees, and 180
        /// becomes about 85.05 degrees.
        /// </summary>
        private double MercatorCorrection(double latitude)
        {
            return Math.Atan(Math.Sinh(latitude / 180.0 * Math.PI)) / Math.PI * 180.0;
        }

        public string[] LevelNames
        {
            get
            {
                string[] res =
                {
                    "sigpac /2",
                    "sigpac",
                    "1:2 000 000 /4",
                    "1:2 000 000 /2",
                    "1:2 000 000",
                    "1:2 000 000 x2",
                    "?",
                    "1:200 000 /2",
                    "1:200 000",
                    "1:50 000 /2",
                    "1:50 000",
                    "?",
                    "Ortofotos 1",
                    "Ortofotos 0.5",
                    "Ortofotos 0.25"
                };
                return res;
            }
        }

        public float[] LevelResolutions
        {
            get { return new float[] { 4096, 2048, 1024, 512, 256, 128, 64, 32, 16, 8, 4, 2, 1, .5f, .25f }; }
        }

        /// <summary>
        /// The setter does no range check. A value outside 0..14 makes ReferencePoints,
        /// GetProjectionTilesCount and tile generation throw IndexOutOfRangeException.
        /// </summary>
        public int CurrentLevel
        {
            get { return m_currentLevel; }
            set 
            { 
                m_currentLevel = value;
            }
        }

        public Size TileSize { get { return new Size(256, 256); } }

        public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
        {
            width = x_count[m_currentLevel];
            height = y_count[m_currentLevel];
            fullGlobe = false;
        }

        public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
        {
            left = 0;
            top = 0;
            right = 0;
            bottom = 0;
        }

        #endregion 

        #region MapSourcePluginWebBase implementation

        public string CacheFolder
        {
            get
            {
                return "SigpacMaps" + Path.DirectorySeparatorChar;
            }
        }

        protected override MapSourcePluginWebBase.stTileDownload GenerateTileStructure(int x, int y, int level)
        {
            MapSourcePluginWebBase.stTileDownload tile = new MapSourcePluginWebBase.stTileDownload();
            tile.X = x;
            tile.Y = y;
            tile.level = level;
            // The incoming x and y are relative to the window. The offset makes them global for
            // the server code, while the cache name keeps the relative values.
            string code = GetMapTileCode(x + x_offset[level], y + y_offset[level], level);
            tile.downloadUrl = GetTileUrl(code, level);
            tile.cacheFilename = GenerateCacheFilename(x, y, level);
            return tile;
        }
        
        /// <summary>
        /// Converts a top-origin row into a bottom-origin row in a grid of 2^(level+5) rows. For
        /// example, level 0 and global tile (14,11) gives 32-11-1 = 20, so the code is "5.14.20".
        /// </summary>
        protected string GetMapTileCode(int x, int y, int level)
        {
            y = (1 << (5 + level)) - y - 1;
            return (level + 5) + "." + x + "." + y;
        }

        protected string GetTileUrl(string code, int level)
        {
            string host = "http://sigpac.magrama.es";
            string kind = string.Empty;
            // Level ranges pick the layer: 0–1, 2–6, 7–8, 9–10 and 11–15. A level of 16 or more
            // leaves kind empty.
            if (level < 2)
            {
                kind = "mtnsigpac";
            }
            if (level >= 2 && level < 7)
            {
                kind = "mtn2000";
            }
            if (level >= 7 && level < 9)
            {
                kind = "mtn200";
            }
            if (level >= 9 && level < 11)
            {
                kind = "mtn25";
            }
            if (level >= 11 && level < 16)
            {
                kind = "ortofotos";
            }
            string url = host + "/sdg/raster/" + kind + "@3857/" + code + ".img";
            return url;
        }

        protected string GenerateCacheFilename(int x, int y, int level)
        {
            // The path is relative to the host's cache root, laid out as folder, then level
            // subfolder, then x_y.jpg. For example, level 3 and tile (2,5) gives
            // SigpacMaps/3/2_5.jpg on a forward-slash system.
            string res = CacheFolder + level + Path.DirectorySeparatorChar + x + "_" + y + ".jpg";
            return res;
        }
        #endregion

        /// <summary>
        /// Exposes no settings, and anything assigned is discarded.
        /// </summary>
        public Dictionary<string,object> Settings
        {
            get { return null; }
            set { }
        }

    }
}
