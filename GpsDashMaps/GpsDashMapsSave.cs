using System;
using System.Collections.Generic;
using System.Xml;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace GpsDashMaps
{
    /// <summary>
    /// Saves a JPEG image with the GpsDash jpeg file format.
    /// </summary>
    /// <remarks>
    /// There is ambouguity wether the reference points are for the top left of each pixel or the centre.
    /// The current implemenation places the reference points on the edge of the image.
    /// </remarks>
    public class GpsDashMapsSave : SynoLix.MyPluginSettings, SynoLix.IMapSavePlugin
    {
        /// <summary>
        /// Needs at least two points before Start. Point 0 lands on raster corner (0,0) and point 1
        /// on (width,height).
        /// </summary>
        protected SynoLix.stReferencePoint[] m_ReferencePoints;

        public string Name { get { return "GpsDash map"; } }
        public string Description { get { return "GpsDash georeferenced jpeg map save files"; } }
        public string FileExtension { get { return "mcx"; } }

        public SynoLix.stReferencePoint[] ReferencePoints { set { m_ReferencePoints = value; } }

        #region IMapSavePlugin Members

        /// <summary>
        /// Create the JPEG file and write its image data array.
        /// </summary>
        /// <param name="filename">Base of image filename.</param>
        /// <param name="width">The JEPG image width in pixels.</param>
        /// <param name="height">The JEPG image height in pixels.</param>
        /// <param name="projection">The array of projection names.</param>
        /// <returns>True on success.</returns>
        public bool Start( string filename, int width, int height,
            string[] projection )
        {
            // Only the base name is kept: "maps/area.mcx" becomes "maps/area.jpg". A bare name has
            // an empty directory and stays relative.
            m_filenameBmp = System.IO.Path.GetFileNameWithoutExtension( filename ) + ".jpg";

            // The whole map is held in memory at 3 bytes per pixel; 10000×10000 needs about 300
            // MB.
            m_bitMap = new Bitmap( width, height, PixelFormat.Format24bppRgb );
            m_filenameBmp = System.IO.Path.Combine( System.IO.Path.GetDirectoryName( filename ), m_filenameBmp );
            // The calibration file is written at Start, before any tile is drawn, and takes the
            // reference points as they are then.
            CreateMapFile_GpsDash_Mcx( m_filenameBmp, width, height, projection );

            return true;
        }

        Bitmap m_bitMap;
        protected string m_filenameBmp;
        public SynoLix.Size TileSize { set { m_tileSize = value; } }
        protected SynoLix.Size m_tileSize;

        /// <summary>
        /// Draw a bitmap tile in the correct position in the map.
        /// </summary>
        /// <param name="position">Top left of bitmap position in pixels.</param>
        /// <param name="bmp">Bitmap of tile.</param>
        /// <param name="llBoundingBox">Geographical bounding area (Latitude-Longitude) of the bitmap tile.</param>
        public void AddMapTile( Point position, Bitmap bmp, SynoLix.RectangleD llBoundingBox )
        {
            Graphics graph = Graphics.FromImage( m_bitMap );
            // Tiles are drawn at their own size with no scaling; parts beyond the map edge are
            // clipped.
            graph.DrawImage( bmp, position.X, position.Y, bmp.Width, bmp.Height );
            graph.Dispose();
        }

        /// <summary>
        /// Complete the bitmap and save to file.
        /// </summary>
        public void Finish()
        {
            // Call once after all tiles. m_bitMap is null afterwards, so the object cannot be
            // reused without a new Start.
            m_bitMap.Save( m_filenameBmp, ImageFormat.Jpeg );
            m_bitMap.Dispose();
            m_bitMap = null;
        }

        /// <summary>
        /// Do we have a maximum image width?
        /// </summary>
        public int MaxWidth { get { return Int32.MaxValue; } }

        /// <summary>
        /// Do we have a maximum image height?
        /// </summary>
        public int MaxHeight { get { return Int32.MaxValue; } }

        /// <summary>
        /// Is the list of calibrated projections usable by GpsDash?
        /// </summary>
        /// <param name="projectionNames">List of calibrated projections.</param>
        /// <returns>True on projections usable.</returns>
        public bool CheckAllowedProjections( string[] projectionNames )
        {
            return true;
        }

        /// <summary>
        /// Does GPSDash need a util values?
        /// </summary>
        /// <param name="values">Any plug-in settings.</param>
        /// <returns>True on everything was right.</returns>
        public bool PrepareValues( Dictionary<string, string> values )
        {
            return true;
        }
        #endregion

        // Not a method of IMapSavePlugin. Used for calibration file maps.
        /// <summary>
        /// Create Map file with .mcx extension.
        /// </summary>
        void CreateMapFile_GpsDash_Mcx( string imageFilename, int width, int height, string[] projection )
        {
            // The .mcx sits beside the .jpg with the same base name, and its File element refers
            // to the .jpg by name only.
            string filenameRoot = Path.Combine( Path.GetDirectoryName( imageFilename ), Path.GetFileNameWithoutExtension( imageFilename ) + ".mcx" );

            double[] latitude = new double[2];
            double[] longitude = new double[2];

            // The GpsDash ,mcx format stores the lattitude and Logitude for a minimum of two opposite corners.

            latitude[0] = m_ReferencePoints[0].latitude;
            longitude[0] = m_ReferencePoints[0].longitude;
            latitude[1] = m_ReferencePoints[1].latitude;
            longitude[1] = m_ReferencePoints[1].longitude;

            // Create the XML document and elements
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement elementRoot = xmlDoc.CreateElement( "MapCalibrationData" );
            xmlDoc.AppendChild( elementRoot );

            // Description
            XmlElement elementNode = xmlDoc.CreateElement( "Name" );
            elementNode.InnerText = Path.GetFileNameWithoutExtension( filenameRoot ) + " generated by SynoLix (TM)";
            elementRoot.AppendChild( elementNode );

            // Image File
            elementNode = xmlDoc.CreateElement( "File" );
            elementNode.InnerText = Path.GetFileName( imageFilename );
            elementRoot.AppendChild( elementNode );

            // Size
            elementNode = xmlDoc.CreateElement( "Size" );
            // Invariant culture keeps digits and decimal points independent of the user's locale.
            elementNode.SetAttribute( "width", width.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
            elementNode.SetAttribute( "height", height.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
            elementRoot.AppendChild( elementNode );

            // Reference Points
            elementNode = xmlDoc.CreateElement( "RefPoints" );
            elementRoot.AppendChild( elementNode );
            // From here elementRoot is RefPoints, so each RefPoint is nested inside it.
            elementRoot = elementNode;

            // Writes four points by mixing the two longitudes and latitudes. With width 800,
            // height 600 and points (47.4, 8.5) and (47.3, 8.6), the corners are (0,0)=8.5/47.4,
            // (0,600)=8.5/47.3, (800,0)=8.6/47.4 and (800,600)=8.6/47.3.
            for ( int cornerX = 0; cornerX < 2; cornerX++ )
            {
                for ( int cornerY = 0; cornerY < 2; cornerY++ )
                {
                    // Reference Point
                    XmlElement elementRefPoint = xmlDoc.CreateElement( "RefPoint" );
                    elementRefPoint.SetAttribute( "name", "Reference Point" );

                    // Raster position
                    elementNode = xmlDoc.CreateElement( "RasterPosition" );
                    // Corners use width and height, not width-1 and height-1, so the points sit on
                    // the outer image edge.
                    elementNode.SetAttribute( "x", ( cornerX * width ).ToString( System.Globalization.CultureInfo.InvariantCulture ) );
                    elementNode.SetAttribute( "y", ( cornerY * height ).ToString( System.Globalization.CultureInfo.InvariantCulture ) );
                    elementRefPoint.AppendChild( elementNode );

                    // Geographical position
                    elementNode = xmlDoc.CreateElement( "GeoPosition" );
                    // F6 keeps 6 decimals, about 0.11 m of latitude.
                    elementNode.SetAttribute( "longitude", longitude[cornerX].ToString( "F6", System.Globalization.CultureInfo.InvariantCulture ) );
                    elementNode.SetAttribute( "latitude", latitude[cornerY].ToString( "F6", System.Globalization.CultureInfo.InvariantCulture ) );
                    elementRefPoint.AppendChild( elementNode );

                    elementRoot.AppendChild( elementRefPoint );
                }
            }

            // An existing .mcx of the same name is overwritten.
            xmlDoc.Save( filenameRoot );
        }
    }
}
