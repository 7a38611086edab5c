using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Threading;
using SynoLix;
using Size = System.Drawing.Size;

namespace BsbKapMaps
{
    /// <summary>
    /// Reads the text header and row index of a KAP file. Row blocks 256 pixels high are decoded on
    /// a thread pool worker, and tile requests are answered only through their callback.
    /// </summary>
    public class MapSource : IMapFileSourcePlugin
    {
        /// <summary>
        /// Name of the plugin displayed in program menus.
        /// </summary>
        public string Name { get { return "BSB.KAP map"; } }

        /// <summary>
        /// Description of the plugin.
        /// </summary>
        public string Description { get { return "BSB.KAP map files source"; } }

        /// <summary>
        /// Group or provider name of the plugin or null if not needed.
        /// </summary>
        /// <remarks>
        /// This name is used to group individual plugins by creator if needed. Every plugin
        /// of every attached DLL is invoked for configuration to DLL. For example, 
        /// when managing map layers, GMap.Net plugin DLL looks for plugin description
        /// strings beginning with "GMap:" and offers confifuration menu accordingly.
        /// If Group is null then the single plugin may be tried.
        /// </remarks>
        public string Group { get { return null; } }

        /// <summary>
        /// Copyright notice.
        /// </summary>
        public string Copyright { get { return null; } }

        /// <summary>
        /// Usable only in layer plugin array - holds the names of the maps where the layer plugin manages the layer
        /// </summary>
        public string[] IsLayerOnMaps { get { return null; } }

        /// <summary>
        /// Number in the menu order.
        /// </summary>
        /// <remarks>
        /// This number is used to determine placement of the plugin's menu 
        /// in the program menus. Numbers less than 100 are reserved for internal plugins.
        /// </remarks>
        public int MenuOrder { get { return 1; } }

        /// <summary>
        /// Pixel values are 7 bits (b &amp; 0x7F), so 128 entries cover them. An RGB/ index above
        /// 127 throws, and the header is then rejected as malformed.
        /// </summary>
        private byte[,] palette = new byte[128, 3];
        private string m_mapName;
        private Size m_bitmapSize;
        private float m_resolution;
        private string m_mapProjection;
        private string m_mapDatum;
        private string m_projectionParameters;
        private List<stReferencePoint> m_referencePoints;
        private uint[] m_rowIndex;

        private FileStream m_fileStream;
        private string m_filenameFullPath;
        public string FilenameFullPath { get { return m_filenameFullPath; } }

        /// <summary>
        /// Determines, based upon a map filename, whether the current plugin
        /// supports the file.
        /// </summary>
        /// <param name="filename">Full path of the file, possibly including URL parameters in http access mode</param>
        /// <returns>true if the plugin supports the specified file</returns>
        public bool IsMyFile(string filename) {
            string ext = Path.GetExtension(filename).ToLower();
            return ext == ".kap";
        }

        /// <summary>
        /// Filter for open map dialog file type for this map plugin
        /// </summary>
        public string FileFilter {
            get { return "BSB.KAP map file (*.kap)|*.kap"; }
        }

        /// <summary>
        /// Turn on the map plugin
        /// </summary>
        /// <returns>true if the map is turned on sucessfully</returns>
        public bool Start() {
            // Opening without a file is not supported.
            return false;
        }

        /// <summary>
        /// Turn on the map plugin
        /// </summary>
        /// <param name="filename">Full path of the file</param>
        /// <returns>true if the map is turned on sucessfully</returns>
        public bool StartWithFile(string filename) {
            int id = FormMainUI.StatusText("Loading map " + Path.GetFileName(filename));
            FormMainUI.WaitState = true;
            Application.DoEvents();

            m_filenameFullPath = null;
            m_rowIndex = null;

            // The header is read as ASCII lines up to the first line that starts with 0x1A.
            StreamReader sr = new StreamReader(filename, System.Text.Encoding.ASCII);
            List<string> header = new List<string>();
            while (!sr.EndOfStream) {
                if (sr.Peek() == 0x1A)
                    break;
                header.Add(sr.ReadLine());
            }
            // Combines the terminator with the next character. Only the pair 0x1A, 0x00 yields
            // 0x1A, and any other pair rejects the file.
            int headerEnd = sr.Read() | (sr.Read() << 8);
            sr.Close();
            if (headerEnd != 0x1A) {
                FormMainUI.StatusText(id, null);
                FormMainUI.WaitState = false;
                return false;
            }

            string tag = string.Empty;
            try {
                foreach (string s in header) {
                    string line = s;
                    // A line starting with four spaces continues the previous tag, which is
                    // prefixed to it. For example, "    NU=,RA=..." after "BSB/NA=..." is matched
                    // as "BSB/NU=,RA=...".
                    if (line.StartsWith("    "))
                        line = tag + line.Substring(4);
                    else
                        tag = line.Substring(0, 4);

                    // Text from '!' onward is a comment and is dropped.
                    if (line.IndexOf('!') >= 0)
                        line = line.Substring(0, line.IndexOf('!')).Trim();
                    if (line.StartsWith("BSB/")) {
                        int x = line.IndexOf("RA=");
                        if (x >= 0) {
                            string[] parms = line.Substring(x + 3).Split(',');
                            m_bitmapSize = new Size(int.Parse(parms[0]), int.Parse(parms[1]));
                        }
                        x = line.IndexOf("NA=");
                        if (x >= 0) {
                            string[] parms = line.Substring(x + 3).Split(',');
                            m_mapName = parms[0];
                        }
                        x = line.IndexOf("NU=");
                        if (x >= 0) {
                            string[] parms = line.Substring(x + 3).Split(',');
                            // An empty NU= leaves the name alone; otherwise the map is named "NA /
                            // NU".
                            if (!string.IsNullOrEmpty(parms[0]))
                                m_mapName += " / " + parms[0];
                        }
                    }
                    if (line.StartsWith("REF/")) {
                        string[] parms = line.Substring(4).Split(',');
                        // The list is created only when a REF/ line appears, so ReferencePoints
                        // stays null for a file without any.
                        if (m_referencePoints == null)
                            m_referencePoints = new List<stReferencePoint>();
                        stReferencePoint p = new stReferencePoint();
                        // REF/ fields are number, x, y, latitude, longitude, and the leading point
                        // number is not used.
                        p.x = int.Parse(parms[1]);
                        p.y = int.Parse(parms[2]);
                        p.latitude = float.Parse(parms[3], System.Globalization.CultureInfo.InvariantCulture);
                        p.longitude = float.Parse(parms[4], System.Globalization.CultureInfo.InvariantCulture);
                        m_referencePoints.Add(p);
                    }
                    if (line.StartsWith("KNP/")) {
                        int x = line.IndexOf("DX=");
                        if (x >= 0) {
                            string[] parms = line.Substring(x + 3).Split(',');
                            m_resolution = float.Parse(parms[0], CultureInfo.InvariantCulture);
                        }
                        x = line.IndexOf("GD=");
                        if (x >= 0) {
                            string[] parms = line.Substring(x + 3).Split(',');
                            m_mapDatum = parms[0];
                        }
                        x = line.IndexOf("PR=");
                        if (x >= 0) {
                            string[] parms = line.Substring(x + 3).Split(',');
                            m_mapProjection = parms[0];
                        }
                    }
                    if (line.StartsWith("RGB/")) {
                        string[] parms = line.Substring(4).Split(',');
                        int i = int.Parse(parms[0]);
                        palette[i, 0] = (byte)int.Parse(parms[1]);
                        palette[i, 1] = (byte)int.Parse(parms[2]);
                        palette[i, 2] = (byte)int.Parse(parms[3]);
                    }
                }
            } catch {
                // a malformed header
                FormMainUI.StatusText(id, null);
                FormMainUI.WaitState = false;
                return false;
            }
            // A width limit ensures the 300 MiB cache holds at least one 256-row block of 4 bytes
            // per pixel. That is 314572800/(256*4) = 307200 pixels at most; a wider image would
            // give m_maxCachedRowBlocks of 0.
            if (m_bitmapSize.Width <= 0 || m_bitmapSize.Height <= 0 ||
                m_bitmapSize.Width > cRowBlockCacheBytes / (cTileSize * 4)) {
                FormMainUI.StatusText(id, null);
                FormMainUI.WaitState = false;
                return false;
            }
            m_projectionParameters = null;

            m_fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read);
            try {
                // Skips past the header terminator and the two bytes after it.
                while (m_fileStream.ReadByte() != 0x1A)
                    ;
                m_fileStream.ReadByte();
                m_fileStream.ReadByte();

                // The last four bytes hold the big-endian offset of the row index. The table needs
                // 4 bytes per image row after that offset; for example, 1000 rows need at least
                // 4000 bytes. Returning false here still runs the finally block, which closes the
                // stream.
                m_fileStream.Seek(-4, SeekOrigin.End);
                uint index = ReadIndexNumber(m_fileStream);
                if (index > m_fileStream.Length || (m_fileStream.Length - index) / 4 < m_bitmapSize.Height)
                    return false;
                m_fileStream.Seek(index, SeekOrigin.Begin);
                m_rowIndex = new uint[m_bitmapSize.Height];
                for (int i = 0; i < m_bitmapSize.Height; i++)
                    m_rowIndex[i] = ReadIndexNumber(m_fileStream);

                // The worker starts before the path is set. The finally block treats a null path
                // as failure, so the path must be assigned last.
                m_backgroundRunning = true;
                ThreadPool.QueueUserWorkItem(new WaitCallback(BackgroundLoop));

                m_filenameFullPath = Path.GetFullPath(filename);
                return true;
            } catch {
                return false;
            } finally {
                if (m_filenameFullPath == null) {
                    m_fileStream.Close();
                    m_fileStream = null;
                }
                FormMainUI.StatusText(id, null);
                FormMainUI.WaitState = false;
            }
        }

        /// <summary>
        /// Row format: a byte's low 7 bits are one pixel. With the high bit set, a number n follows
        /// and the pixel repeats n+1 times. A zero byte ends the row. Example: 0x85 0x03 gives
        /// value 5 four times. Returns false on end of file or overrun.
        /// </summary>
        private bool ReadRLErow(FileStream fs, byte[] row) {
            int index = 0;
            // The bound allows one more pass after a full row, so the terminating zero can still
            // be read.
            while (index <= row.Length) {
                int b = fs.ReadByte();
                if (b == -1)
                    return false;
                if (b == 0)
                    return true;
                if (index >= row.Length)
                    return false;
                if ((b & 0x80) == 0)
                    row[index++] = (byte)(b & 0x7F);
                else {
                    int n = ReadRLEnumber(fs);
                    if (n == -1)
                        return false;
                    // A run must end inside the row: it writes index..index+n, so index+n must be
                    // below the length.
                    if (index + n >= row.Length)
                        return false;
                    while (n >= 0) {
                        row[index++] = (byte)(b & 0x7F);
                        n--;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads 7-bit groups, most significant first, while the high bit is set. For example, 0x81
        /// 0x05 gives (1&lt;&lt;7)|5 = 133. Returns -1 at end of file.
        /// </summary>
        private int ReadRLEnumber(FileStream fs) {
            int x = 0;
            int b;
            do {
                b = fs.ReadByte();
                if (b == -1)
                    return -1;
                x = (x << 7) | (b & 0x7F);
            } while ((b & 0x80) != 0);
            return x;
        }

        /// <summary>
        /// Four bytes, big-endian; for example, 00 00 01 02 is 258. A short read returns 0.
        /// </summary>
        private uint ReadIndexNumber(FileStream fs) {
            byte[] b = new byte[4];
            if (fs.Read(b, 0, 4) != 4)
                return 0;
            return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | (uint)b[3];
        }

        /// <summary>
        /// Turn off the map plugin
        /// </summary>
        public void Finish() {
            // after the tile that the background thread works on
            lock (this) {
                if (m_fileStream != null) {
                    m_fileStream.Close();
                    m_fileStream = null;
                }
                m_bitmapSize = Size.Empty;
                m_backgroundRunning = false;
                m_downloadStack = null;
            }
            // The worker resets this to 0 only after disposing its cached blocks, which signals
            // that it has ended. If the worker had not yet started, its m_backgroundRunning check
            // leaves this at 0, so the wait ends at once.
            while (m_maxCachedRowBlocks > 0) {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            m_referencePoints = null;
        }

        /// <summary>
        /// Map projection in the form of EPSG Projected Coordinate Systems
        /// </summary>
        public string MapProjection { get { return m_mapProjection; } }

        /// <summary>
        /// Map datum in the form of EPSG Geodetic Coordinate Reference Systems
        /// </summary>
        /// <remarks>Ignored if MapProjection is not null but returns EPSG:4326</remarks>
        public string MapDatum { get { return m_mapDatum; } }

        /// <summary>
        /// Additional projection parameters
        /// </summary>
        public string ProjectionParameters { get { return m_projectionParameters; } }

        /// <summary>
        /// Array of map reference points
        /// </summary>
        /// <remarks>Return an array of simple reference points or null if none were read.</remarks>
        public stReferencePoint[] ReferencePoints {
            get {
                if (m_referencePoints == null)
                    return null;
                // Returns a copy, so callers cannot change the stored list.
                return m_referencePoints.ToArray();
            }
        }

        /// <summary>
        /// Array of names of the zoom levels.
        /// </summary>
        /// <remarks>
        /// The names must be unique for every zoom level. Internal names may be used but
        /// it is better to provide some more user friendly names.
        /// </remarks>
        public string[] LevelNames {
            get { return new string[] { m_mapName }; }
        }

        /// <summary>
        /// Array of zoom level resolutions (map units per screen pixel).
        /// </summary>
        /// <remarks>
        /// If MapProjection is not null, then units are set by the projection,
        /// otherwise use either meters/pixel or degrees/pixel, depending on the map datum unit.
        /// </remarks>
        public float[] LevelResolutions {
            get { return new float[] { m_resolution }; }
        }

        /// <summary>
        /// Index of the current zoom level (resolution)
        /// </summary>
        public int CurrentLevel { get { return 0; } set { } }

        const int cTileSize = 256;
        const int cRowBlockCacheBytes = 300 * 1024 * 1024;

        /// <summary>
        /// Size of standard map tiles in pixels
        /// </summary>
        public SynoLix.Size TileSize { get { return new SynoLix.Size(cTileSize, cTileSize); } }

        /// <summary>
        /// Get standard map tiles count
        /// </summary>
        public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe) {
            // Rounds up to whole tiles; for example, a width of 1000 gives (1000+255)/256 = 4
            // columns.
            width = (m_bitmapSize.Width + cTileSize - 1) / cTileSize;
            height = (m_bitmapSize.Height + cTileSize - 1) / cTileSize;
            fullGlobe = false;
        }

        /// <summary>
        /// Get coordinates of the map edges excluding unused tiles.
        /// </summary>
        public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom) {
            left = 0;
            top = 0;
            right = 0;
            bottom = 0;
        }

        /// <summary>
        /// Get map layer tile
        /// </summary>
        /// <param name="x">Tile column in projection tiles (for spherical Mercator, columns are counted from -180 degree)</param>
        /// <param name="y">Tile row in projection tiles (for spherical Mercator, rows are counted from 85.0511 degree)</param>
        /// <param name="level">Map zoom level</param>
        /// <param name="callback">Callback delegate</param>
        /// <returns>Tile bitmap (default, tile size = 256 pixels) or null if the tile bitmap is not available at this moment</returns>
        /// <remarks>
        /// Standard FileStream tile access is synchronous and therefore the function always returns
        /// null if not cached and the callback is scheduled for the background batch load operation.
        /// Override this function if synchronous tile access is not acceptable, i.e. when
        /// downloading map content from a network.
        /// The function is called from a background thread always when the Method=File and
        /// because the execution takes quite some time, it must always terminate inmediately
        /// or use background thread(s) if needed. Parameters tileSize, tilesCount, definitionArea
        /// and imageBits may be queried or supplied to other background threads. Only callback
        /// invocation and tile return must be sent to the main thread, so do not set class
        /// variables in this function! Return a value of null if the callback thread invocation
        /// is not required or non-zero if it is pending.
        /// </remarks>
        public Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback) {
            // Throws when no file is open, either before a successful StartWithFile or after
            // Finish.
            if (m_fileStream == null)
                throw new NullReferenceException();
            // A request already queued for the same tile and level is dropped, and the first
            // request's callback is the one used. The bitmap is always delivered through the
            // callback, never returned.
            lock (this) {
                if (m_downloadStack != null) {
                    foreach (stTileDownload item in m_downloadStack) {
                        if (item.X == x && item.Y == y && item.level == level)
                            return null;
                    }
                }
                if (m_downloadStack == null)
                    m_downloadStack = new List<stTileDownload>();
                stTileDownload dl = new stTileDownload();
                dl.X = x;
                dl.Y = y;
                dl.level = level;
                dl.callback = callback;
                m_downloadStack.Add(dl);
            }
            return null;
        }

        public string CacheFolder { get { return null; } }

        public bool SolveWebException(WebException wex) {
            return false;
        }

        private struct stTileDownload
        {
            public int X, Y;
            public int level;
            public delegateTileDownloaded callback;
        }
        private List<stTileDownload> m_downloadStack;
        private bool m_backgroundRunning;
        private int m_maxCachedRowBlocks;
        private List<KeyValuePair<int, Bitmap>> m_bitmapBlocks = new List<KeyValuePair<int, Bitmap>>();

        private void BackgroundLoop(object state) {
            // The cache holds as many full-width blocks as fit in 300 MiB; for example, a width of
            // 10000 gives 314572800/10240000 = 30 blocks.
            lock (this)
                if (m_backgroundRunning) // not finished yet
                    m_maxCachedRowBlocks = cRowBlockCacheBytes / (m_bitmapSize.Width * cTileSize * 4);
            // Sleeps only while the queue is empty and otherwise loops without pause.
            while (m_backgroundRunning) {
                if (m_downloadStack == null)
                    Thread.Sleep(100);
                stTileDownload item;
                lock (this) {
                    if (m_downloadStack != null) {
                        // Requests are handled first in, first out. The item is removed only after
                        // decoding, so a duplicate request for the tile in progress is still
                        // filtered out. GetTileBitmap and Finish block while the lock is held.
                        item = m_downloadStack[0];
                        GetTileBitmapBackground(item);
                        m_downloadStack.RemoveAt(0);
                        if (m_downloadStack.Count == 0)
                            m_downloadStack = null;
                    }
                }
            }
            // Cached blocks are disposed on the worker thread. Zeroing the count afterwards tells
            // Finish the worker is gone.
            foreach (KeyValuePair<int, Bitmap> kvp in m_bitmapBlocks)
                if (kvp.Value != null)
                    kvp.Value.Dispose();
            m_bitmapBlocks.Clear();
            m_maxCachedRowBlocks = 0;
        }

        private void GetTileBitmapBackground(stTileDownload item) {
            if (item.callback == null)
                return;

            Bitmap bitmap = null;
            foreach (KeyValuePair<int, Bitmap> kvp in m_bitmapBlocks) {
                // A hit is removed here and reinserted at the front below, so the end of the list
                // holds the least recently used block. Breaking right after Remove keeps the
                // enumeration valid.
                if (kvp.Key == item.Y) {
                    bitmap = kvp.Value;
                    m_bitmapBlocks.Remove(kvp);
                    break;
                }
            }
            if (bitmap == null) {
                // free older items and do garbage collection
                if (m_bitmapBlocks.Count >= m_maxCachedRowBlocks) {
                    Bitmap b = m_bitmapBlocks[m_bitmapBlocks.Count - 1].Value;
                    if (b != null)
                        b.Dispose();
                    m_bitmapBlocks.RemoveAt(m_bitmapBlocks.Count - 1);
                    GC.Collect();
                }

                // read whole row block - slow
                bitmap = new Bitmap(m_bitmapSize.Width, cTileSize, PixelFormat.Format24bppRgb);
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                    ImageLockMode.WriteOnly, bitmap.PixelFormat);
                byte[] p = new byte[bitmap.Width * bitmap.Height * 3];
                for (int yy = 0; yy < bitmap.Height; yy++) {
                    int l = yy * bitmap.Width * 3;
                    // Rows past the image height, or rows whose stored 1-based line number does
                    // not match, stop the block. The rest of it stays zero-filled.
                    int r = item.Y * cTileSize + yy;
                    if (r >= m_rowIndex.Length)
                        break;
                    m_fileStream.Seek(m_rowIndex[r], SeekOrigin.Begin);
                    int lin = ReadRLEnumber(m_fileStream);
                    if (lin == -1 || r != lin - 1)
                        break;
                    byte[] row = new byte[m_bitmapSize.Width];
                    if (!ReadRLErow(m_fileStream, row))
                        break;
                    if (row != null) {
                        for (int x = 0; x < bitmap.Width; x++) {
                            int c = row[x];
                            // The palette holds R,G,B, while 24bppRgb memory is ordered B,G,R.
                            p[l] = palette[c, 2];
                            p[l + 1] = palette[c, 1];
                            p[l + 2] = palette[c, 0];
                            l += 3;
                        }
                    }
                }
                Marshal.Copy(p, 0, data.Scan0, p.Length);
                bitmap.UnlockBits(data);
            }

            // clip to tile size
            Bitmap tileBitmap = new Bitmap(cTileSize, cTileSize, PixelFormat.Format24bppRgb);
            RectangleF tileArea = new RectangleF(0, 0, cTileSize, cTileSize);
            // Takes column X's 256-pixel slice from the full-width block.
            RectangleF blockArea = new RectangleF(item.X * cTileSize, 0, cTileSize, cTileSize);
            if (bitmap != null) {
                m_bitmapBlocks.Insert(0, new KeyValuePair<int, Bitmap>(item.Y, bitmap));
                using (Graphics tileGraphics = Graphics.FromImage(tileBitmap))
                    tileGraphics.DrawImage(bitmap, tileArea, blockArea, GraphicsUnit.Pixel);
            } else {
                tileBitmap.Dispose();
                tileBitmap = null;
            }

            // The callback runs on the worker thread while the lock is held.
            item.callback(item.X, item.Y, item.level, tileBitmap);
        }
    }
}
