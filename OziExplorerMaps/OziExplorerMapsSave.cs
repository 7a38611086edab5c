/*
 * Writes a map as one flat image. Start writes the map description through the base class and
 * allocates a single 24-bit bitmap of the full map size. AddMapTile paints each incoming tile onto
 * it at its pixel offset. Finish encodes the whole bitmap in the format chosen in the settings and
 * releases it. Each setting is an array whose first element is the value this code reads, and the
 * settings also fix the image file name and the size limits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

using SynoLix;

namespace OziExplorerMaps
{
    public class OziExplorerMapsSave : MapSave, IMapSavePlugin
    {
        protected SynoLix.Size m_tileSize;
        private Bitmap m_bitMap;

        #region IMapSavePlugin Members

        public string Name
        {
            get { return "OziExplorer map"; }
        }

        public string Description
        {
            get { return "OziExplorer map save files"; }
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

        public bool Start(string filename, int width, int height, string[] projection)
        {
            CreateMapFile(filename, width, height, projection);
            try
            {
                // The whole map is held in memory at 3 bytes per pixel, so a 12288×12288 map needs
                // about 453 MB. A failed allocation is shown to the user and Start returns false.
                m_bitMap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            }
            catch (Exception ex)
            {
                FormMainUI.MessageBox("OziExplorer map save error: " + ex.Message, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        public void AddMapTile(Point position, Bitmap bmp, RectangleD llBoundingBox)
        {
            // Each tile is drawn at its own size with its top-left corner at the given pixel
            // position. Any part outside the canvas is clipped by GDI+.
            Graphics g = Graphics.FromImage(m_bitMap);
            g.DrawImage(bmp, position.X, position.Y, bmp.Width, bmp.Height);
            g.Dispose();
        }

        public void Finish()
        {
            string strImageFormat;

            // Only element 0 of Image_Format is read. It must match a case label exactly,
            // including letter case; otherwise nothing is saved, but the bitmap is still disposed
            // below.
            strImageFormat = ((string[])m_settings["Image_Format"])[0];
            switch (strImageFormat)
            {
                case "Jpg":
                    int quality;

                    // Element 0 of Jpeg_Quality, 75 by default, becomes the encoder's quality
                    // level.
                    quality = ((int[])m_settings["Jpeg_Quality"])[0];
                    try
                    {
                        ImageCodecInfo myImageCodecInfo;
                        EncoderParameters myEncoderParameters;

                        myImageCodecInfo = GetEncoderInfo("image/jpeg");
                        myEncoderParameters = new EncoderParameters(1);
                        myEncoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                        m_bitMap.Save(m_filenameBmp, myImageCodecInfo, myEncoderParameters);
                    }
                    catch (Exception ex)
                    {
                        // Encoding failures are shown and not rethrown, so Finish still goes on to
                        // dispose the bitmap.
                        FormMainUI.MessageBox(ex.ToString(), MessageBoxIcon.Error);
                    }
                    break;
                case "Gif":
                    m_bitMap.Save(m_filenameBmp, ImageFormat.Gif);
                    break;
                case "Tif":
                    try
                    {
                        ImageCodecInfo myImageCodecInfo;
                        EncoderParameters myEncoderParameters;

                        myImageCodecInfo = GetEncoderInfo("image/tiff");
                        myEncoderParameters = new EncoderParameters(1);
                        // TIFF output is written without compression.
                        myEncoderParameters.Param[0] = new EncoderParameter(Encoder.Compression, ((long)EncoderValue.CompressionNone));
                        m_bitMap.Save(m_filenameBmp, myImageCodecInfo, myEncoderParameters);
                    }
                    catch (Exception ex)
                    {
                        FormMainUI.MessageBox(ex.ToString(), MessageBoxIcon.Error);
                    }
                    break;
                default:
                    break;
            }
            m_bitMap.Dispose();
            m_bitMap = null;
        }

        public int MaxWidth
        {
            // Width and height limits come from element 0 of their settings, 12288 by default.
            get { return ((int[])m_settings["Maximum_Width"])[0]; }
        }

        public int MaxHeight
        {
            get { return ((int[])m_settings["Maximum_Height"])[0]; }
        }

        public bool CheckAllowedProjections(string[] projectionNames)
        {
            return true;
        }

        #endregion

        protected override string GetImageFileName(string mapFileName)
        {
            // The image takes the map's base name, with the format string as its extension in
            // unchanged case. For example, 'area.map' with 'Jpg' gives 'area.Jpg'.
            return System.IO.Path.GetFileNameWithoutExtension(mapFileName) + "." + ((string[])m_settings["Image_Format"])[0];
        }

        public override Dictionary<string, Object> GetDefaultSettings()
        {
            Dictionary<string, Object> d = new Dictionary<string, Object>();
            // Each numeric setting is a three-entry array, and this class reads only the first
            // entry. Image_Format lists the format choices, with 'Jpg' first as the default.
            d.Add("Maximum_Width", new int[] { 12288, 16, 32768 });
            d.Add("Maximum_Height", new int[] { 12288, 16, 32768 });
            d.Add("Image_Format", new string[] { "Jpg", "Tif", "Gif" });
            d.Add("Jpeg_Quality", new int[] { 75, 1, 100 });
            return d;
        }
    }
}
