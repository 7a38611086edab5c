/*
 * Turns one XML map description into a tile map source for the SynoLix plugin interface; the file
 * is picked by index from a folder and the layer by index within it. The constructor reads
 * everything up front: texts, projection, tile size, per-level ids, crop rectangles, tile counts,
 * corner coordinates and URL templates. It then derives a resolution for each level.
 * Level-dependent members read that state through CurrentLevel, which must hold a valid index into
 * the per-level arrays. GenerateTileStructure joins GetTileUrl and GenerateCacheFilename to
 * describe one tile's download address and cache path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.XPath;
using System.Globalization;
using System.Drawing;
using SynoLix;
using System.Net.NetworkInformation;
using Size = SynoLix.Size;


namespace GMapsApiMaps
{
  public class UserDefined : SynoLix.MapSourcePluginWebBase, IMapSourcePlugin
  {

    private string m_name;
    private string m_description;
    private string m_copyright;
    private string m_group;
    private string m_projection;
    private string m_mapDatum;
    private Size m_tileSize;
    private int m_currentLevel;
    /// <summary>
    /// Level ids from the id attributes, substituted for %level in URLs and cache names;
    /// index-parallel with m_levelNames, m_levelResolutions, m_tilesCrop and m_tilesCount.
    /// </summary>
    private string[] m_level;
    private string[] m_levelNames;
    private float[] m_levelResolutions;
    /// <summary>
    /// URL templates from every url element; one is chosen at random for each tile.
    /// </summary>
    private string[] m_url;
    /// <summary>
    /// Static, so all instances share it; GetTileUrl locks on it because Random is not safe for
    /// concurrent calls.
    /// </summary>
    private static readonly Random m_random = new Random();
    private string m_cache;
    /// <summary>
    /// Per-level crop rectangle built from the left/top/right/bottom attributes; when all four are
    /// missing it is all zero.
    /// </summary>
    private Rectangle[] m_tilesCrop;
    private Size[] m_tilesCount;
    private stReferencePoint m_lefttop;
    private stReferencePoint m_rightbottom;
    /// <summary>
    /// Raw text of the layer's base attribute, or null; IsLayerOnMaps splits it on commas.
    /// </summary>
    private string m_layerTransparent;
    /// <summary>
    /// Set when the layer has a reverseX or reverseY element; GetTileUrl then counts tile indices
    /// from the opposite edge.
    /// </summary>
    private bool reverseX = false;
    private bool reverseY = false;

    /// <summary>
    /// Files are taken from Directory.GetFiles(path) by position. A file or layer index out of
    /// range throws OperationCanceledException. A file with a root group element may hold several
    /// layers. A file with a root layer element allows only layer 0. Missing required parts such as
    /// name, tile, a level id or a matching calibration entry make the parsing throw.
    /// </summary>
    public UserDefined(string path, int fileNumber, int layerNumber)
    {
      string[] maps = Directory.GetFiles(path);
      if (fileNumber >= maps.Length)
        throw new OperationCanceledException();
      System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
      // With no resolver the document does not fetch external resources while loading.
      xml.XmlResolver = null;
      xml.Load(Path.Combine(path, maps[fileNumber]));
      m_group = null;
      m_layerTransparent = null;

      System.Xml.XmlNode layerNode, xmlnode;
      xmlnode = xml.SelectSingleNode("/group");
      if (xmlnode != null)
      {
        // Group files take the layer group name from the name attribute of the root element; other
        // files leave m_group null.
        m_group = xml.SelectSingleNode("/group/@name").InnerText;
        System.Xml.XmlNodeList layersList = xml.SelectNodes("/group/layer");
        if (layerNumber >= layersList.Count)
          throw new OperationCanceledException();
        layerNode = layersList[layerNumber];
      }
      else
      {
        if (layerNumber >= 1)
          throw new OperationCanceledException();
        layerNode = xml.SelectSingleNode("/layer");
      }

      xmlnode = layerNode.Attributes["base"];
      if (xmlnode != null)
        m_layerTransparent = xmlnode.InnerText;

      m_name = layerNode.SelectSingleNode("name").InnerText;
      xmlnode = layerNode.SelectSingleNode("description");
      m_description = xmlnode == null ? m_name : xmlnode.InnerText;
      xmlnode = layerNode.SelectSingleNode("copyright");
      m_copyright = xmlnode == null ? String.Empty : xmlnode.InnerText;
      xmlnode = layerNode.SelectSingleNode("projection");
      m_projection = (xmlnode == null) ? "Mercator" : xmlnode.InnerText;
      xmlnode = layerNode.SelectSingleNode("mapdatum");
      m_mapDatum = (xmlnode == null) ? "WGS84" : xmlnode.InnerText;
      xmlnode = layerNode.SelectSingleNode("cache");
      // Without a cache element the pattern is built from the file's name without extension
      // followed by level, x and y placeholders.
      m_cache = (xmlnode == null) ? Path.GetFileNameWithoutExtension(maps[fileNumber]) + @"\%level\%x_%y.jpg" : xmlnode.InnerText;
      m_tileSize.Width = Int32.Parse(layerNode.SelectSingleNode("tile").Attributes["width"].InnerText, CultureInfo.InvariantCulture);
      m_tileSize.Height = Int32.Parse(layerNode.SelectSingleNode("tile").Attributes["height"].InnerText, CultureInfo.InvariantCulture);
      reverseX = (layerNode.SelectSingleNode("reverseX") != null);
      reverseY = (layerNode.SelectSingleNode("reverseY") != null);
      System.Xml.XmlNodeList levels = layerNode.SelectNodes("zoomlevels/*");
      m_level = new string[levels.Count];
      m_levelNames = new string[levels.Count];
      m_levelResolutions = new float[levels.Count];
      m_tilesCrop = new System.Drawing.Rectangle[levels.Count];
      m_tilesCount = new Size[levels.Count];
      int i = 0;
      foreach (System.Xml.XmlNode levelNode in levels)
      {
        m_level[i] = levelNode.Attributes["id"].InnerText;
        m_levelNames[i] = levelNode.InnerText;
        xmlnode = levelNode.Attributes["left"] ;
        m_tilesCrop[i].X = (xmlnode == null) ? 0 : Int32.Parse(xmlnode.InnerText, CultureInfo.InvariantCulture);
        xmlnode = levelNode.Attributes["top"];
        m_tilesCrop[i].Y = (xmlnode == null) ? 0 : Int32.Parse(xmlnode.InnerText, CultureInfo.InvariantCulture);
        xmlnode = levelNode.Attributes["right"];
        // Width and height are stored as right minus left and bottom minus top, so the Rectangle's
        // Right and Bottom give back the original values. For example, left=2 and right=10 give
        // X=2, Width=8 and Right=10.
        m_tilesCrop[i].Width = ((xmlnode == null) ? 0 : Int32.Parse(xmlnode.InnerText, CultureInfo.InvariantCulture)) - m_tilesCrop[i].X;
        xmlnode = levelNode.Attributes["bottom"];
        m_tilesCrop[i].Height = ((xmlnode == null) ? 0 : Int32.Parse(xmlnode.InnerText, CultureInfo.InvariantCulture)) - m_tilesCrop[i].Y;
        // Looks up the calibration tiles entry whose level attribute equals this level's id; if
        // none matches, xmlnode is null and the next line throws.
        xmlnode = layerNode.SelectSingleNode("calibration/tiles[@level=" + m_level[i] + "]");
        m_tilesCount[i].Width = Int32.Parse(xmlnode.Attributes["horizontal"].InnerText, CultureInfo.InvariantCulture);
        m_tilesCount[i].Height = Int32.Parse(xmlnode.Attributes["vertical"].InnerText, CultureInfo.InvariantCulture);
        i++;
      }

      // Missing corner attributes fall back to longitude -180/180 and the fixed latitude bounds
      // below, which gives a 360 degree span and so lets GetProjectionTilesCount report a full
      // globe.
      xmlnode = layerNode.SelectSingleNode("calibration/lefttop/@longitude");
      m_lefttop.longitude = (xmlnode == null) ? -180d : Double.Parse(xmlnode.InnerText, CultureInfo.InvariantCulture);
      xmlnode = layerNode.SelectSingleNode("calibration/lefttop/@latitude");
      m_lefttop.latitude = (xmlnode == null) ? 85.0511287798066 : Double.Parse(xmlnode.InnerText, CultureInfo.InvariantCulture);
      xmlnode = layerNode.SelectSingleNode("calibration/rightbottom/@longitude");
      m_rightbottom.longitude = (xmlnode == null) ? 180d : Double.Parse(xmlnode.InnerText, CultureInfo.InvariantCulture);
      xmlnode = layerNode.SelectSingleNode("calibration/rightbottom/@latitude");
      m_rightbottom.latitude = (xmlnode == null) ? -85.0511287798066 : Double.Parse(xmlnode.InnerText, CultureInfo.InvariantCulture);

      // The two measured points lie halfway between each corner and the centre, so the distance
      // spans the middle half of the corner-to-corner diagonal. With the default corners the
      // points are (-90, lat/2) and (90, -lat/2).
      Ellipsoid ell = new Ellipsoid();
      double midlat = (m_rightbottom.latitude + m_lefttop.latitude) / 2;
      double midlon = (m_rightbottom.longitude + m_lefttop.longitude) / 2;
      ell.latitude = (m_lefttop.latitude + midlat) / 2;
      ell.longitude = (m_lefttop.longitude + midlon) / 2;
      ell.latitude2 = (m_rightbottom.latitude + midlat) / 2;
      ell.longitude2 = (m_rightbottom.longitude + midlon) / 2;
      double halfEquatorLength = ell.GetDistance();

      i = 0;
      foreach (System.Xml.XmlNode levelNode in levels)
      {
        double distanceX, distanceY;
        // Half the level's pixel extent, computed in integers. For example, 4 tiles of 256 px give
        // 512.
        distanceX = m_tilesCount[i].Width * m_tileSize.Width / 2;
        distanceY = m_tilesCount[i].Height * m_tileSize.Height / 2;
        // Measured distance divided by half the pixel diagonal gives distance per pixel, in
        // whatever unit GetDistance returns. More tiles at a level means a smaller value.
        m_levelResolutions[i] = (float)(halfEquatorLength / Math.Sqrt(distanceX * distanceX + distanceY * distanceY));
        i++;
      }

      levels = layerNode.SelectNodes("url");
      m_url = new string[levels.Count];
      i = 0;
      foreach (System.Xml.XmlNode urlNode in levels)
      {
        m_url[i] = urlNode.InnerText;
        i++;
      }
    }

    public string Name
    {
      get { return m_name; }
    }

    public string Description
    {
      get { return m_description; }
    }

    public string  Group
    {
      get { return m_group; }
    }

    public string Copyright
    {
      get { return m_copyright;}
    }

    public string[] IsLayerOnMaps
    {
      // Null when the layer had no base attribute, otherwise one entry per comma-separated piece
      // with no trimming.
      get { return (m_layerTransparent==null) ? null : m_layerTransparent.Split(',') ; }
    }

    public int MenuOrder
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

    public string MapProjection
    {
      get { return m_projection; }
    }

    public string MapDatum
    {
      get { return m_mapDatum; }
    }

    public string ProjectionParameters
    {
      get { return null; }
    }

    public stReferencePoint[] ReferencePoints
    {
      get
      {
        // Two calibration points: pixel (0,0) maps to the left-top corner, and the full pixel size
        // of the current level maps to the right-bottom corner.
        stReferencePoint[] points = new stReferencePoint[2];

        points[0] = new stReferencePoint();
        points[0].x = 0;
        points[0].y = 0;
        points[0].longitude = m_lefttop.longitude;
        points[0].latitude = m_lefttop.latitude;

        points[1] = new stReferencePoint();
        points[1].x = m_tilesCount[this.m_currentLevel].Width * m_tileSize.Width;
        points[1].y = m_tilesCount[this.m_currentLevel].Height * m_tileSize.Height;
        points[1].longitude = m_rightbottom.longitude;
        points[1].latitude = m_rightbottom.latitude;

        return points;
      }
    }

    public string[] LevelNames
    {
      get { return m_levelNames; }
    }

    public float[] LevelResolutions
    {
      get { return m_levelResolutions; }
    }

    public int CurrentLevel
    {
      get { return m_currentLevel; }
      set { m_currentLevel = value; }
    }

    public Size TileSize
    {
      get { return m_tileSize; }
    }

    public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
    {
      width = m_tilesCount[this.m_currentLevel].Width;
      height = m_tilesCount[this.m_currentLevel].Height;
      // A full globe needs a longitude span of at least 360 and a crop rectangle with zero width
      // or height; any real crop on both axes turns it off.
      fullGlobe = ((m_rightbottom.longitude - m_lefttop.longitude) >= 360) && ((m_tilesCrop[this.m_currentLevel].Width == 0) || (m_tilesCrop[this.m_currentLevel].Height == 0));
    }

    public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
    {
      left = m_tilesCrop[this.m_currentLevel].Left;
      top = m_tilesCrop[this.m_currentLevel].Top;
      right = m_tilesCrop[this.m_currentLevel].Right;
      bottom = m_tilesCrop[this.m_currentLevel].Bottom;
    }

    public Dictionary<string, object> Settings
    {
      get { return null; }
      set {}
    }

    public string CacheFolder
    {
      get { return m_cache; }
    }

    protected override stTileDownload GenerateTileStructure(int x, int y, int level)
    {
      stTileDownload tile = new stTileDownload();
      tile.X = x;
      tile.Y = y;
      tile.level = level;
      tile.downloadUrl = GetTileUrl(x, y, level);
      tile.cacheFilename = GenerateCacheFilename(x, y,level);
      return tile;
    }

    protected string GetTileUrl(int x, int y, int level)
    {
      string url;
      // The lock serialises access to the shared Random across threads and instances.
      lock (m_random)
        url = m_url[m_random.Next(0, m_url.Length)];
      url = url.Replace("%level", m_level[level]);
      // Flips the index within the level's tile count; with 4 tiles, x=0 becomes 3. Only the URL
      // sees the flipped value; the cache name uses the index as passed.
      if (reverseX)
        x = m_tilesCount[level].Width - 1 - x;
      if (reverseY)
        y = m_tilesCount[level].Height - 1 - y;
      // Digit placeholders: %1x is the last digit, %2x the one before, and so on, with zeros past
      // the number's length. The loop stops at the first n whose placeholder is absent. For x=347,
      // %1x→7, %2x→4, %3x→3 and %4x→0.
      if (url.Contains("%1x"))
      {
        String xDigits = x.ToString(System.Globalization.CultureInfo.InvariantCulture);
        for (int n = 1; url.Contains("%" + n + "x"); n++)
          url = url.Replace("%" + n + "x", (n <= xDigits.Length) ? xDigits[xDigits.Length - n].ToString() : "0");
      }
      else
      {
        url = url.Replace("%x", x.ToString(System.Globalization.CultureInfo.InvariantCulture));
      }
      if (url.Contains("%1y"))
      {
        String yDigits = y.ToString(System.Globalization.CultureInfo.InvariantCulture);
        for (int n = 1; url.Contains("%" + n + "y"); n++)
          url = url.Replace("%" + n + "y", (n <= yDigits.Length) ? yDigits[yDigits.Length - n].ToString() : "0");
      }
      else
      {
        url = url.Replace("%y", y.ToString(System.Globalization.CultureInfo.InvariantCulture));
      }
      return url;
    }

    protected string GenerateCacheFilename(int x, int y, int level)
    {
      // Only %level, %x and %y are substituted here; the digit-wise placeholders used in URLs are
      // not.
      string fileName = m_cache;
      fileName = fileName.Replace("%level", m_level[level]);
      fileName = fileName.Replace("%x", x.ToString(System.Globalization.CultureInfo.InvariantCulture));
      fileName = fileName.Replace("%y", y.ToString(System.Globalization.CultureInfo.InvariantCulture));
      return fileName;
    }
  }
}
