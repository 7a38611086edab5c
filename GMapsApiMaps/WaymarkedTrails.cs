/*
 * Fixed tile sources for a set of overlay themes; each subclass only changes InternalName. That
 * name feeds the display name, the cache folder and the lowercase path segment of the tile URL.
 * Levels follow a standard square Mercator pyramid of 256 px tiles with 2^level tiles per side.
 * Reference points and settings are left null.
 */
using System;
using System.Collections.Generic;
using SynoLix;
using System.IO;

namespace GMapsApiMaps
{
  public class MapSourceWaymarkedTrails : MapSourcePluginWebBase, IMapSourcePlugin
  {
    protected int m_currentLevel;

    public string Name
    {
      get { return "Waymarked Trails: " + InternalName; }
    }

    protected virtual string InternalName
    {
      get { return "Hiking"; }
    }

    public string Description
    {
      get { return "http://hiking.waymarkedtrails.org"; }
    }

    public string Group
    {
      get { return "WaymarkedTrails"; }
    }

    public string Copyright
    {
      get { return "Waymarked Trails, Map data © OpenStreetMap under ODbL elevation data by SRTM/ASTER"; }
    }

    public string[] IsLayerOnMaps
    {
      // Each entry pairs a base map name with "*"; this layer is offered on top of those maps.
      get { return new string[]{ "maps.google.com|*", "OpenStreetMap|*", "www.bing.com/maps|*", "OpenTopoMap|*" }; }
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
      get { return "Mercator"; }
    }

    public string MapDatum
    {
      get { return "WGS84"; }
    }

    public string ProjectionParameters
    {
      get { return null; }
    }

    public stReferencePoint[] ReferencePoints
    {
      get { return null; }
    }

    public virtual string[] LevelNames
    {
      // Eighteen entries, matching LevelResolutions one to one by level index.
      get { return new string[] {"10000 km", "5000 km", "2000 km", "1000 km", "500 km", "200 km", "100 km", "50km", "25km", "20km", "10km", "5km", "2km", "1km", "500m", "250m", "200 m", "100 m" }; }
    }

    public virtual float[] LevelResolutions
    {
      // Each level halves the previous value, from 131072 at level 0 down to 1 at level 17.
      get { return new float[]{ 131072, 65536, 32768, 16384, 8192, 4096, 2048, 1024, 512, 256, 128, 64, 32, 16, 8, 4, 2, 1}; }
    }

    public int CurrentLevel
    {
      get { return m_currentLevel; }
      set { m_currentLevel = value; }
    }

    public Size TileSize
    {
      get { return new Size(256, 256); }
    }

    public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
    {
      // Tile count doubles per level on each axis; level 3 gives 8×8 tiles.
      width = 1 << m_currentLevel;
      height = 1 << m_currentLevel;
      fullGlobe = true;
    }

    public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
    {
      // All-zero crop frame means no cropping.
      left = 0;
      top = 0;
      right = 0;
      bottom = 0;
    }

    public Dictionary<string, object> Settings
    {
      get { return null; }
      set { }
    }

    public string CacheFolder
    {
      // For example, the cycling subclass gives "waymarkedtrails/Cycling/" with the platform's
      // separator.
      get { return "waymarkedtrails" + Path.DirectorySeparatorChar + InternalName + Path.DirectorySeparatorChar; }
    }

    protected override stTileDownload GenerateTileStructure(int x, int y, int level)
    {
      stTileDownload tile = new stTileDownload();
      tile.X = x;
      tile.Y = y;
      tile.level = level;
      string code = GetMapTileCode(x, y, level);
      tile.downloadUrl = GetTileUrl(code);
      tile.cacheFilename = GenerateCacheFilename(x, y, level);
      return tile;
    }

    protected string GetMapTileCode(int x, int y, int level)
    {
      // Produces "level/x/y", for example "5/10/12", used as the tile URL path.
      return level + "/" + x + "/" + y;
    }

    protected string GetTileUrl(string code)
    {
      // The lowercased InternalName selects the theme, so the MTB subclass requests "mtb/…".
      string url = "http://tile.waymarkedtrails.org/" + InternalName.ToLower() + "/" + code + ".png";
      return url;
    }

    protected string GenerateCacheFilename(int x, int y, int level)
    {
      // Cache path is folder, level, then x_y.png, for example
      // "waymarkedtrails/Hiking/5/10_12.png".
      string fileName = CacheFolder + level.ToString() + Path.DirectorySeparatorChar + x + "_" + y + ".png";
      return fileName;
    }

  }

  public class MapSourceWaymarkedTrailsCycling : MapSourceWaymarkedTrails
  {
    protected override string InternalName
    {
      get { return "Cycling"; }
    }
  }

  public class MapSourceWaymarkedTrailsMtb : MapSourceWaymarkedTrails
  {
    protected override string InternalName
    {
      get { return "MTB"; }
    }
  }

  public class MapSourceWaymarkedTrailsSkating : MapSourceWaymarkedTrails
  {
    protected override string InternalName
    {
      get { return "Skating"; }
    }
  }

  public class MapSourceWaymarkedTrailsRiding : MapSourceWaymarkedTrails
  {
    protected override string InternalName
    {
      get { return "Riding"; }
    }
  }

  public class MapSourceWaymarkedTrailsSlopes : MapSourceWaymarkedTrails
  {
    protected override string InternalName
    {
      get { return "Slopes"; }
    }
  }
}
