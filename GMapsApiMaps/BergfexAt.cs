/*
 * Supplies JPEG map tiles for a fixed rectangle of a Web Mercator tile grid at eight zoom levels.
 * GetRealLevel shifts the host-facing level number to the server zoom, so level 0 here is zoom 9
 * and level 7 is zoom 16. GetProjectionTilesCount and GetTilesCropFrame both read the level stored
 * through CurrentLevel, so that setter must be called before either of them. GenerateTileStructure
 * combines GetMapTileCode, GetTileUrl and GenerateCacheFilename into one download record.
 * GetTileUrl and CacheFolder are virtual, so a subclass can point at another tile set on the same
 * grid.
 */
using System.Collections.Generic;
using System.IO;
using SynoLix;

namespace GMapsApiMaps
{
    public class MapSourceBergfexCom : MapSourcePluginWebBase, IMapSourcePlugin
    {
        public virtual string Name {
            get {
                return "OEK";
            }
        }
        public string Description {
            get {
                return "http://www.bergfex.com/";
            }
        }
        public string Group {
            get {
                return "Bergfex";
            }
        }
        public virtual string Copyright {
            get {
                return "(c) 2008,2017 BEV, bergfex GmbH";
            }
        }
        /// <summary>
        /// Null marks this source as a base map rather than an overlay.
        /// </summary>
        public string[] IsLayerOnMaps {
            get {
                return null;
            }
        }
        public virtual int MenuOrder {
            get {
                return 1;
            }
        }
        public bool Start()
        {
            return true;
        }
        public void Finish()
        {
        }
        public string MapProjection {
            get {
                return "Mercator";
            }
        }
        public string MapDatum {
            get {
                return "WGS84";
            }
        }
        public string ProjectionParameters {
            get {
                return null;
            }
        }
        public stReferencePoint[] ReferencePoints {
            get {
                return null;
            }
        }
        /// <summary>
        /// Eight entries, one per plugin level 0 to 7. They must stay aligned with LevelResolutions
        /// and with the zoom 9 to 16 cases in GetTilesCropFrame.
        /// </summary>
        public string[] LevelNames {
            get {
                string[] names = { "1 : 1 000 000", "1 : 500 000", "1 : 250 000", "1 : 125 000", "1 : 60 000", "1 : 30 000", "1 : 15 000", "1 : 7 000" };
                return names;
            }
        }
        public float[] LevelResolutions {
            get {
                // Halves at each level, matching the doubling of the tile grid from one zoom to
                // the next.
                float[] resolutions = { 256, 128, 64, 32, 16, 8, 4, 2 };
                return resolutions;
            }
        }
        /// <summary>
        /// Plugin level, 0 to 7 for the tables above; it is shifted by GetRealLevel before it sizes
        /// the grid.
        /// </summary>
        protected int m_currentLevel;
        public int CurrentLevel {
            set {
                m_currentLevel = value;
            }
            get {
                return m_currentLevel;
            }
        }
        public Size TileSize {
            get {
                return new Size(256, 256);
            }
        }

        /// <summary>
        /// Reports the full grid size for the server zoom. For CurrentLevel 2 the real level is 11,
        /// so width and height are 1 &lt;&lt; 11 = 2048 tiles. fullGlobe is false here, unlike the
        /// whole-world sources, whose crop frames are all zeros.
        /// </summary>
        public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
        {
            int level = GetRealLevel(m_currentLevel);
            width = 1 << level;
            height = 1 << level;
            fullGlobe = false;
        }
        /// <summary>
        /// Returns tile-index bounds inside the 2^zoom grid for each server zoom from 9 to 16; from
        /// one zoom to the next the bounds roughly double along with the grid. Any other zoom takes
        /// the default branch, which spans the whole grid; for example, zoom 17 gives 0,0 to
        /// 131072,131072.
        /// </summary>
        public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
        {
            int level = GetRealLevel(m_currentLevel);
            switch (level)
            {
                case 9:
                    left = 269;
                    top = 175;
                    right = 281;
                    bottom = 182;
                    break;
                case 10:
                    left = 538;
                    top = 351;
                    right = 562;
                    bottom = 363;
                    break;
                case 11:
                    left = 1077;
                    top = 703;
                    right = 1123;
                    bottom = 726;
                    break;
                case 12:
                    left = 2154;
                    top = 1406;
                    right = 2245;
                    bottom = 1452;
                    break;
                case 13:
                    left = 4309;
                    top = 2812;
                    right = 4490;
                    bottom = 2904;
                    break;
                case 14:
                    left = 8618;
                    top = 5624;
                    right = 8981;
                    bottom = 5808;
                    break;
                case 15:
                    left = 17236;
                    top = 11248;
                    right = 17962;
                    bottom = 11616;
                    break;
                case 16:
                    left = 34472;
                    top = 22498;
                    right = 35924;
                    bottom = 23232;
                    break;
                default:
                    left = 0;
                    top = 0;
                    right = 1 << level;
                    bottom = 1 << level;
                    break;
            }
        }
        /// <summary>
        /// Maps a plugin level to the server zoom by adding 9. Grid sizing and the tile code go
        /// through this, while GenerateCacheFilename keeps the unshifted level.
        /// </summary>
        protected int GetRealLevel(int level)
        {
            return level + 9;
        }
        /// <summary>
        /// Returns null and drops any assigned value, so this source keeps no settings.
        /// </summary>
        public Dictionary<string, object> Settings {
            get {
                return null;
            }
            set {
            }
        }

        // Plugins need some place to save cached images
        public virtual string CacheFolder {
            // Relative path ending in a separator, so GenerateCacheFilename can append the level
            // directly; the OSM variant overrides it.
            get {
                return "bergfex" + Path.DirectorySeparatorChar + "oek" + Path.DirectorySeparatorChar;
            }
        }
        /// <summary>
        /// Builds the record for one tile: level stays the plugin level, the URL uses the shifted
        /// zoom, and the cache path uses the plugin level.
        /// </summary>
        protected override stTileDownload GenerateTileStructure(int x, int y, int level)
        {
            stTileDownload tile = new stTileDownload();
            tile.X = x;
            tile.Y = y;
            tile.level = level;
            string tilecode = GetMapTileCode(x, y, level);
            tile.downloadUrl = GetTileUrl(tilecode);
            tile.cacheFilename = GenerateCacheFilename(x, y, level);
            return tile;
        }

        /// <summary>
        /// Example: x 540, y 352, level 1 gives real level 10 and the code "10/540/352".
        /// </summary>
        protected string GetMapTileCode(int x, int y, int level)
        {
            level = GetRealLevel(level);
            return level.ToString() + "/" + x.ToString() + "/" + y.ToString();
        }

        /// <summary>
        /// Virtual so the OSM variant can swap only the path segment while reusing the same z/x/y
        /// code.
        /// </summary>
        protected virtual string GetTileUrl(string code)
        {
            return "http://maps.bergfex.at/oek/standard/" + code + ".jpg";
        }

        /// <summary>
        /// Joins CacheFolder, the plugin level and x_y. With '/' as separator, level 1, x 540, y
        /// 352 gives "bergfex/oek/1/540_352.png". CacheFolder is read virtually, so each subclass
        /// lands in its own folder.
        /// </summary>
        protected string GenerateCacheFilename(int x, int y, int level)
        {
            return this.CacheFolder + level.ToString() + Path.DirectorySeparatorChar + x.ToString() + "_" + y.ToString() + ".png";
        }
    }
}
