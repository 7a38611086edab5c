/*
 * Provides a family of WMTS tile sources from one web service, one class per layer, each set apart
 * by the layer id, style, image format or server URL its constructor sets. Start fetches the
 * service's layer catalogue as JSON once and keeps it in a static dictionary shared by every
 * instance. It then copies the URL, first style and format of the instance's own layer into that
 * instance's fields. GenerateTileStructure builds GetTile request URLs from those fields, so Start
 * must run before tiles are requested for the catalogue values to apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SynoLix;

namespace GMapsApiMaps
{
    public class GeoportailGouvFr : MapSourcePluginWebBase, IMapSourcePlugin
    {
        /// <summary>
        /// One catalogue entry: service URL, layer id, every style listed for it, and the raw image
        /// format string.
        /// </summary>
        protected struct stMapData
        {
            public string url;
            public string layer;
            public string[] style;
            public string imgformat;
        }

        /// <summary>
        /// Static, so one failed catalogue fetch affects all instances: later Start calls return
        /// false before downloading, unless the offline check returns first.
        /// </summary>
        static bool badWebResponse = false;
        /// <summary>
        /// Static catalogue keyed by layer id, filled by the first Start that gets a JSON array.
        /// Once it is set, later Start calls skip the download.
        /// </summary>
        static Dictionary<string, stMapData> parsed;
        /// <summary>
        /// Defaults used when Start does not take values from the catalogue. Subclass constructors
        /// overwrite them, and Start overwrites ServerUrl, Style and ImgFormat again when the layer
        /// is listed. ImgFormat keeps its slash encoded as %2F because it is pasted into a query
        /// string.
        /// </summary>
        protected string Layer = "ORTHOIMAGERY.ORTHOPHOTOS";
        protected string ImgFormat = "image%2Fjpeg";
        protected string Style = "normal";
        protected string ServerUrl = "https://wxs.ign.fr/YOUR_API_KEY/geoportail/wmts";

        public virtual string Name {
            get {
                return "Photographies aériennes";
            }
        }
        public string Description {
            get {
                return "http://geoportail.gouv.fr/";
            }
        }
        public string Group {
            get {
                return "Geoportail.Gouv.Fr";
            }
        }
        public string Copyright
        {
            get
            {
                return "Maps © geoportail.gouv.fr";
            }
        }
        // empty or null for base map
        public virtual string[] IsLayerOnMaps {
            get {
                return null; //show on any existing
            }
        }
        public virtual int MenuOrder
        {
            get { return 1; }
        }

        // Plugins are called once on start of application
        public bool Start()
        {
            // Offline returns true before any download, leaving the constructor values in place.
            if (Network.Offline)
                return true;

            // A previous failure by any instance ends here without a retry.
            if (badWebResponse)
                return false;

            // Only the first successful caller downloads; later instances go straight to the layer
            // lookup.
            if (parsed == null)
            {
                // The home page serves only as a reachability check; its content is used only to
                // test that it is non-empty.
                string source = Network.DownloadHtml("https://www.geoportail.gouv.fr", null);
                if (String.IsNullOrEmpty(source))
                {
                    badWebResponse = true;
                    return false;
                }
                // Requests all catalogue entries in menu order. An empty reply, or JSON whose top
                // level isn't an array, marks the service as bad.
                string url = "https://www.geoportail.gouv.fr/wp-json/wp/v2/custom_layer?filter[posts_per_page]=-1&filter[order]=ASC&filter[orderby]=menu_order";
                string json = Network.DownloadHtml(url, null, new string[] { "application/json" }, null);
                if (String.IsNullOrEmpty(json))
                {
                    badWebResponse = true;
                    return false;
                }
                JArray jarr = JsonConvert.DeserializeObject(json) as JArray;
                if (jarr == null)
                {
                    badWebResponse = true;
                    return false;
                }
                // Created only after the reply parsed as an array, so parsed stays null after the
                // failures above.
                parsed = new Dictionary<string, stMapData>();
                foreach (JObject apiData in jarr)
                {
                    string id = apiData["custom_meta"].Value<string>("name");
                    string protocol = apiData["custom_meta"].Value<string>("protocol");
                    // Keeps only WMTS entries on the PM tile matrix set, the set named in every
                    // GetTile URL. For a duplicate name the first entry wins.
                    if (protocol != "WMTS") continue;
                    string tilematrixset = apiData["custom_meta"].Value<string>("tile_matrix_set");
                    if (tilematrixset != "PM") continue;
                    if (parsed.ContainsKey(id)) continue;

                    stMapData details = new stMapData();
                    details.url = apiData["custom_meta"].Value<string>("url_layer");
                    details.layer = id;
                    List<string> styles = new List<string>();
                    // Each element of styles is read as an array and flattened, so styles
                    // [["normal"],["x"]] yields {"normal","x"} in that order.
                    foreach (JArray styleData in apiData["custom_meta"]["styles"].Values<object>())
                    {
                        styles.AddRange(styleData.Values<string>());
                    }
                    details.style = styles.ToArray();
                    // Stored as given, for example "image/png"; the slash is encoded only when the
                    // value is copied into ImgFormat.
                    details.imgformat = apiData["custom_meta"].Value<string>("format");
                    parsed.Add(id, details);
                }
            }
            // take default for our group
            if (parsed.ContainsKey(Layer))
            {
                // Replaces any ServerUrl, Style or ImgFormat a subclass constructor set with the
                // catalogue values, using the first listed style. For example, format "image/png"
                // becomes "image%2Fpng".
                ServerUrl = parsed[Layer].url;
                Style = parsed[Layer].style[0];
                ImgFormat = parsed[Layer].imgformat.Replace("/", "%2F");
                return true;
            }
            // Reached when the catalogue lacks this Layer: the constructor values stay, but Start
            // reports failure.
            return false;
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
        /// Twenty names for levels 0 to 19, aligned index for index with LevelResolutions.
        /// </summary>
        public string[] LevelNames {
            get {
                string[] names = { "10000 km", "5000 km", "2000 km", "1000 km", "500 km", "200 km", "100 km", "50km", "25km", "20km", "10km", "5km",
                                   "2km", "1km", "500m", "250m", "200 m", "100 m", "50m", "20m" };
                return names;
            }
        }
        // per level
        public float[] LevelResolutions {
            // Halves from 131072 at level 0 to 0.25 at level 19.
            get {
                float[] resolutions = { 128 * 1024, 64 * 1024, 32 * 1024, 16 * 1024, 8 * 1024, 4 * 1024, 2 * 1024, 1024, 512, 256, 128, 64, 32, 16, 8,
                                        4, 2, 1, 0.5f, 0.25f};
                return resolutions;
            }
        }
        /// <summary>
        /// Used directly as the WMTS zoom, with no shift.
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
        /// Whole-world grid where level n has 2^n tiles per side; level 10, for example, gives 1024
        /// by 1024.
        /// </summary>
        public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
        {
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
        public string CacheFolder {
            // Includes Layer, so each subclass caches into its own folder, e.g.
            // "GeoportailGouvFr/ELEVATION.SLOPES/" with '/' as separator.
            get {
                return "GeoportailGouvFr" + Path.DirectorySeparatorChar + Layer + Path.DirectorySeparatorChar;
            }
        }
        /// <summary>
        /// The URL depends on ServerUrl, Style and ImgFormat as they stand at call time, that is,
        /// after Start has or hasn't replaced them.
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
        /// Produces the WMTS key-value part, with x as the column and y as the row; level 5, x 16,
        /// y 11 gives "TileMatrix=5&amp;TileCol=16&amp;TileRow=11".
        /// </summary>
        protected string GetMapTileCode(int x, int y, int level)
        {
            return "TileMatrix=" + level + "&TileCol=" + x + "&TileRow=" + y;
        }
        /// <summary>
        /// Appends "?" and a KVP GetTile request on the PM matrix set directly to ServerUrl, then
        /// adds the tile code after a final "&amp;".
        /// </summary>
        protected virtual string GetTileUrl(string code)
        {
            string tilePath = ServerUrl + "?layer=" + Layer + "&style=" + Style + "&tilematrixset=PM" +
                                 "&Service=WMTS&Request=GetTile&Version=1.0.0&Format=" + ImgFormat + "&" + code;
            return tilePath;
        }
        protected string GenerateCacheFilename(int x, int y, int level)
        {
            // Stores the file as level/x_y under the layer's folder, e.g. ".../5/16_11.jpg" for
            // level 5, x 16, y 11.
            return this.CacheFolder + level.ToString() + Path.DirectorySeparatorChar + x.ToString() + "_" + y.ToString() + ".jpg";
        }
    }
    public class GeoportailGouvFr2 : GeoportailGouvFr
    {
        /// <summary>
        /// Constructors like this run after the base field initializers, so the values they set
        /// replace the defaults before Start runs on the instance.
        /// </summary>
        public GeoportailGouvFr2()
        {
            Layer = "GEOGRAPHICALGRIDSYSTEMS.MAPS.SCAN-EXPRESS.STANDARD";
        }

        public override string Name {
            get {
                return "Carte IGN";
            }
        }
        public override int MenuOrder
        {
            get { return 2; }
        }
    }

    public class GeoportailGouvFr3 : GeoportailGouvFr
    {
        public GeoportailGouvFr3()
        {
            // Also sets Style and ImgFormat; those are the values requests use when Start returns
            // early offline or doesn't find the layer.
            Layer = "CADASTRALPARCELS.PARCELS";
            Style = "bdparcellaire";
            ImgFormat = "image%2Fpng";
        }

        public override string Name {
            get {
                return "Parcelles cadastrales";
            }
        }
        public override int MenuOrder
        {
            get { return 3; }
        }
        /// <summary>
        /// A non-null list marks this source as an overlay. Its single entry is built from Group,
        /// giving "Geoportail.Gouv.Fr|*".
        /// </summary>
        public override string[] IsLayerOnMaps
        {
            get { return new string[] { Group + "|*"}; }
        }
    }

    public class GeoportailGouvFr4 : GeoportailGouvFr
    {
        public GeoportailGouvFr4()
        {
            Layer = "GEOGRAPHICALGRIDSYSTEMS.PLANIGN";
        }

        public override string Name
        {
            get
            {
               return "Plan IGN";
            }
        }
        public override int MenuOrder
        {
            get { return 4; }
        }
    }

    public class GeoportailGouvFr5 : GeoportailGouvFr
    {
        public GeoportailGouvFr5()
        {
            Layer = "GEOGRAPHICALGRIDSYSTEMS.MAPS.SCAN25TOUR";
        }

        public override string Name
        {
            get
            {
                return "Carte topographique IGN";
            }
        }
        public override int MenuOrder
        {
            get { return 5; }
        }
    }

    public class GeoportailGouvFr6 : GeoportailGouvFr
    {
        public GeoportailGouvFr6()
        {
            Layer = "GEOGRAPHICALGRIDSYSTEMS.MAPS";
        }

        public override string Name
        {
            get
            {
                return "Cartes IGN classiques";
            }
        }
        public override int MenuOrder
        {
            get { return 6; }
        }
    }

    public class GeoportailGouvFr7 : GeoportailGouvFr
    {
        public GeoportailGouvFr7()
        {
            Layer = "GEOGRAPHICALGRIDSYSTEMS.MAPS.SCAN-EXPRESS.NIVEAUXGRIS";
            ImgFormat = "image%2Fpng";
        }

        public override string Name
        {
            get
            {
                return "Carte IGN (niveaux de gris)";
            }
        }
        public override int MenuOrder
        {
            get { return 7; }
        }
    }

    public class GeoportailGouvFr8 : GeoportailGouvFr
    {
        public GeoportailGouvFr8()
        {
            Layer = "GEOGRAPHICALGRIDSYSTEMS.FRANCERASTER";
        }

        public override string Name
        {
            get
            {
                return "Carte France Raster ®";
            }
        }

        public override int MenuOrder
        {
            get { return 8; }
        }
    }

    public class GeoportailGouvFr9 : GeoportailGouvFr
    {
        public GeoportailGouvFr9()
        {
            Layer = "ELEVATION.SLOPES";
        }

        public override string Name
        {
            get
            {
                return "Carte du relief";
            }
        }

        public override int MenuOrder
        {
            get { return 9; }
        }
    }

    public class GeoportailGouvFr10 : GeoportailGouvFr
    {
        public GeoportailGouvFr10()
        {
            Layer = "GEOGRAPHICALGRIDSYSTEMS.MAPS.SCAN50.1950";
        }

        public override string Name
        {
            get
            {
                return "Cartes 1950";
            }
        }

        public override int MenuOrder
        {
            get { return 10; }
        }
    }

    public class GeoportailGouvFr11 : GeoportailGouvFr
    {
        public GeoportailGouvFr11()
        {
            Layer = "ORTHOIMAGERY.ORTHOPHOTOS.1950-1965";
            // Style and PNG format here apply only while Start hasn't replaced them from the
            // catalogue.
            Style = "BDORTHOHISTORIQUE";
            ImgFormat = "image%2Fpng";
        }

        public override string Name
        {
            get
            {
                return "Photographies aériennes 1950-1965";
            }
        }

        public override int MenuOrder
        {
            get { return 11; }
        }
    }

    public class GeoportailGouvFr12 : GeoportailGouvFr
    {
        public GeoportailGouvFr12()
        {
            Layer = "GEOGRAPHICALGRIDSYSTEMS.CASSINI";
        }

        public override string Name
        {
            get
            {
                return "Carte de Cassini";
            }
        }

        public override int MenuOrder
        {
            get { return 12; }
        }
    }

    public class GeoportailGouvFr13 : GeoportailGouvFr
    {
        public GeoportailGouvFr13()
        {
            Layer = "GEOGRAPHICALGRIDSYSTEMS.ETATMAJOR40";
        }

        public override string Name
        {
            get
            {
                return "Carte de l’état-major (1820-1866)";
            }
        }

        public override int MenuOrder
        {
            get { return 13; }
        }
    }

    public class GeoportailGouvFr15 : GeoportailGouvFr
    {
        public GeoportailGouvFr15()
        {
            Layer = "World_Topo_Map";
            Style = "default";
            // A different ServerUrl; if World_Topo_Map is in the catalogue, Start replaces it with
            // the listed url.
            ServerUrl = @"https://wxs.ign.fr/YOUR_API_KEY/proxy/";
        }

        public override string Name
        {
            get
            {
                return "Esri World Topographic Map";
            }
        }

        public override int MenuOrder
        {
            get { return 15; }
        }
    }

    public class GeoportailGouvFr16 : GeoportailGouvFr
    {
        public GeoportailGouvFr16()
        {
            Layer = "OPEN_STREET_MAP";
            ImgFormat = "image%2Fpng";
            // Same proxy URL as the Esri source; Start replaces it if OPEN_STREET_MAP is in the
            // catalogue.
            ServerUrl = @"https://wxs.ign.fr/YOUR_API_KEY/proxy/";
        }

        public override string Name
        {
            get
            {
                return "OpenStreetMap monde";
            }
        }

        public override int MenuOrder
        {
            get { return 16; }
        }
    }
}
