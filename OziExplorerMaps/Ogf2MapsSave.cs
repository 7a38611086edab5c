/*
 * Writes a map as one tiled image container. Start writes the map description through the base
 * class and sizes a tiled image from the map size and tile size. AddMapTile places each incoming
 * bitmap at level 0. Finish builds further levels and a preview, then saves and releases the
 * container. TileSize must be set before Start, because Start passes it on and AddMapTile divides
 * by it.
 */
using System;
using System.Drawing;
using System.IO;

using SynoLix;

namespace OziExplorerMaps
{
    public class Ogf2MapsSave : MapSave, IMapSavePlugin
    {
        private Ogf2Lib m_ogf2;
        protected SynoLix.Size m_tileSize;

        #region IMapSavePlugin Members

        public string Name
        {
            get { return "SmartComGPS map"; }
        }
        public string Description
        {
            get { return "SmartComGPS map save files"; }
        }
        protected override string GetImageFileName(string mapFileName)
        {
            return Path.GetFileNameWithoutExtension(mapFileName) + ".ogf2";
        }

        public bool Start(string filename, int width, int height, string[] projection)
        {
            CreateMapFile(filename, width, height, projection);
            m_ogf2 = new Ogf2Lib();
            m_ogf2.InitializeImage(width, height, m_tileSize.Width, m_tileSize.Height);
            return true;
        }
        public void Finish()
        {
            // Six calls, for levels 0 through 5 in rising order, made only after every tile has
            // been added at level 0.
            for (int level = 0; level < 6; level++)
                m_ogf2.CreateNextLevelTiles(level);
            m_ogf2.CreatePreviewFromTiles();
            m_ogf2.SaveFile(m_filenameBmp);
            m_ogf2.Dispose();
            // The field is cleared after disposal, so a new Start is needed before more tiles or
            // another Finish.
            m_ogf2 = null;
        }
        public void AddMapTile(Point position, Bitmap bmp, RectangleD llBoundingBox)
        {
            // Pixel positions become tile indices by integer division. With 256×256 tiles,
            // position (512, 256) lands in column 2, row 1. A position off a tile boundary falls
            // into the tile that contains it.
            m_ogf2.AddTileImage(bmp, 0, position.X / m_tileSize.Width, position.Y / m_tileSize.Height);
        }
        public int MaxWidth
        {
            get { return Int32.MaxValue; }
        }
        public int MaxHeight
        {
            get { return Int32.MaxValue; }
        }
        public string FileExtension
        {
            get { return "map"; }
        }
        public stReferencePoint[] ReferencePoints
        {
            set { m_ReferencePoints = value; }
        }
        public SynoLix.Size TileSize
        {
            set { m_tileSize = value; }
        }
        public bool CheckAllowedProjections(string[] projectionNames)
        {
            return true;
        }

        #endregion
    }
}
