/*
 * Writes a rendered map as a KMZ archive: a zip holding image tiles plus a doc.kml that places
 * each tile as a GroundOverlay. ReferencePoints and TileSize must be set before Start, which
 * builds the KML skeleton, opens the uncompressed zip and derives how many incoming tiles are
 * merged into one image. AddMapTile either writes a tile straight away or collects it in a
 * MergedBitmap until that group is complete. Finish writes the leftover partial groups and then
 * appends doc.kml as the last entry. The zip stream, the KML document and the remaining tile
 * budget are shared by all these calls.
 */
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Xml;

namespace OpenGisMaps
{
    public class OpenGisMapsSave : SynoLix.MyPluginSettings, SynoLix.IMapSavePlugin
    {
        /// <summary>
        /// Index 0 supplies the north and west edges of the region and index 1 the south and east
        /// edges, so Start needs at least two entries.
        /// </summary>
        private SynoLix.stReferencePoint[] m_ReferencePoints;
        private String m_filename;
        private XmlDocument m_kmlDoc;
        private ZipOutputStream m_zipStream;
        /// <summary>
        /// Remaining number of images that may still be written; AddKmzTile decrements it and both
        /// add methods stop once it reaches zero.
        /// </summary>
        private int m_tileCount;
        /// <summary>
        /// Starts equal to the element size, but after Start it holds the merged image size used to
        /// number tile file names.
        /// </summary>
        protected SynoLix.Size m_tileSize;
        /// <summary>
        /// Size of one incoming tile as set through TileSize; Start leaves it unchanged.
        /// </summary>
        protected SynoLix.Size m_tileElementSize;
        /// <summary>
        /// Number of incoming tiles merged horizontally (and, in the next field, vertically) into
        /// one written image; never less than 1 after Start.
        /// </summary>
        private int m_multiplyX;
        private int m_multiplyY;

        public string Name
        {
            get { return "Opengis kmz map"; }
        }
        public string Description
        {
            get { return "Opengis kmz map save files"; }
        }
        public string FileExtension
        {
            get { return "kmz"; }
        }

        public SynoLix.stReferencePoint[] ReferencePoints
        {
            set { m_ReferencePoints = value; }
        }

        public SynoLix.Size TileSize
        {
            // Sets both sizes; Start later widens m_tileSize by the merge factors.
            set { m_tileElementSize = m_tileSize = value; }
        }

        /// <summary>
        /// The width, height and projection arguments are not read; the region comes from
        /// m_ReferencePoints and the merge factors come from the settings.
        /// </summary>
        public bool Start(string filename, int width, int height, string[] projection)
        {
            m_filename = filename;

            // Create a new KML file
            m_kmlDoc = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = m_kmlDoc.CreateXmlDeclaration("1.0", null, null);
            m_kmlDoc.AppendChild(xmldecl);

            // Created without a namespace URI; the xmlns attributes only appear in the saved
            // output, so child elements that copy NamespaceURI also have none, and the unprefixed
            // XPath in AddKmzTile still matches.
            XmlElement kmlElement = m_kmlDoc.CreateElement("kml");
            m_kmlDoc.AppendChild(kmlElement);

            kmlElement.SetAttribute("xmlns", "http://www.opengis.net/kml/2.2");
            kmlElement.SetAttribute("xmlns:gx", "http://www.google.com/kml/ext/2.2");
            kmlElement.SetAttribute("xmlns:kml", "http://www.opengis.net/kml/2.2");
            kmlElement.SetAttribute("xmlns:atom", "http://www.w3.org/2005/Atom");

            XmlElement kmlDoc = m_kmlDoc.CreateElement("Document", kmlElement.NamespaceURI);
            kmlElement.AppendChild(kmlDoc);

            XmlSimpleText(kmlDoc, "name", Path.GetFileNameWithoutExtension(m_filename));

            XmlElement kmlRegion = m_kmlDoc.CreateElement("Region", kmlDoc.NamespaceURI);
            kmlDoc.AppendChild(kmlRegion);

            XmlElement kmlBox = m_kmlDoc.CreateElement("LatLonAltBox", kmlRegion.NamespaceURI);
            kmlRegion.AppendChild(kmlBox);

            XmlSimpleText(kmlBox, "north", m_ReferencePoints[0].latitude.ToString("f6", CultureInfo.InvariantCulture));
            XmlSimpleText(kmlBox, "south", m_ReferencePoints[1].latitude.ToString("f6", CultureInfo.InvariantCulture));
            XmlSimpleText(kmlBox, "east", m_ReferencePoints[1].longitude.ToString("f6", CultureInfo.InvariantCulture));
            XmlSimpleText(kmlBox, "west", m_ReferencePoints[0].longitude.ToString("f6", CultureInfo.InvariantCulture));

            // Create a new Zip file
            m_zipStream = new ZipOutputStream(File.Create(m_filename));
            // compression (0 - stored to 9 - means best compression)
            m_zipStream.SetLevel(0);
            m_zipStream.UseZip64 = UseZip64.Off;

            // The unboxing cast requires the setting to be stored as an int, which is how
            // GetDefaultSettings supplies it.
            int imgMaxImageSize = (int)m_settings["Max_Tile_Size"];
            if (imgMaxImageSize <= 0)
                imgMaxImageSize = 1;

            // Integer division gives whole tiles per merged image, e.g. a 1024 limit with 256×256
            // tiles gives 4×4; with 300-pixel tiles it gives 3, so the merged image is 900 wide.
            m_multiplyX = imgMaxImageSize / m_tileElementSize.Width;
            m_multiplyY = imgMaxImageSize / m_tileElementSize.Height;
            if (m_multiplyX < 1) m_multiplyX = 1;
            if (m_multiplyY < 1) m_multiplyY = 1;

            m_tileSize = new SynoLix.Size(m_tileElementSize.Width * m_multiplyX, m_tileElementSize.Height * m_multiplyY);

            m_mergedTiles = new List<MergedBitmap>();

            // A value of zero or less disables the limit by using int.MaxValue.
            m_tileCount = (int)m_settings["Max_Tile_Count"];
            if (m_tileCount <= 0)
                m_tileCount = int.MaxValue;
            
            return true;
        }

        private List<MergedBitmap> m_mergedTiles;

        public void AddMapTile(Point position, Bitmap bmp, SynoLix.RectangleD llBoundingBox)
        {
            // Once the budget is spent, incoming tiles are ignored rather than buffered.
            if (m_tileCount <= 0)
                return;

            // With a 1×1 factor no merging is needed, so the tile is written directly.
            if (m_multiplyX == 1 && m_multiplyY == 1)
            {
                AddKmzTile(position, bmp, llBoundingBox);
                return;
            }

            foreach( MergedBitmap mg in m_mergedTiles )
            {
                if( mg.IsMyTile( position ) )
                {
                    mg.AddTile(position, bmp, llBoundingBox);
                    if (mg.Full)
                    {
                        Bitmap mergedBitmap = mg.ToBitmap();
                        AddKmzTile(mg.Position, mergedBitmap, mg.BoundingBox);
                        mergedBitmap.Dispose();

                        // Removing from the list inside the foreach is safe here only because the
                        // method returns right after.
                        m_mergedTiles.Remove(mg);
                        mg.Dispose();
                    }
                    return;
                }
            }

            // No existing group covers this position, so a new one is started; its origin is
            // snapped from this first tile.
            MergedBitmap mb = new MergedBitmap(m_tileElementSize, m_multiplyX, m_multiplyY);
            mb.AddTile(position, bmp, llBoundingBox);
            m_mergedTiles.Add(mb);
        }

        private void AddKmzTile(Point position, Bitmap bmp, SynoLix.RectangleD llBoundingBox)
        {
            if (m_tileCount <= 0)
                return;

            m_tileCount--;

            // add a tile to KML
            String tileName = "_" + (position.X / m_tileSize.Width) + "_" + (position.Y / m_tileSize.Height);

            // The extension is the first Image_Format entry used as it stands ("Jpg" or "Png"),
            // and the same name is the href in the overlay.
            String tileFilename = Path.GetFileNameWithoutExtension(m_filename) + tileName + "." + ((string[])m_settings["Image_Format"])[0];
            ZipEntry imgEntry = new ZipEntry(tileFilename);

            imgEntry.DateTime = DateTime.Now;
            m_zipStream.PutNextEntry(imgEntry);

            // Only "Jpg" and "Png" write image data; any other value leaves the zip entry empty
            // but still adds the overlay.
            switch (((string[])m_settings["Image_Format"])[0])
            {
                case "Jpg":
                    // Only the first element of the Jpeg_Quality array is used as the encoder
                    // quality.
                    int imageQuality = ((int[])m_settings["Jpeg_Quality"])[0];
                    try
                    {
                        ImageCodecInfo encoder = GetEncoderInfo("image/jpeg");

                        // Quality
                        EncoderParameters encoderParams = new EncoderParameters(1);
                        encoderParams.Param[0] = new EncoderParameter(Encoder.Quality, imageQuality);
                        bmp.Save(m_zipStream, encoder, encoderParams);
                    }
                    catch (Exception e)
                    {
                        // The exception is shown to the user and processing continues, so the
                        // overlay below is still added.
                        SynoLix.FormMainUI.MessageBox(e.ToString(), System.Windows.Forms.MessageBoxIcon.Error);
                    }
                    break;

                case "Png":
                    // GDI+ needs a seekable stream to encode PNG, which the zip stream is not, so
                    // the image is encoded in memory and then copied into the entry.
                    MemoryStream ms = new MemoryStream();
                    bmp.Save(ms, ImageFormat.Png);
                    ms.WriteTo(m_zipStream);
                    ms.Dispose();
                    break;
            }

            // calculate lat/long locations
            double boxWest = llBoundingBox.X;
            double boxNorth = llBoundingBox.Y;
            double boxEast = llBoundingBox.X + llBoundingBox.Width;
            double boxSouth = llBoundingBox.Y + llBoundingBox.Height;

            // add to KML file
            XmlNode kmlWork = m_kmlDoc.SelectSingleNode("/kml/Document");

            XmlElement kmlgroundOverlay = m_kmlDoc.CreateElement("GroundOverlay", kmlWork.NamespaceURI);
            kmlWork.AppendChild(kmlgroundOverlay);

            XmlSimpleText(kmlgroundOverlay, "name", Path.GetFileNameWithoutExtension(tileFilename));

            XmlElement kmlIcon = m_kmlDoc.CreateElement("Icon", kmlgroundOverlay.NamespaceURI);
            kmlgroundOverlay.AppendChild(kmlIcon);
            XmlSimpleText(kmlIcon, "href", tileFilename);

            XmlElement kmlLatLongBox = m_kmlDoc.CreateElement("LatLonBox", kmlgroundOverlay.NamespaceURI);
            kmlgroundOverlay.AppendChild(kmlLatLongBox);
            XmlSimpleText(kmlLatLongBox, "north", boxNorth.ToString("f6", CultureInfo.InvariantCulture));
            XmlSimpleText(kmlLatLongBox, "south", boxSouth.ToString("f6", CultureInfo.InvariantCulture));
            XmlSimpleText(kmlLatLongBox, "east", boxEast.ToString("f6", CultureInfo.InvariantCulture));
            XmlSimpleText(kmlLatLongBox, "west", boxWest.ToString("f6", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Must be called once, after the last AddMapTile; it closes the zip, so no tiles can be
        /// added afterwards.
        /// </summary>
        public void Finish()
        {
            // Incomplete groups are still written; ToBitmap fills their missing cells with white.
            // They go through AddKmzTile, so they are dropped if the tile budget is already used
            // up.
            foreach( MergedBitmap mg in m_mergedTiles )
            {
                Bitmap mb = mg.ToBitmap();
                AddKmzTile(mg.Position, mb, mg.BoundingBox);
                mb.Dispose();
                mg.Dispose();
            }
            m_mergedTiles = null;

            // doc.kml is written after every image entry, so its overlays list every tile that was
            // written.
            ZipEntry kmlEntry = new ZipEntry("doc.kml");
            kmlEntry.DateTime = DateTime.Now;
            m_zipStream.PutNextEntry(kmlEntry);

            // clean it up and write it out;
            m_kmlDoc.PreserveWhitespace = false;
            m_kmlDoc.Normalize();
            m_kmlDoc.Save(m_zipStream);
            m_zipStream.Finish();
            m_zipStream.Close();
            m_zipStream.Dispose();
        }

        /// <summary>
        /// Creates the child in the parent's namespace so the element tree keeps one consistent
        /// namespace.
        /// </summary>
        private void XmlSimpleText(XmlNode parent, string nodeName, string value)
        {
            XmlElement element = parent.OwnerDocument.CreateElement(nodeName, parent.NamespaceURI);
            element.InnerText = value;
            parent.AppendChild(element);
        }

        /// <summary>
        /// Both maxima report no size limit to the caller, since large maps are split into tiles
        /// anyway.
        /// </summary>
        public int MaxWidth
        {
            get { return int.MaxValue; }
        }

        public int MaxHeight
        {
            get { return int.MaxValue; }
        }

        public bool CheckAllowedProjections(string[] projectionNames)
        {
            return true;
        }

        public bool PrepareValues(Dictionary<string, string> values)
        {
            return true;
        }

        /// <summary>
        /// Image_Format and Jpeg_Quality are arrays and only element 0 of each is read;
        /// Max_Tile_Size is in pixels and Max_Tile_Count is a number of images, where zero or less
        /// means unlimited.
        /// </summary>
        public override Dictionary<string, object> GetDefaultSettings()
        {
            Dictionary<string, object> defaults = new Dictionary<string, object>();
            defaults.Add("Image_Format", new String[] { "Jpg", "Png" });
            defaults.Add("Jpeg_Quality", new Int32[] { 75, 1, 100 });
            defaults.Add("Max_Tile_Size", 1024);
            defaults.Add("Max_Tile_Count", 100);
            return defaults;
        }

        /// <summary>
        /// Linear search over the installed GDI+ encoders by MIME type; returns null when none
        /// matches.
        /// </summary>
        private ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.MimeType == mimeType)
                {
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects up to multiplyX × multiplyY equally sized tiles of one grid-aligned block so
        /// they can be written as one image with a combined bounding box.
        /// </summary>
        private class MergedBitmap : IDisposable
        {
            private int x0,y0,width,height;
            Bitmap[,] m_bitmaps;
            SynoLix.Size m_tileSize;
            private SynoLix.RectangleD llBoundingBox;

            public MergedBitmap(SynoLix.Size tileSize, int multiplyX, int multiplyY)
            {
                // Int32.MinValue marks that no tile has been added yet; the first AddTile replaces
                // it with the real origin.
                x0 = Int32.MinValue;
                y0 = Int32.MinValue;

                m_tileSize = tileSize;
                width = tileSize.Width * multiplyX;
                height = tileSize.Height * multiplyY;
                m_bitmaps = new Bitmap[multiplyX, multiplyY];

                for (int i = 0; i < multiplyX; i++)
                    for (int j = 0; j < multiplyY; j++)
                        m_bitmaps[i, j] = null;
            }

            public bool IsMyTile(Point position)
            {
                // Before the first tile is added the origin is Int32.MinValue, and this test is
                // only used on groups that already hold a tile.
                return position.X >= x0 && position.X < x0+width && position.Y >= y0 && position.Y < y0+height;
            }

            public void AddTile(Point position, Bitmap bmp, SynoLix.RectangleD llBoundingBox)
            {
                if (x0 == Int32.MinValue)
                {
                    // Snaps to the block containing the tile, e.g. width 1024 and X 1536 give x0
                    // 1024; the tile then lands in cell (1536-1024)/256 = 2 for 256-pixel tiles.
                    x0 = position.X / width * width;
                    y0 = position.Y / height * height;

                    this.llBoundingBox = llBoundingBox;
                }

                int i = (position.X - x0) / m_tileSize.Width;
                int j = (position.Y - y0) / m_tileSize.Height;

                // A clone is stored so the caller may dispose its bitmap after the call; this
                // group disposes the clone itself.
                m_bitmaps[i, j] = (Bitmap)bmp.Clone();

                double minx = this.llBoundingBox.X;
                double miny = this.llBoundingBox.Y;
                double maxx = this.llBoundingBox.X + this.llBoundingBox.Width;
                double maxy = this.llBoundingBox.Y + this.llBoundingBox.Height;

                // Grows the box by taking the smallest west, the largest Y (north), the largest
                // east edge and the smallest Y plus Height (south).
                if (llBoundingBox.X < minx)
                    minx = llBoundingBox.X;
                if (llBoundingBox.Y > miny)
                    miny = llBoundingBox.Y;
                if (llBoundingBox.X + llBoundingBox.Width > maxx)
                    maxx = llBoundingBox.X + llBoundingBox.Width;
                if (llBoundingBox.Y + llBoundingBox.Height < maxy)
                    maxy = llBoundingBox.Y + llBoundingBox.Height;

                this.llBoundingBox = new SynoLix.RectangleD(minx, miny, maxx - minx, maxy - miny);
            }

            public bool Full
            {
                get
                {
                    // True only when every cell holds a bitmap, which is when AddMapTile writes
                    // and discards the group early.
                    for( int i=0; i<m_bitmaps.GetLength(0); i++ )
                        for (int j = 0; j < m_bitmaps.GetLength(1); j++)
                            if (m_bitmaps[i, j] == null)
                                return false;

                    return true;
                }
            }

            public Bitmap ToBitmap()
            {
                int imageWidth = 1;
                int imageHeight = 1;

                // The output is only as large as the farthest occupied cell, with a 1×1 minimum;
                // e.g. only cells (0,0) and (1,0) of 256-pixel tiles give 512×256.
                for (int i = 0; i < m_bitmaps.GetLength(0); i++)
                    for (int j = 0; j < m_bitmaps.GetLength(1); j++)
                        if( m_bitmaps[i,j] != null )
                        {
                            int tileRight = (i+1) * m_tileSize.Width;
                            int tileBottom = (j+1) * m_tileSize.Height;

                            if (tileRight > imageWidth)
                                imageWidth = tileRight;
                            if (tileBottom > imageHeight)
                                imageHeight = tileBottom;
                        }

                Bitmap image = new Bitmap(imageWidth, imageHeight, PixelFormat.Format24bppRgb);
                Graphics dstGraph = Graphics.FromImage(image);

                for (int i = 0; i < m_bitmaps.GetLength(0); i++)
                    for (int j = 0; j < m_bitmaps.GetLength(1); j++)
                    {
                        // Empty cells are painted white; any outside the computed size are simply
                        // clipped.
                        if (m_bitmaps[i, j] == null)
                            dstGraph.FillRectangle(Brushes.White, i * m_tileSize.Width, j * m_tileSize.Height, m_tileSize.Width, m_tileSize.Height);
                        else
                        {
                            Bitmap srcBitmap = m_bitmaps[i, j];
                            // Each tile is drawn at its own pixel size, so a smaller tile leaves
                            // the rest of its cell unpainted.
                            dstGraph.DrawImage(srcBitmap, i * m_tileSize.Width, j * m_tileSize.Height, srcBitmap.Width, srcBitmap.Height);
                        }
                    }

                dstGraph.Dispose();

                return image;
            }

            /// <summary>
            /// Top-left pixel of the block, which AddKmzTile divides by the merged size to name the
            /// file.
            /// </summary>
            public Point Position { get { return new Point(x0, y0); } }

            public SynoLix.RectangleD BoundingBox { get { return llBoundingBox; } }

            /// <summary>
            /// Disposes only the stored clones; images returned by ToBitmap belong to the caller.
            /// </summary>
            public void Dispose()
            {
                for (int i = 0; i < m_bitmaps.GetLength(0); i++)
                    for (int j = 0; j < m_bitmaps.GetLength(1); j++)
                        if (m_bitmaps[i, j] != null)
                            m_bitmaps[i, j].Dispose();
            }
        }
    }
}
