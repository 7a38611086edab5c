/*
 * Writes a map image as a BSB/KAP chart file in three phases that must be called in order. Start
 * writes the text header from the reference points and projection, and allocates a table of 2^24
 * counters, one per RGB value. AddMapTile caches each tile in a temporary file and counts its
 * colors. Finish reduces the counted colors to at most 127 with a median cut over color cubes,
 * appends the palette, then rebuilds rows band by band from the cached tiles. Each row is written
 * run-length encoded, followed by a table of row offsets.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using SynoLix;

namespace BsbKapMaps
{
    public class MapSave : MyPluginSettings, IMapSavePlugin
    {
        /// <summary>
        /// A box in RGB space, given by inclusive bounds f..t per channel, plus the pixel count and
        /// per-channel histograms of the pixels inside it; count stays -1 until Recalculate runs.
        /// </summary>
        private class stColorCube
        {
            public int count = -1;
            public byte fR, tR, fG, tG, fB, tB;
            public int[] cntR, cntG, cntB;

            public void FillAllSpace()
            {
                fR = fG = fB = 0;
                tR = tG = tB = 255;
            }

            /// <summary>
            /// Copies only the bounds; count and histograms are left unset, so Recalculate must run
            /// before Size, Split or MidColor is used on the copy.
            /// </summary>
            public stColorCube Copy()
            {
                stColorCube result = new stColorCube();
                result.fR = fR;
                result.tR = tR;
                result.fG = fG;
                result.tG = tG;
                result.fB = fB;
                result.tB = tB;
                return result;
            }

            /// <summary>
            /// Pixel count times (volume - 1), so a cube shrunk to a single color scores 0 whatever
            /// its count, and Finish never splits it.
            /// </summary>
            public double Size
            {
                get
                {
                    return count * (double)((tR - fR + 1) * (tG - fG + 1) * (tB - fB + 1) - 1);
                }
            }

            /// <summary>
            /// stats is indexed by (r &lt;&lt; 16) | (g &lt;&lt; 8) | b, the same packing
            /// AddMapTile uses. Each bound then moves inward past empty planes, stopping when from
            /// equals to, so the box hugs its pixels.
            /// </summary>
            public void Recalculate(int[] stats)
            {
                count = 0;
                cntR = new int[256];
                cntG = new int[256];
                cntB = new int[256];
                for (int i = 0; i < stats.Length; i++)
                {
                    if (stats[i] != 0)
                    {
                        int r = i >> 16;
                        int g = (i >> 8) & 0xFF;
                        int b = i & 0xFF;
                        if (r >= fR && r <= tR && g >= fG && g <= tG && b >= fB && b <= tB)
                        {
                            count += stats[i];
                            cntR[r] += stats[i];
                            cntG[g] += stats[i];
                            cntB[b] += stats[i];
                        }
                    }
                }
                while (cntR[fR] == 0 && fR < tR) fR++;
                while (cntG[fG] == 0 && fG < tG) fG++;
                while (cntB[fB] == 0 && fB < tB) fB++;
                while (cntR[tR] == 0 && fR < tR) tR--;
                while (cntG[tG] == 0 && fG < tG) tG--;
                while (cntB[tB] == 0 && fB < tB) tB--;
            }

            /// <summary>
            /// Halves the cube along its widest axis at the plane where the cumulative count first
            /// reaches half. Ties fall through to G, then B.
            /// </summary>
            public void Split(out stColorCube cube1, out stColorCube cube2)
            {
                cube1 = Copy();
                cube2 = Copy();
                int width = tR - fR + 1;
                int height = tG - fG + 1;
                int depth = tB - fB + 1;
                int p, sum;
                if (width > height && width > depth)
                {
                    for (p = fR, sum = 0; p <= tR; p++)
                    {
                        sum += cntR[p];
                        // Example: red planes 10..12 with counts 1, 5, 1 give count 7 and a target
                        // of 3; the sum reaches 6 at p = 11, so cube1 keeps red 10..10 and cube2
                        // gets 11..12.
                        if (sum >= count / 2) break;
                    }
                    // If the first plane alone reaches half, p moves one step so cube1 keeps that
                    // plane and cube2 is not the whole cube.
                    if (p == fR) p++;
                    cube1.tR = (byte)(p - 1);
                    cube2.fR = (byte)p;
                }
                else if (height > depth)
                {
                    for (p = fG, sum = 0; p <= tG; p++)
                    {
                        sum += cntG[p];
                        if (sum >= count / 2) break;
                    }
                    if (p == fG) p++;
                    cube1.tG = (byte)(p - 1);
                    cube2.fG = (byte)p;
                }
                else
                {
                    for (p = fB, sum = 0; p <= tB; p++)
                    {
                        sum += cntB[p];
                        if (sum >= count / 2) break;
                    }
                    if (p == fB) p++;
                    cube1.tB = (byte)(p - 1);
                    cube2.fB = (byte)p;
                }
            }

            /// <summary>
            /// The palette color is the per-channel median: for each channel, the first value whose
            /// running count reaches half the cube's pixels.
            /// </summary>
            public byte[] MidColor
            {
                get
                {
                    byte r, g, b;
                    int sum;
                    for (r = fR, sum = 0; r <= tR; r++)
                    {
                        sum += cntR[r];
                        if (sum >= count / 2) break;
                    }
                    for (g = fG, sum = 0; g <= tG; g++)
                    {
                        sum += cntG[g];
                        if (sum >= count / 2) break;
                    }
                    for (b = fB, sum = 0; b <= tB; b++)
                    {
                        sum += cntB[b];
                        if (sum >= count / 2) break;
                    }
                    return new byte[3] { r, g, b };
                }
            }
        }

        /// <summary>
        /// A tile saved to a temporary file by AddMapTile, kept until Finish copies its pixels into
        /// a row band.
        /// </summary>
        private struct stCachedTile
        {
            public Point position;
            public string filename;
            public RectangleD llBoundingBox;
        }

        List<stCachedTile> m_cachedFiles = new List<stCachedTile>();

        protected stReferencePoint[] m_ReferencePoints;
        protected SynoLix.Size m_tileSize;
        private string m_filename;
        private System.Drawing.Size m_imageSize;
        /// <summary>
        /// One counter per 24-bit color, about 16.7 million ints; allocated by Start, filled by
        /// AddMapTile, released at the end of Finish.
        /// </summary>
        int[] m_stats;
        /// <summary>
        /// The tallest tile added so far; Finish builds and writes rows in bands of this height.
        /// </summary>
        int m_maxTileHeight;
        /// <summary>
        /// Set by PrepareValues and read by Start, so PrepareValues must be called first.
        /// </summary>
        Dictionary<string, string> m_prepareValues;

#region IMapSavePlugin
        public string Name
        {
            get { return "BSB.KAP map"; }
        }

        public string Description
        {
            get
            {
                return "BSB.KAP map save files";
            }
        }

        public string FileExtension
        {
            get
            {
                return "kap";
            }
        }

        public stReferencePoint[] ReferencePoints
        {
            set { m_ReferencePoints = value; }
        }

        public SynoLix.Size TileSize
        {
            set
            {
                m_tileSize = value;
            }
        }

        /// <summary>
        /// Needs ReferencePoints set with at least two entries. The first two serve as opposite
        /// corners for the scale and the PLY outline, and every entry is written as a REF line.
        /// </summary>
        public bool Start(string filename, int width, int height, string[] projection)
        {
            double[] lat = new double[2];
            double[] lon = new double[2];
            lat[0] = m_ReferencePoints[0].latitude;
            lon[0] = m_ReferencePoints[0].longitude;
            lat[1] = m_ReferencePoints[1].latitude;
            lon[1] = m_ReferencePoints[1].longitude;
            string projectionName = "MERCATOR";
            // projection holds up to three optional entries: name, semicolon-separated parameters
            // and datum. Missing or empty ones fall back to MERCATOR, UNKNOWN and WGS84.
            if (projection != null && projection.Length > 0 && !string.IsNullOrEmpty(projection[0]))
            {
                projectionName = projection[0].ToUpper();
            }
            string projectionParameter = string.Empty;
            int i;
            if (projection != null && projection.Length > 1 && !string.IsNullOrEmpty(projection[1]))
            {
                // Turns "a;b;c" into "a,b,c" for the PP field.
                string[] parameters = projection[1].Split(';');
                for (i = 0; i < parameters.Length; i ++)
                {
                    if (projectionParameter.Length > 0)
                    {
                        projectionParameter += ",";
                    }
                    projectionParameter += parameters[i];
                }
            }
            string datum = "WGS84";
            if (projection != null && projection.Length > 2 && !string.IsNullOrEmpty(projection[2]))
            {
                datum = projection[2].ToUpper();
            }
            Ellipsoid el = new Ellipsoid();
            el.latitude = lat[0];
            el.longitude = lon[0];
            el.latitude2 = lat[1];
            el.longitude2 = lon[1];
            // Distance between the two reference points divided by the pixel diagonal gives ground
            // distance per pixel.
            double geographicScale = el.GetDistance() / Math.Sqrt(width * (double)width + height * (double)height);
            m_imageSize = new System.Drawing.Size(width, height);
            m_filename = filename;
            TextWriter sw =
                new StreamWriter(m_filename, false, Encoding.ASCII, 1024);
            sw.WriteLine("! Created by SynoLix (TM)");
            foreach (KeyValuePair<string, string> v in m_prepareValues)
            {
                sw.WriteLine("! " + v.Value);
            }
            sw.WriteLine("VER/2.0");
            sw.WriteLine(@"BSB/NA=" + Path.GetFileNameWithoutExtension(filename));
            sw.WriteLine("    NU=,RA=" + width + "," + height + ",DU=72");
            // At the DU=72 resolution, distance per pixel times 72 / 2.54 * 100 gives the SC
            // figure. For example, 10 per pixel writes SC=28346.
            sw.WriteLine("KNP/SC=" +
                (geographicScale * 72 / 2.54 * 100).ToString("f0", CultureInfo.InvariantCulture) +
                ",GD=" + datum + ",PR=" + projectionName +
                ",PP=" + (string.IsNullOrEmpty(projectionParameter) ? "UNKNOWN" : projectionParameter));
            sw.WriteLine("    PI=0.0,SP=,SK=0.0,TA=90.0");
            sw.WriteLine("    UN=METERS,SD=MEAN SEA LEVEL");
            sw.WriteLine("    DX=" + geographicScale.ToString("f2", CultureInfo.InvariantCulture) +
                ",DY=" + geographicScale.ToString("f2", CultureInfo.InvariantCulture));
            sw.WriteLine("OST/1");
            for (i = 0; i < m_ReferencePoints.Length; i ++)
            {
                stReferencePoint r = m_ReferencePoints[i];
                sw.WriteLine("REF/" + (i + 1) + "," +
                    r.x + "," + r.y + "," +
                    r.latitude.ToString("f6", CultureInfo.InvariantCulture) + "," +
                    r.longitude.ToString("f6", CultureInfo.InvariantCulture));
            }
            // The outline uses the two corners' latitudes and longitudes in the order (lat0,lon0),
            // (lat1,lon0), (lat1,lon1), (lat0,lon1).
            sw.WriteLine("PLY/1," + lat[0].ToString("f6", CultureInfo.InvariantCulture) + "," + lon[0].ToString("f6", CultureInfo.InvariantCulture));
            sw.WriteLine("PLY/2," + lat[1].ToString("f6", CultureInfo.InvariantCulture) + "," + lon[0].ToString("f6", CultureInfo.InvariantCulture));
            sw.WriteLine("PLY/3," + lat[1].ToString("f6", CultureInfo.InvariantCulture) + "," + lon[1].ToString("f6", CultureInfo.InvariantCulture));
            sw.WriteLine("PLY/4," + lat[0].ToString("f6", CultureInfo.InvariantCulture) + "," + lon[1].ToString("f6", CultureInfo.InvariantCulture));
            sw.WriteLine("DTM/0,0");
            sw.WriteLine("CPH/0");
            sw.WriteLine("IFM/7");
            // Colortable will be writen later
            sw.Close();

            // A new int array is already zeroed, so the Clear only matters if the array were
            // reused.
            m_stats = new int[256 * 256 * 256];
            Array.Clear(m_stats, 0, m_stats.Length);

            return true;
        }

        /// <summary>
        /// The bitmap is saved to disk so that only the color counts, not the pixels, stay in
        /// memory until Finish.
        /// </summary>
        public void AddMapTile(Point position, System.Drawing.Bitmap bmp, RectangleD llBoundingBox)
        {
            stCachedTile t;
            t.position = position;
            t.llBoundingBox = llBoundingBox;
            t.filename = Path.GetTempFileName();
            bmp.Save(t.filename);
            m_cachedFiles.Add(t);
            if (bmp.Height > m_maxTileHeight) m_maxTileHeight = bmp.Height;
            BitmapData bmpData =
                bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, bmp.PixelFormat);
            // Reads three bytes per pixel with no row padding, in B, G, R order; the packed index
            // puts the third byte in the red position.
            byte[] clr = new byte[bmp.Width * bmp.Height * 3];
            Marshal.Copy(bmpData.Scan0, clr, 0, clr.Length);
            for (int i = 0; i < clr.Length; i += 3)
            {
                int istat = (clr[i + 2] << 16) + (clr[i + 1] << 8) + clr[i];
                m_stats[istat]++;
            }
            bmp.UnlockBits(bmpData);
        }

        /// <summary>
        /// Needs Start and every AddMapTile call to have run first; it appends to the file Start
        /// created.
        /// </summary>
        public void Finish()
        {
            int statusHandle = FormMainUI.StatusText("Converting image to 127 colors");
            List<stColorCube> cubes = new List<stColorCube>();
            cubes.Add(new stColorCube());
            cubes[0].FillAllSpace();
            cubes[0].Recalculate(m_stats);
            // Each pass splits the cube with the largest Size. The loop stops at 127 cubes, or
            // when every cube is a single color, which can leave fewer.
            while (cubes.Count < 127)
            {
                double maxSize = 0;
                int maxIndex = 0;
                int i;
                for (i = 0; i < cubes.Count; i ++)
                {
                    if (cubes[i].Size > maxSize)
                    {
                        maxSize = cubes[i].Size;
                        maxIndex = i;
                    }
                }
                if (maxSize == 0) break;
                stColorCube c1, c2;
                cubes[maxIndex].Split(out c1, out c2);
                c1.Recalculate(m_stats);
                c2.Recalculate(m_stats);
                cubes.RemoveAt(maxIndex);
                cubes.Add(c1);
                cubes.Add(c2);
            }

            if (cubes.Count < 1) return;

            byte[][] palette = new byte[cubes.Count][];
            for (int i = 0; i < cubes.Count; i ++)
            {
                palette[i] = cubes[i].MidColor;
            }

            // The RGB lines are appended after the header; they are numbered from 1 to match the
            // pixel values written below.
            TextWriter sw =
                new StreamWriter(m_filename, true, Encoding.ASCII, 1024);
            for (int i = 0; i < palette.Length; i ++)
            {
                sw.WriteLine("RGB/" + (i + 1) + "," + 
                    palette[i][0] + "," + palette[i][1] + "," + palette[i][2]);
            }
            sw.Close();

            FileStream fs =
                new FileStream(m_filename, FileMode.Append, FileAccess.Write);

            // Three fixed bytes separate the text header from the row data. The third equals the
            // IFM value that Start wrote.
            fs.WriteByte(0x1A);
            fs.WriteByte(0x00);
            fs.WriteByte(0x07);

            List<uint> rowTable = new List<uint>();
            // Holds one band of rows. It is reallocated for every band so that pixels no tile
            // covers stay 0.
            byte[][] tile = new byte[m_maxTileHeight][];
            for (int y = 0; y < m_imageSize.Height; y += m_maxTileHeight)
            {
                FormMainUI.StatusText(statusHandle, "Writing rows " + y + "-" + (y + m_maxTileHeight - 1));
                for (int l = 0; l < m_maxTileHeight; l ++)
                {
                    tile[l] = new byte[m_imageSize.Width];
                }
                for (int i = 0; i < m_cachedFiles.Count; i ++)
                {
                    stCachedTile t = m_cachedFiles[i];
                    // Tiles whose top edge is at or above the band start are decoded, written into
                    // the band at their X position, then deleted. The index steps back after
                    // RemoveAt so the following tile is not skipped.
                    if (t.position.Y <= y)
                    {
                        int toffset;
                        System.Drawing.Bitmap bmp = (System.Drawing.Bitmap)System.Drawing.Bitmap.FromFile(t.filename);
                        toffset = t.position.Y - y;
                        BitmapData bmpData =
                            bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, bmp.PixelFormat);
                        byte[] clr = new byte[bmp.Width * bmp.Height * 3];
                        Marshal.Copy(bmpData.Scan0, clr, 0, clr.Length);
                        int ty, offset, tx;
                        for (ty = 0, offset = 0; ty < bmp.Height; ty ++)
                        {
                            for (tx = 0; tx < bmp.Width; tx ++)
                            {
                                tile[ty + toffset][tx + t.position.X] =
                                    (byte)(FromPalette(clr[offset + 2], clr[offset + 1], clr[offset], palette) + 1);
                                offset += 3;
                            }
                        }
                        bmp.UnlockBits(bmpData);
                        bmp.Dispose();
                        File.Delete(t.filename);
                        m_cachedFiles.RemoveAt(i);
                        i --;
                    }
                }
                // The last band is cut off at the image height, so padding rows past the bottom
                // are not written.
                for (int l = 0; l < m_maxTileHeight && y + l < m_imageSize.Height; l ++)
                {
                    // Records each row's starting offset for the index table. Each row is its
                    // 1-based number, its RLE data, then a zero terminator.
                    rowTable.Add((uint)fs.Position);

                    WriteRLEnumber(fs, y + l + 1);
                    WriteRLErow(fs, tile[l]);
                    fs.WriteByte(0x00);
                }
            }

            // One extra entry, the offset where the table itself begins, follows the row offsets.
            // All entries are written as 4-byte big-endian values.
            rowTable.Add((uint)fs.Position);
            for (int i = 0; i < rowTable.Count; i ++)
            {
                uint pos;
                pos = rowTable[i];
                fs.WriteByte((byte)(pos >> 24 & 0xFF));
                fs.WriteByte((byte)(pos >> 16 & 0xFF));
                fs.WriteByte((byte)(pos >> 8 & 0xFF));
                fs.WriteByte((byte)(pos & 0xFF));
            }

            fs.Close();
            m_stats = null;
            FormMainUI.StatusText(statusHandle, null);
        }
#endregion

        public int MaxWidth
        {
            // Reads the first element of the settings array; GetDefaultSettings sets it to
            // int.MaxValue.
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

        public bool PrepareValues(Dictionary<string, string> values)
        {
            m_prepareValues = values;
            return true;
        }

        public override Dictionary<string, object> GetDefaultSettings()
        {
            Dictionary<string, object> settings = new Dictionary<string,object>();
            settings.Add("Maximum_Width", new int[] { int.MaxValue, 16, int.MaxValue });
            settings.Add("Maximum_Height", new int[] { int.MaxValue, 16, int.MaxValue });
            return settings;
        }

        private int Square(int val)
        {
            return val * val;
        }

        /// <summary>
        /// Picks the palette entry with the smallest squared RGB distance. Ties keep the earlier
        /// entry, and an empty palette returns 0.
        /// </summary>
        private byte FromPalette(int r, int g, int b, byte[][] palette)
        {
            int result = 0, metric = int.MaxValue;
            for (int i = 0; i < palette.Length; i ++)
            {
                int myMetric;
                myMetric = Square(r - palette[i][0]) + Square(g - palette[i][1]) + Square(b - palette[i][2]);
                if (myMetric < metric)
                {
                    result = i;
                    metric = myMetric;
                }
            }
            return (byte)result;
        }

        /// <summary>
        /// Writes a non-negative number in 7-bit groups, most significant first, with 0x80 set on
        /// every byte but the last. For example, 300 becomes 0x82 0x2C, and 0 becomes a single
        /// 0x00.
        /// </summary>
        private void WriteRLEnumber(FileStream fs, int number)
        {
            byte[] writeNumber = new byte[8];
            int k;
            for (k = 0; k < 8; k ++)
            {
                writeNumber[k] = (byte)(number & 0x7F);
                number >>= 7;
                if (number == 0)
                {
                    for (; k > 0; k--)
                    {
                        fs.WriteByte((byte)(writeNumber[k] | 0x80));
                    }
                    fs.WriteByte(writeNumber[0]);
                    break;
                }
            }
        }

        /// <summary>
        /// A value that differs from the next one is written as is. A run is written as the value
        /// with 0x80 set, followed by the number of extra repeats.
        /// </summary>
        private void WriteRLErow(FileStream fs, byte[] row)
        {
            int x, xx;
            for (x = 0; x < row.Length; x ++)
            {
                if (x + 1 == row.Length || row[x + 1] != row[x])
                {
                    fs.WriteByte(row[x]);
                    continue;
                }
                for (xx = x + 1; xx < row.Length; xx ++)
                {
                    if (row[x] != row[xx]) break;
                }
                fs.WriteByte((byte)(row[x] | 0x80));
                // Example: 5, 5, 5, 7 writes 0x85, then 2 for the two extra 5s, then 7.
                WriteRLEnumber(fs, xx - x - 1);
                // Jumps to the run's last index so the loop's increment lands on the first
                // differing value.
                x = xx - 1;
            }
        }
    }
}
