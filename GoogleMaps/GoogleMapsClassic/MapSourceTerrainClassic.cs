/*
 * Serves terrain tiles by reusing the satellite source's download and caching logic. It changes
 * only the name, the description, the menu position, the type id (3) passed into tile URL building
 * and the cache folder.
 */
using System.IO;
using System.Windows.Forms;
using SynoLix;
using System.Web;

namespace GoogleMapsClassic
{
    public class MapSourceTerrainClassic : MapSourceSatelliteClassic
    {
        public override string Name
        {
            get
            {
                return "Google terrain map";
            }
        }

        public override string Description
        {
            get
            {
                return "http://maps.google.com/ - Terrain map";
            }
        }

        public override int MenuOrder
        {
            get
            {
                return 4;
            }
        }

        protected override int MapTypeId
        {
            get
            {
                return 3;
            }
        }

        public override string CacheFolder
        {
            get
            {
                // Tiles go under "GoogleMaps/terrain/" (with the platform's separator), so terrain
                // and street caches never share files.
                return "GoogleMaps" + Path.DirectorySeparatorChar + "terrain" + Path.DirectorySeparatorChar;
            }
        }
        protected override SynoLix.MapSourcePluginWebBase.stTileDownload[] GetDownsampleTileStructures(int x, int y, int level)
        {
            // Returns null for every tile, so no downsampled structures are offered.
            return null;
        }


    }
}
