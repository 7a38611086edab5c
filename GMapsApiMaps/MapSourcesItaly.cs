/*
 * Defines two tile sources for one service that share a transverse Mercator geometry centred on
 * 9°E. An abstract base holds the level scheme, tile grid, reference points and tile code. A
 * street map and a satellite layer supply only their URL, cache naming and descriptive members.
 * GenerateTileStructure calls the abstract GetTileUrl and GenerateCacheFilename, so each subclass
 * picks its server path and file extension while the tile code stays shared. The street map offers
 * fewer levels than the satellite layer by truncating the shared level arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Text.RegularExpressions;

using SynoLix;

namespace GMapsApiMaps
{
    /// <summary>
    /// Shared base; it is abstract because the URL and cache naming are left to the subclasses.
    /// </summary>
    public abstract class TuttoCittaItBase : MapSourcePluginWebBase
    {
        /// <summary>
        /// Read by ReferencePoints and GetProjectionTilesCount, so it must be set through
        /// CurrentLevel before they are used.
        /// </summary>
        protected int m_currentLevel;
        protected abstract string GetTileUrl(string code);
        protected abstract string GenerateCacheFilename(int x, int y, int level);

        public string Description { get { return @"http://www.tuttocitta.it/"; } }

        public string Group { get { return @"TuttoCitta.it"; } }

        public string MapProjection { get { return "transverse mercator ellipsoid"; } }
        public string MapDatum { get { return "WGS84"; } }
        public string ProjectionParameters
        {
            get
            {
                // Only the central meridian is set; the other parameters keep the defaults of a
                // new stParameters, and the result is passed on as text.
                TransverseMercatorProjection.stParameters param = new TransverseMercatorProjection.stParameters();
                param.CentralMeridian = 9.0;
                return param.ToString();
            }
        }

        /// <summary>
        /// Three known points whose pixel coordinates are recorded at a fixed level (12 for the
        /// first two, 13 for the third) and scaled by powers of two to the current level.
        /// </summary>
        public stReferencePoint[] ReferencePoints
        {
            get
            {
                stReferencePoint[] referencePoint = new stReferencePoint[3];
                referencePoint[0] = default(stReferencePoint);
                referencePoint[0].x = 1884941;
                referencePoint[0].y = 2700160;
                referencePoint[0].longitude = 7.723951;
                referencePoint[0].latitude = 45.095133;
                if (m_currentLevel <= 12)
                {
                    // Example: at level 10 both coordinates are divided by 1 << 2 = 4, so y
                    // becomes 675040; at level 14 they are multiplied by 4 instead.
                    referencePoint[0].x /= 1 << (12 - m_currentLevel);
                    referencePoint[0].y /= 1 << (12 - m_currentLevel);
                }
                else
                {
                    referencePoint[0].x *= 1 << (m_currentLevel - 12);
                    referencePoint[0].y *= 1 << (m_currentLevel - 12);
                }
                referencePoint[1] = default(stReferencePoint);
                referencePoint[1].x = 2696378;
                referencePoint[1].y = 3152336;
                referencePoint[1].longitude = 18.508685;
                referencePoint[1].latitude = 40.137723;
                if (m_currentLevel <= 12)
                {
                    referencePoint[1].x /= 1 << (12 - m_currentLevel);
                    referencePoint[1].y /= 1 << (12 - m_currentLevel);
                }
                else
                {
                    referencePoint[1].x *= 1 << (m_currentLevel - 12);
                    referencePoint[1].y *= 1 << (m_currentLevel - 12);
                }
                referencePoint[2] = default(stReferencePoint);
                referencePoint[2].x = 3867082;
                referencePoint[2].y = 6595631;
                referencePoint[2].longitude = 8.470251;
                referencePoint[2].latitude = 39.057463;
                // The third point pivots on 13, so at level 12 it is halved while the first two
                // keep their recorded values.
                if (m_currentLevel <= 13)
                {
                    referencePoint[2].x /= 1 << (13 - m_currentLevel);
                    referencePoint[2].y /= 1 << (13 - m_currentLevel);
                }
                else
                {
                    referencePoint[2].x *= 1 << (m_currentLevel - 13);
                    referencePoint[2].y *= 1 << (m_currentLevel - 13);
                }
                return referencePoint;
            }
        }

        public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
        {
            // Four tiles a side at level 0, doubling with each level: level 12 gives 16384.
            width = 4 << m_currentLevel;
            height = 4 << m_currentLevel;
            fullGlobe = false;
        }

        /// <summary>
        /// Fifteen scale names, matched by index to LevelResolutions; the resolutions roughly halve
        /// at each step.
        /// </summary>
        public virtual string[] LevelNames { get { return new string[] { "1 : 8 000 000", "1 : 4 000 000", "1 : 2 000 000", "1 : 1 000 000", "1 : 500 000", "1 : 250 000", "1 : 125 000", "1: 60 000", "1 : 30 000", "1 : 15 000", "1 : 10 000", "1 : 5 000", "1 : 2 000", "1 : 1 000", " 1 : 500" }; } }
        public virtual float[] LevelResolutions { get { return new float[] { 4552.0f, 2276.0f, 1138.0f, 569.0f, 284.0f, 142.5f, 71.3f, 35.7f, 17.9f, 8.9f, 4.46f, 2.23f, 1.12f, 0.56f, 0.28f }; } }
        public int CurrentLevel
        {
            get { return m_currentLevel; }
            set { m_currentLevel = value; }
        }

        public SynoLix.Size TileSize { get { return new SynoLix.Size(256, 256); } }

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
        /// Combines the shared tile code with the subclass's URL; the cache path is built from the
        /// raw indices rather than the code.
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

        protected virtual string GetMapTileCode(int x, int y, int level)
        {
            // The server level counts down from 16 as the plugin level rises: level 3, column 5,
            // row 7 gives "13/5/13_5_7".
            return (16 - level) + "/" + x + "/" + (16 - level) + "_" + x + "_" + y;
        }
    }

    /// <summary>
    /// Street map plugin: the shared base plus its own name, start and finish hooks, and cache
    /// members.
    /// </summary>
    public class TuttoCittaItMap : TuttoCittaItBase, IMapSourcePlugin
    {
        public string Name { get { return @"Mappa"; } }
        public string Copyright { get { return "(c) 2011 Navteq XLimage(r), TuttoCitta.it"; } }
        public string[] IsLayerOnMaps { get { return null; } }
        public int MenuOrder { get { return 1; } }

        /// <summary>
        /// Needs no setup and reports success.
        /// </summary>
        public bool Start()
        {
            return true;
        }

        public void Finish()
        {
        }

        /// <summary>
        /// Keeps only the first 13 entries, dropping the two finest scales (1 : 1 000 and 1 : 500).
        /// Each get resizes a new array from the base getter, so nothing shared is changed.
        /// </summary>
        public override string[] LevelNames { get { var names = base.LevelNames; Array.Resize(ref names, 13); return names; } }
        public override float[] LevelResolutions { get { var resolutions= base.LevelResolutions; Array.Resize(ref resolutions, 13); return resolutions; } }

        /// <summary>
        /// Separate folders for the street and satellite layers keep their tiles from overwriting
        /// each other.
        /// </summary>
        public string CacheFolder { get { return "tuttocitta" + Path.DirectorySeparatorChar + "mappa" + Path.DirectorySeparatorChar; } }
        protected override string GetTileUrl(string code)
        {
            // Puts the shared tile code into the raster path, followed by a .png suffix and fixed
            // query parameters.
            return "http://d3gh5rqnxraitr.cloudfront.net/256/RST/" + code + ".png?utm=32&sito=TC_WEB&v=1&lg=1";
        }
        protected override string GenerateCacheFilename(int x, int y, int level)
        {
            // The cache name uses the plugin level and the raw column and row, with the .png
            // extension of the download.
            string cacheFilename = CacheFolder + level + Path.DirectorySeparatorChar + x + "_" + y + ".png";
            return cacheFilename;
        }
    }

    /// <summary>
    /// Satellite plugin; unlike the street map, it keeps all 15 base levels.
    /// </summary>
    public class TuttoCittaItSat : TuttoCittaItBase, IMapSourcePlugin
    {
        public string Name { get { return @"Satellite"; } }
        public string Copyright { get { return "(c) e-GEOS XLimage(r), TuttoCitta.it"; } }
        public string[] IsLayerOnMaps { get { return null; } }

        public int MenuOrder { get { return 2; } }

        public bool Start()
        {
            return true;
        }

        public void Finish()
        {
        }

        public string CacheFolder { get { return "tuttocitta" + Path.DirectorySeparatorChar + "foto" + Path.DirectorySeparatorChar; } }
        protected override string GetTileUrl(string code)
        {
            // Satellite path with a .jpg suffix; the tile code is the same one the street map
            // uses.
            return "http://d3gh5rqnxraitr.cloudfront.net/256/SAT/" + code + ".jpg?utm=32&sito=TC_WEB&v=1&lg=1";
        }
        protected override string GenerateCacheFilename(int x, int y, int level)
        {
            // .jpg extension, matching the satellite download.
            string cacheFilename = CacheFolder + level + Path.DirectorySeparatorChar + x + "_" + y + ".jpg";
            return cacheFilename;
        }
    }
}
