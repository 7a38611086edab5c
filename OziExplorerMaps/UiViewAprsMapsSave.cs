/*
 * Writes a map as one flat image plus a small text file holding two reference coordinates. Start
 * writes that text file from the first two reference points and allocates a 24-bit bitmap of the
 * full map size. AddMapTile paints each tile onto it, and Finish encodes it as JPEG or GIF
 * according to the settings and releases it. ReferencePoints and the settings must both be set
 * before Start, because writing the text file reads the points and takes the image name from
 * Image_Format.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

using SynoLix;

namespace OziExplorerMaps
{
    public class UiViewAprsMapsSave : MapSave, IMapSavePlugin
    {
        protected SynoLix.Size m_tileSize;
        private Bitmap m_bitMap;

        #region IMapSavePlugin Members

        public string Name
        {
            get { return "UI View for APRS map"; }
        }

        public string Description
        {
            get { return "UI View for APRS (www.ui-view.net) map save files"; }
        }

        public string FileExtension
        {
            get { return "inf"; }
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
            // Writing the text file also sets m_filenameBmp, the path that Finish saves to.
            CreateInfFile(filename);
            try
            {
                // A failed allocation, for example on an oversized map, is shown and Start returns
                // false. By then the text file has already been written.
                m_bitMap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            }
            catch (Exception ex)
            {
                FormMainUI.MessageBox("UI View for APRS map save error: " + ex.Message, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        public void AddMapTile(Point position, Bitmap bmp, RectangleD llBoundingBox)
        {
            Graphics g = Graphics.FromImage(m_bitMap);
            // Tiles are painted at their pixel offsets, and GDI+ clips any part outside the
            // canvas.
            g.DrawImage(bmp, position.X, position.Y, bmp.Width, bmp.Height);
            g.Dispose();
        }

        public void Finish()
        {
            string strImageFormat;

            // Only 'Jpg' and 'Gif' are handled. Any other value saves nothing, but the bitmap is
            // still disposed below.
            strImageFormat = ((string[])m_settings["Image_Format"])[0];
            switch (strImageFormat)
            {
                case "Jpg":
                    int quality;

                    quality = ((int[])m_settings["Jpeg_Quality"])[0];
                    try
                    {
                        ImageCodecInfo myImageCodecInfo;
                        EncoderParameters myEncoderParameters;

                        myImageCodecInfo = GetEncoderInfo("image/jpeg");
                        myEncoderParameters = new EncoderParameters(1);
                        myEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                        m_bitMap.Save(m_filenameBmp, myImageCodecInfo, myEncoderParameters);
                    }
                    catch (Exception ex)
                    {
                        // JPEG encoding errors are shown and swallowed, so the bitmap is still
                        // released.
                        FormMainUI.MessageBox(ex.ToString(), MessageBoxIcon.Error);
                    }
                    break;
                case "Gif":
                    m_bitMap.Save(m_filenameBmp, ImageFormat.Gif);
                    break;
                default:
                    break;
            }
            m_bitMap.Dispose();
            m_bitMap = null;
        }

        public int MaxWidth
        {
            // Size limits read element 0 of their settings, 12288 by default.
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
            // The image name is the base name plus the format string, so 'area.inf' with 'Jpg'
            // gives 'area.Jpg'.
            return System.IO.Path.GetFileNameWithoutExtension(mapFileName) + "." + ((string[])m_settings["Image_Format"])[0];
        }

        public override Dictionary<string, Object> GetDefaultSettings()
        {
            Dictionary<string, Object> d = new Dictionary<string, Object>();
            d.Add("Maximum_Width", new int[] { 12288, 16, 32768 });
            d.Add("Maximum_Height", new int[] { 12288, 16, 32768 });
            // Only two format choices are offered here, and element 0, 'Jpg', is the default.
            d.Add("Image_Format", new string[] { "Jpg", "Gif" });
            d.Add("Jpeg_Quality", new int[] { 75, 1, 100 });
            return d;
        }

        /// <summary>
        /// Needs at least two reference points: entries 0 and 1 become the first and second
        /// coordinate lines.
        /// </summary>
        protected void CreateInfFile(string filename)
        {
            double[] latitude = new double[2];
            double[] longitude = new double[2];
            latitude[0] = m_ReferencePoints[0].latitude; longitude[0] = m_ReferencePoints[0].longitude;
            latitude[1] = m_ReferencePoints[1].latitude; longitude[1] = m_ReferencePoints[1].longitude;

            double[] degree_lat = new double[2];
            double[] degree_long = new double[2];
            double[] minute_lat = new double[2];
            double[] minute_long = new double[2];
            char[] char_lat = new char[2];
            char[] char_long = new char[2];
            for (int i = 0; i < 2; ++i)
            {
                // Only positive values count as north; zero and negative values use their
                // magnitude with 'S'. For example, -33.5 gives 33 degrees, 30 minutes, 'S'.
                if (Math.Sign(latitude[i]) > 0)
                {
                    degree_lat[i] = Math.Floor(latitude[i]);
                    minute_lat[i] = (latitude[i] - degree_lat[i]) * 60; ;
                    char_lat[i] = 'N';
                }
                else
                {
                    degree_lat[i] = Math.Floor(-latitude[i]);
                    minute_lat[i] = (-latitude[i] - degree_lat[i]) * 60; ;
                    char_lat[i] = 'S';
                }

                // Longitude follows the same rule, with 'E' for positive values and 'W' otherwise,
                // so 0 is written as W.
                if (Math.Sign(longitude[i]) > 0)
                {
                    degree_long[i] = Math.Floor(longitude[i]);
                    minute_long[i] = (longitude[i] - degree_long[i]) * 60; ;
                    char_long[i] = 'E';
                }
                else
                {
                    degree_long[i] = Math.Floor(-longitude[i]);
                    minute_long[i] = (-longitude[i] - degree_long[i]) * 60; ;
                    char_long[i] = 'W';
                }
            }

            // The file is written as ASCII and replaces any existing one.
            TextWriter tw = new StreamWriter(filename, false, Encoding.ASCII, 1024);
            // Each line is degrees, a dot, minutes to two decimals, then the hemisphere letter;
            // latitude 48.2 with longitude 16.5 gives '48.12.00N, 16.30.00E'. Invariant culture
            // keeps the dot whatever the locale.
            tw.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}.{1:f2}{2}, {3}.{4:f2}{5}", degree_lat[0], minute_lat[0], char_lat[0],
                degree_long[0], minute_long[0], char_long[0]));
            tw.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}.{1:f2}{2}, {3}.{4:f2}{5}", degree_lat[1], minute_lat[1], char_lat[1],
                degree_long[1], minute_long[1], char_long[1]));
            tw.WriteLine(System.IO.Path.GetFileNameWithoutExtension(filename));
            tw.WriteLine("-------------------------");
            // Version.ToString(2) keeps only the major and minor numbers.
            tw.WriteLine("map generated by SynoLix (TM) " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(2));
            tw.WriteLine("http://sourceforge.net/projects/synolix2");
            tw.Close();

            // The image path uses the same folder as this text file with the chosen format as
            // extension, so 'C:\maps\area.inf' gives 'C:\maps\area.Jpg'.
            m_filenameBmp = GetImageFileName(filename);
            m_filenameBmp = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filename), m_filenameBmp);
        }
    }
}
