/*
 * Declares the contracts between the host and its plug-ins: sources of map tiles, sources that
 * read a map file, savers that write a georeferenced map, and GPS devices. A tile source describes
 * its projection, datum, reference points and zoom levels, and hands out tiles by column, row and
 * level through GetTileBitmap. A saver receives reference points and tile size through write-only
 * properties, and its Start, AddMapTile and Finish place each tile by pixel position and a
 * latitude/longitude box.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace SynoLix
{
    /// <summary>Called with a tile that a source got on a background thread.</summary>
    public delegate void delegateTileDownloaded(int x, int y, int level, Bitmap bmp);

    /// <summary>A source of map tiles.</summary>
    public interface IMapSourcePlugin
    {
        string Name { get; }
        string Description { get; }
        string Group { get; }
        string Copyright { get; }
        string[] IsLayerOnMaps { get; }
        int MenuOrder { get; }
        bool Start();
        void Finish();
        string MapProjection { get; }
        string MapDatum { get; }
        string ProjectionParameters { get; }
        stReferencePoint[] ReferencePoints { get; }
        string[] LevelNames { get; }
        float[] LevelResolutions { get; }
        int CurrentLevel { get; set; }
        Size TileSize { get; }
        void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe);
        void GetTilesCropFrame(out int left, out int top, out int right, out int bottom);
        /// <summary>
        /// The callback carries the same x, y and level as the request plus the bitmap, so a caller
        /// can match a tile that arrives later to the request that asked for it.
        /// </summary>
        Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback);
        string CacheFolder { get; }
        bool SolveWebException(WebException wex);
    }

    /// <summary>A source of map tiles read from a map file.</summary>
    public interface IMapFileSourcePlugin : IMapSourcePlugin
    {
        bool IsMyFile(string filename);
        bool StartWithFile(string filename);
        string FileFilter { get; }
        string FilenameFullPath { get; }
    }

    /// <summary>Saves an area of a map as a georeferenced map file.</summary>
    public interface IMapSavePlugin
    {
        string Name { get; }
        string Description { get; }
        string FileExtension { get; }
        /// <summary>
        /// Write-only: the host cannot read these back, so an implementation has to keep its own
        /// copy of what it is given.
        /// </summary>
        stReferencePoint[] ReferencePoints { set; }
        Size TileSize { set; }
        bool Start(string filename, int width, int height, string[] projection);
        void AddMapTile(Point position, Bitmap bmp, RectangleD llBoundingBox);
        void Finish();
        int MaxWidth { get; }
        int MaxHeight { get; }
        bool CheckAllowedProjections(string[] projectionNames);
        bool PrepareValues(Dictionary<string, string> values);
    }

    /// <summary>A GPS device.</summary>
    public interface IDevicePlugin
    {
        string Name { get; }
        bool IsEnabled { get; }
        bool IsActive { get; set; }
        event System.EventHandler ActiveChanged;
        ToolStripItem[] GetMenu();
    }
}
