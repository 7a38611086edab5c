/*
 * Draws map tiles onto one in-memory 24-bit bitmap, saves it as a JPEG and writes a text file with
 * a .sat extension that holds two reference points, two level values and the image size. Start
 * must run first: it builds the JPEG path, allocates the bitmap and writes the .sat file at once,
 * so ReferencePoints must already be set. AddMapTile then paints each tile at its pixel position,
 * and Finish writes the JPEG and releases the bitmap.
 */
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using SynoLix;

namespace TomTomMaps
{
    // georeferenzierung
    public class TomTomSatMapsSave: MyPluginSettings, IMapSavePlugin
    {
        protected stReferencePoint[] m_ReferencePoints = null;
        protected string m_filenameBmp = null;
        protected SynoLix.Size m_tileSize;

        private Bitmap m_bitMap;

        public string Name { get { return "TomTom map"; } }
        public string Description { get { return "TomTom georeferenced sat map save files"; } }
        public string FileExtension { get { return "sat"; } }
        public stReferencePoint[] ReferencePoints { set { m_ReferencePoints = value; } }
        public SynoLix.Size TileSize { set { m_tileSize = value; } }

        public bool Start(string filename, int width, int height, string[] projection)
        {
            // Only the bare name is kept here and the directory is joined on below, so
            // "C:\maps\area.sat" becomes "area.jpg" and then "C:\maps\area.jpg".
            m_filenameBmp = Path.GetFileNameWithoutExtension(filename) + ".jpg";

            m_bitMap = new Bitmap(width, height, PixelFormat.Format24bppRgb);

            m_filenameBmp = Path.Combine(Path.GetDirectoryName(filename), m_filenameBmp);
            // The .sat file is written before any tile arrives and reads indexes 0 and 1 of
            // m_ReferencePoints, so fewer than two points make it throw.
            CreateMapFile_TomTom_Sat(m_filenameBmp, width, height, projection);

            return true;
        }

        public void AddMapTile(System.Drawing.Point position, Bitmap bmp, RectangleD llBoundingBox)
        {
            Graphics dc = Graphics.FromImage(m_bitMap);
            // The tile keeps its own pixel size and is not scaled.
            dc.DrawImage(bmp, position.X, position.Y, bmp.Width, bmp.Height);
            dc.Dispose();
        }

        public void Finish()
        {
            m_bitMap.Save(m_filenameBmp, ImageFormat.Jpeg);
            m_bitMap.Dispose();
            m_bitMap = null;
        }


        public int MaxWidth
        {
            get
            {
                // Each size setting is an int array of which only element 0 is read.
                return ((int[])m_settings["Maximum_Width"])[0];
            }
        }


        public int MaxHeight
        {
            get
            {
                return ((int[])m_settings["Maximum_Height"])[0];
            }
        }

        public override Dictionary<string, object> GetDefaultSettings()
        {
            Dictionary<string, object> defSettings = new Dictionary<string, object>();
            // Only the first number, 2048, is read by MaxWidth and MaxHeight; the other two are
            // not used in this class.
            defSettings.Add("Maximum_Width", new int[] { 2048, 16, 32768 });
            defSettings.Add("Maximum_Height", new int[] { 2048, 16, 32768 });
            defSettings.Add("Low_TomTom", 0);
            defSettings.Add("High_TomTom", 200);
            return defSettings;
        }


        public bool CheckAllowedProjections(string[] projectionNames)
        {
            return true;
        }

        public bool PrepareValues(Dictionary<string, string> values)
        {
            return true;
        }

        private void CreateMapFile_TomTom_Sat(string imageFilename,
            int width, int height, string[] projection)
        {
            // The .sat file shares the image's directory and base name.
            string file = Path.Combine(Path.GetDirectoryName(imageFilename),
                Path.GetFileNameWithoutExtension(imageFilename) + ".sat");

            double[] refLat = new double[2];
            double[] refLon = new double[2];

            refLat[0] = m_ReferencePoints[0].latitude;
            refLon[0] = m_ReferencePoints[0].longitude;
            refLat[1] = m_ReferencePoints[1].latitude;
            refLon[1] = m_ReferencePoints[1].longitude;

            TextWriter writer = new StreamWriter(file, false, Encoding.ASCII, 1024);
            // Line order is fixed: "-", longitude and latitude of point 0, longitude and latitude
            // of point 1, low, high, width, height. Invariant culture with "f6" gives 12.5 as
            // "12.500000" even where the locale's decimal separator is a comma.
            writer.WriteLine("-");
            writer.WriteLine(refLon[0].ToString("f6", System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteLine(refLat[0].ToString("f6", System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteLine(refLon[1].ToString("f6", System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteLine(refLat[1].ToString("f6", System.Globalization.CultureInfo.InvariantCulture));
            // The unboxing cast matches the int values stored by GetDefaultSettings.
            writer.WriteLine((int)m_settings["Low_TomTom"]);
            writer.WriteLine((int)m_settings["High_TomTom"]);
            writer.WriteLine(width.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteLine(height.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.Close();
        }

    }
}
