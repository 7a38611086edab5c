/*
 * Defines a whole-world Web Mercator tile source with 19 zoom levels, served as z/x/y PNG tiles.
 * CurrentLevel holds the zoom that GetProjectionTilesCount uses for the grid size.
 * GenerateTileStructure assembles each tile's URL and cache path from the x, y and level passed to
 * it. The name, level tables, tile code, URL and cache members are virtual, so a subclass can
 * change them while keeping this flow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SynoLix;
namespace GMapsApiMaps
{
    public class MapSourceOpenStreetMap : MapSourcePluginWebBase, IMapSourcePlugin
    {

        public virtual string Name {
            get {
                return "OpenStreetMap";
            }
        }
        public string Description {
            get {
                // Reads Name virtually, so a subclass's label appears after the fixed site
                // address.
                return "http://www.openstreetmap.org - " + this.Name;
            }
        }
        public string Group {
            get {
                return null;
            }
        }
        public string Copyright
        {
            get
            {
                return "Map data © OpenStreetMap contributors, CC-BY-SA";
            }
        }
        public string[] IsLayerOnMaps {
            get {
                return null;
            }
        }
        public virtual int MenuOrder
        {
            get { return 1; }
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
        /// Nineteen entries for levels 0 to 18, index-aligned with LevelResolutions.
        /// </summary>
        public virtual string[] LevelNames {
            get {
                string[] names = { "10000 km", "5000 km", "2000 km", "1000 km", "500 km", "200 km", "100 km", "50km", "25km", "20km", "10km", "5km",
                                   "2km", "1km", "500m", "250m", "200 m", "100 m", "50m"};
                return names;
            }
        }
        // per level
        public virtual float[] LevelResolutions {
            get {
                float[] resolutions = { 128 * 1024, 64 * 1024, 32 * 1024, 16 * 1024, 8 * 1024, 4 * 1024, 2 * 1024, 1024, 512, 256, 128, 64, 32, 16, 8, 4, 2,
                                        1, 0.5f};
                return resolutions;
            }
        }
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

        public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
        {
            // Level n gives 2^n tiles per side; level 18, for example, gives 262144.
            width = 1 << m_currentLevel;
            height = 1 << m_currentLevel;
            fullGlobe = true;
        }
        // unused due to count override
        public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
        {
            left = 0;
            top = 0;
            right = 0;
            bottom = 0;
        }
        // Plugins need some place to save cached images
        public virtual string CacheFolder {
            get {
                return "openstreetmap" + Path.DirectorySeparatorChar + "mapnik" + Path.DirectorySeparatorChar;
            }
        }
        /// <summary>
        /// Returns null and ignores assignments, so no settings are kept.
        /// </summary>
        public Dictionary<string, object> Settings {
            get {
                return null;
            }
            set {
            }
        }
        /// <summary>
        /// The level stored in the record, the URL and the cache path all use the same unshifted
        /// level.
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
        /// x 1, y 3, level 2 gives "2/1/3".
        /// </summary>
        protected virtual string GetMapTileCode(int x, int y, int level)
        {
            return level.ToString() + "/" + x.ToString() + "/" + y.ToString();
        }

        protected virtual string GetTileUrl(string code)
        {
            // Random.Next(0, 3) returns 0, 1 or 2, so the host letter is a, b or c, picked anew on
            // each call. The same tile can get a different host on each call, while its cache path
            // does not depend on the host.
            Random rnd = new Random();
            string server = "http://" + (char)('a' + rnd.Next(0, 3)) + ".tile.openstreetmap.org";
            string url = server + "/" + code + ".png";
            return  url;
        }

        protected virtual string GenerateCacheFilename(int x, int y, int level)
        {
            // Level 2, x 1, y 3 gives "openstreetmap/mapnik/2/1_3.png" with '/' as separator.
            return this.CacheFolder + level.ToString() + Path.DirectorySeparatorChar + x.ToString() + "_" + y.ToString() + ".png";
        }
    }
}
