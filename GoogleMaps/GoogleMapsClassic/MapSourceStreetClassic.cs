/*
 * Serves street map tiles by reusing the satellite source's download and caching logic. It changes
 * only the name, the description, the menu position, the type id (0) passed into tile URL building
 * and the cache folder.
 */
using System.IO;
using System.Windows.Forms;
using SynoLix;
using System.Web;

namespace GoogleMapsClassic
{
    public class MapSourceStreetClassic : MapSourceSatelliteClassic
    {
        public override string Name
        {
            get
            {
                return "Google street map";
            }
        }

        public override string Description
        {
            get
            {
                return "http://maps.google.com/ - Street map";
            }
        }

        public override int MenuOrder
        {
            get
            {
                return 3;
            }
        }

        protected override int MapTypeId
        {
            get
            {
                return 0;
            }
        }

        public override string CacheFolder
        {
            get
            {
                // Tiles go under "GoogleMaps/street/" (with the platform's separator), which keeps
                // them apart from the other map types.
                return "GoogleMaps" + Path.DirectorySeparatorChar + "street" + Path.DirectorySeparatorChar;
            }
        }
        
        protected override SynoLix.MapSourcePluginWebBase.stTileDownload[] GetDownsampleTileStructures(int x, int y, int level)
        {
            // Returns null for every tile, so no downsampled structures are offered.
            return null;
        }

    }

}
