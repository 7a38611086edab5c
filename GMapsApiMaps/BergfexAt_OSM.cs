/*
 * Reuses the whole Bergfex grid, level tables and crop frame. It changes only the label, menu
 * position, credit, tile path segment and cache folder, so its tiles don't mix with the base
 * source's.
 */
using System.IO;
namespace GMapsApiMaps
{
    public class MapSourceBergfexComOsm : MapSourceBergfexCom
    {
        public override string Name {
            get {
                return "OSM";
            }
        }
        public override int MenuOrder
        {
            get { return 2; }
        }
        public override string Copyright
        {
            get
            {
                return "(c) 2008,2017 bergfex GmbH, Map data copyright OpenStreetMap contributors, CC-BY-SA";
            }
        }
        protected override string GetTileUrl(string code)
        {
            return "http://maps.bergfex.at/osm/standard/" + code + ".jpg";
        }
        public override string CacheFolder
        {
            get
            {
                return "bergfex" + Path.DirectorySeparatorChar + "osm" + Path.DirectorySeparatorChar;
            }
        }
    }
}
