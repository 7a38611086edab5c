/*
 * Shows a map made of one or more scanned bitmaps described by a .tix XML file, as square tiles at
 * five zoom levels. StartWithFile parses the XML into a grid of bitmap entries and calibration
 * points, and may queue BackgroundLoop on the thread pool to lay out the bitmaps when the map size
 * is still unknown. The background thread cuts each bitmap into raw horizontal strips saved in a
 * temp folder. GetTileBitmap queues tile requests in m_downloadStack, shared with the background
 * thread under lock(this); BackgroundLoop builds each tile from the strips, caches scaled tiles as
 * PNG and hands the result to the request's callback. Finish stops the loop and waits for it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SynoLix;
using System.Xml;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Drawing.Imaging;
using System.Threading;
using System.Runtime.InteropServices;
using Size = System.Drawing.Size;

namespace TIMaps
{
   public class MapSource : MyPluginSettings, IMapFileSourcePlugin
   {
      #region IPlugin Members

      public string Name { get { return "TI map"; } }
      public string Description { get { return m_description; } }
      public string Group { get { return null; } }
      public string Copyright { get { return m_copyright; } }
      public string[] IsLayerOnMaps { get { return null; } }
      public int MenuOrder { get { return 1; } }

      #endregion

			public string FilenameFullPath
			{ get { return m_filenameFullPath; } }

		/// <summary>
		/// Each level's scale divider is MaxZoomDivider &gt;&gt; level, so level 0 gives 16
		/// (coarsest) and level 4 gives 1 (full resolution); the same index is used by LevelNames
		/// and LevelResolutions.
		/// </summary>
		private const int MaxZoomDivider = 16;

		private string m_mapName;
		private Size m_mapSize;
		private string m_description;
		private string m_copyright;
		private string m_mapProjection;
		private string m_mapDatum;
		private string m_projectionParameters;
		/// <summary>
		/// Calibration points kept in full-resolution map pixels; the ReferencePoints getter scales
		/// them down to the current level.
		/// </summary>
		private List<stReferencePoint> m_referencePoints;
		private float m_resolution;
		private int m_zoomLevel = 0;
		private string m_cacheName;
		/// <summary>
		/// Grid of source bitmaps indexed [column, row]; a null slot is an "empty" entry in the XML
		/// and is skipped everywhere.
		/// </summary>
		private stTileFile[,] m_files;
		/// <summary>
		/// One source bitmap: cut* are margins trimmed off the image, bitmapOffset and bitmapSize
		/// place the trimmed image in full-resolution map pixels, and tempFiles lists its strip
		/// files from top to bottom.
		/// </summary>
		private class stTileFile
		{
			public string bitmapFile;
			public int cutLeft;
			public int cutRight;
			public int cutTop;
			public int cutBottom;
			public Point bitmapOffset;
			public Size bitmapSize;
			public string[] tempFiles;
		}
		private string m_filenameFullPath;
		/// <summary>
		/// Pending tile requests, oldest first; null rather than empty when nothing is pending.
		/// Read and changed under lock(this) by GetTileBitmap, CurrentLevel and BackgroundLoop.
		/// </summary>
		private List<stTileDownload> m_downloadStack;
		private struct stTileDownload
		{
			public int X;
			public int Y;
			public int level;
			public delegateTileDownloaded callback;
			public string cacheFilename;
		}
		/// <summary>
		/// Handshake with BackgroundLoop: clearing m_backgroundRunning asks the loop to stop, and
		/// the loop sets m_backgroundFinished once it has removed the temp folder.
		/// </summary>
		private bool m_backgroundRunning = false;
		private bool m_backgroundFinished = false;

		public bool IsMyFile(string filename)
		{
			string ext = Path.GetExtension(filename).ToLower();
			return (ext == ".tix");
		}

		public string FileFilter
		{ get { return "SynoLix map file (*.tix)|*.tix"; } }

		public bool Start()
		{ return false; }

		/// <summary>
		/// A null or empty filename opens a file dialog; cancelling it returns false.
		/// </summary>
		public bool StartWithFile(string filename)
		{
			m_filenameFullPath = null;
			if (string.IsNullOrEmpty(filename))
			{
				using (OpenFileDialog ofd = new OpenFileDialog())
				{
					ofd.DefaultExt = "*.tix";
					ofd.AddExtension = true;
					ofd.CheckPathExists = true;
					ofd.CheckFileExists = true;
					ofd.Filter = FileFilter + "|All files (*.*)|*.*";
					ofd.FilterIndex = 1;
					if (ofd.ShowDialog() != DialogResult.OK)
						return false;
					filename = ofd.FileName;
				}
			}

			// An empty size tells StartWithFile below to start BackgroundLoop, which lays out the
			// bitmaps, if ParseXml could not derive the map size from the XML.
			m_mapSize = new Size(0, 0);
			m_tileSize = new SynoLix.Size(256, 256); // Finish of an earlier map set it to 0
			// try to parse xml
			if (!ParseXml(filename))
				return false;
			// Name of this map's folder inside the tile cache (see CacheFolder), built from the
			// path's hash code and the bare file name.
			m_cacheName = filename.GetHashCode().ToString("X") + "_" + Path.GetFileNameWithoutExtension(filename);
			m_filenameFullPath = Path.GetFullPath(filename);
			int statID = FormMainUI.StatusText("Loading map " + m_mapName);
			FormMainUI.WaitState = true;
			try
			{
				// Opens at the finest level, which is the last index (4).
				m_zoomLevel = LevelResolutions.Length - 1;
				// When the XML already gave a size the loop is not started here; the first
				// GetTileBitmap call starts it.
				if (!m_backgroundRunning && m_mapSize.IsEmpty)
				{
					m_backgroundFinished = false;
					m_backgroundRunning = true;
					ThreadPool.QueueUserWorkItem(new WaitCallback(BackgroundLoop));
				}
				return true;
			}
			catch
			{ return false; }
			finally
			{
				FormMainUI.StatusText(statID, null);
				FormMainUI.WaitState = false;
			}
		}

		/// <summary>
		/// Zeroing the tile size makes GetProjectionTilesCount report no tiles and makes tile
		/// building bail out. The wait loop keeps pumping UI messages while the background thread
		/// finishes its current tile and deletes the temp strips.
		/// </summary>
		public void Finish()
		{
			m_tileSize = new SynoLix.Size(0, 0);
			if (!m_backgroundRunning)
				return;

			m_backgroundRunning = false;
			while (!m_backgroundFinished)
			{
				Thread.Sleep(100);
				Application.DoEvents();
			}
		}

		public string MapProjection
		{ get { return m_mapProjection; } }
		public string MapDatum
		{ get { return m_mapDatum; } }
		public string ProjectionParameters
		{ get { return m_projectionParameters; } }

		/// <summary>
		/// Returns a copy with pixel coordinates divided by the current level's divider, e.g. at
		/// level 2 (divider 4) x = 1000 becomes 250; integer division drops the remainder.
		/// </summary>
		public stReferencePoint[] ReferencePoints
		{
			get
			{
				if (m_referencePoints == null)
					return null;

				stReferencePoint[] rfArray = m_referencePoints.ToArray();
				for (int i = 0; i < rfArray.Length; i++)
				{
					rfArray[i].x /= MaxZoomDivider >> m_zoomLevel;
					rfArray[i].y /= MaxZoomDivider >> m_zoomLevel;
				}
				return rfArray;
			}
		}

		/// <summary>
		/// Tiles per side is the map size divided by the tile size times the divider, rounded up:
		/// width 5000, tile 256 and level 3 (divider 2) give (5000 + 511) / 512 = 10.
		/// </summary>
		public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
		{
			if (m_tileSize.Width == 0 || m_tileSize.Height == 0)
			{
				width = 0;
				height = 0;
				fullGlobe = false;
				return;
			}

			int xSize = m_tileSize.Width * (MaxZoomDivider >> m_zoomLevel);
			width = (m_mapSize.Width + xSize - 1) / xSize;
			int ySize = m_tileSize.Height * (MaxZoomDivider >> m_zoomLevel);
			height = (m_mapSize.Height + ySize - 1) / ySize;
			fullGlobe = false;
		}

		private SynoLix.Size m_tileSize = new SynoLix.Size(256, 256);
		private string m_tempPath = Path.Combine(Path.GetTempPath(), "synolix");
		private int m_tempFileNum = 1;
		/// <summary>
		/// Collects every strip overlapping destRect, which is given in full-resolution map pixels,
		/// and returns the strips as bitmaps. For each strip it also returns the source rectangle
		/// to draw from and where the strip lands relative to destRect's top-left corner. Returns
		/// null if the tile size was zeroed by Finish or a strip file no longer exists.
		/// </summary>
		private Bitmap[] GetBitmapFromTmpFile(Rectangle destRect, out Rectangle[] srcRect, out Point[] offset)
		{
			int left = destRect.Left;
			int top = destRect.Top;
			int right = destRect.Right;
			int bottom = destRect.Bottom;

			List<string> tmpFiles = new List<string>();
			List<Rectangle> srcRectList = new List<Rectangle>();
			List<Point> offsetList = new List<Point>();

			for (int y = 0; y < m_files.GetLength(1); y++)
			{
				for (int x = 0; x < m_files.GetLength(0); x++)
				{
					stTileFile file = m_files[x, y];
					if (file == null)
						continue;

					if (file.bitmapOffset.X >= right || file.bitmapOffset.Y >= bottom
						|| file.bitmapOffset.X + file.bitmapSize.Width <= left
						|| file.bitmapOffset.Y + file.bitmapSize.Height <= top)
						continue;

					// Strips are made lazily the first time a bitmap is needed; if loading failed
					// there are none and the bitmap is skipped.
					if (file.tempFiles == null)
						LoadTileFile(file);
					if (file.tempFiles == null)
						continue;

					if (m_tileSize.Width == 0 || m_tileSize.Height == 0)
					{
						srcRect = null;
						offset = null;
						return null;
					}

					int yBmp = file.bitmapOffset.Y;
					// Strip boundaries are aligned to multiples of the tile height in map
					// coordinates, so the first strip is shorter: offset Y 300 with 256-pixel
					// tiles gives a first strip of 256 - 44 = 212 lines covering map y 300 to 512.
					int ySize = m_tileSize.Height - file.bitmapOffset.Y % m_tileSize.Height;
					for (int n = 0; n < file.tempFiles.Length; n++)
					{
						if (yBmp < bottom && yBmp + ySize > top)
						{
							tmpFiles.Add(file.tempFiles[n]);

							// Positive xStart means the tile begins inside this bitmap, negative
							// means the bitmap begins inside the tile. Strips keep full image rows
							// including the cut columns, hence the added cutLeft.
							int xStart = left - file.bitmapOffset.X;
							Rectangle srcR = new Rectangle((xStart > 0 ? xStart : 0) + file.cutLeft,
								0, destRect.Width + (xStart < 0 ? xStart : 0), ySize);
							// px is negative when the bitmap ends left of the tile's right edge,
							// and the width is shortened by that amount.
							int px = file.bitmapOffset.X + file.bitmapSize.Width - right;
							if(px < 0)
								srcR.Width += px;
							srcRectList.Add(srcR);
							// The vertical offset may be negative; the source height is the whole
							// strip and the part above the tile is clipped when drawn.
							offsetList.Add(new Point(xStart < 0 ? -xStart : 0, yBmp - top));
						}

						yBmp += ySize;
						// Later strips take the remaining height of the bitmap, capped at one tile
						// height.
						ySize = file.bitmapSize.Height - (yBmp - file.bitmapOffset.Y);
						if (ySize > m_tileSize.Height)
							ySize = m_tileSize.Height;
					}
				}
			}

			Bitmap[] bitmapList = new Bitmap[tmpFiles.Count];
			srcRect = srcRectList.ToArray();
			offset = offsetList.ToArray();
			for (int i = 0; i < tmpFiles.Count; i++)
			{
				string tmpFile = tmpFiles[i];
				if (!File.Exists(tmpFile))
					return null;

				// Strip file layout is a 4-byte stride followed by raw 24-bit rows, as written by
				// LoadTileFile.
				FileStream fs = new FileStream(tmpFile, FileMode.Open);
				byte[] buff = new byte[4];
				fs.Read(buff, 0, buff.Length);
				int stride = BitConverter.ToInt32(buff, 0);
				byte[] data = new byte[fs.Length - buff.Length];
				fs.Read(data, 0, data.Length);
				fs.Close();

				// Width is stride / 3 because each pixel is 3 bytes, and height is the number of
				// stored rows.
				Bitmap bitmap = new Bitmap(stride / 3, data.Length / stride, PixelFormat.Format24bppRgb);
				BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
				Marshal.Copy(data, 0, bitmapData.Scan0, data.Length);
				bitmap.UnlockBits(bitmapData);
				bitmapList[i] = bitmap;
			}
			return bitmapList;
		}

		/// <summary>
		/// Builds one tile for a queued request and passes it to the callback on the background
		/// thread. At level 4 it copies strips straight into the tile. At coarser levels it reads
		/// an area divider times larger plus a margin of 2 * divider pixels per side, so bicubic
		/// scaling has real neighbouring pixels at the tile edges. Example: level 2 (divider 4),
		/// 256-pixel tiles read 1040 x 1040 pixels starting at (X * 1024 - 8, Y * 1024 - 8).
		/// </summary>
		private void GetTileBitmapBackground(stTileDownload item)
		{
			if (item.callback == null)
				return;

			if (m_tileSize.Width == 0 || m_tileSize.Height == 0)
				return;

			Bitmap bitmap = new Bitmap(m_tileSize.Width, m_tileSize.Height, PixelFormat.Format24bppRgb);
			Graphics g = Graphics.FromImage(bitmap);
			int divider = MaxZoomDivider >> item.level;
			if (divider == 1)
			{
				Rectangle[] srcRect;
				Point[] offset;
				Bitmap[] bitmaps = GetBitmapFromTmpFile(new Rectangle(item.X * m_tileSize.Width, item.Y * m_tileSize.Height,
					m_tileSize.Width, m_tileSize.Height), out srcRect, out offset);
				if (bitmaps != null)
				{
					for (int i = 0; i < bitmaps.Length; i++)
					{
						using (Bitmap bmp = bitmaps[i])
						{
							if (bmp != null)
							{
								g.DrawImage(bmp, offset[i].X, offset[i].Y, srcRect[i], GraphicsUnit.Pixel);
							}
						}
					}
				}
			}
			else
			{
				int downloadWidth = m_tileSize.Width * divider;
				int downloadHeight = m_tileSize.Height * divider;
				int margin = 2 * divider;
				Bitmap downloadBitmap = new Bitmap(downloadWidth + 2 * margin, downloadHeight + 2 * margin, PixelFormat.Format24bppRgb);
				Graphics bitmapGrfx = Graphics.FromImage(downloadBitmap);

				Rectangle[] srcRect;
				Point[] offset;
				Bitmap[] bitmaps = GetBitmapFromTmpFile(new Rectangle(item.X * downloadWidth - margin,
				item.Y * downloadHeight - margin, downloadBitmap.Width, downloadBitmap.Height), out srcRect, out offset);
				if (bitmaps != null)
				{
					for (int i = 0; i < bitmaps.Length; i++)
					{
						using (Bitmap bmp = bitmaps[i])
						{
							if (bmp != null)
								bitmapGrfx.DrawImage(bmp, offset[i].X, offset[i].Y, srcRect[i], GraphicsUnit.Pixel);
						}
					}
				}
				bitmapGrfx.Dispose();

				g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

				RectangleF destRectF = new RectangleF(0, 0, m_tileSize.Width, m_tileSize.Height);
				RectangleF srcRectF = new RectangleF(margin, margin, downloadWidth, downloadHeight);
				g.DrawImage(downloadBitmap, destRectF, srcRectF, GraphicsUnit.Pixel);
				downloadBitmap.Dispose();
				// Only scaled tiles are cached, matching GetTileBitmap, which looks in the cache
				// only when the divider is above 1.
				CachedFiles.SaveCacheBitmap(item.cacheFilename, bitmap);
			}
			g.Dispose();
			item.callback(item.X, item.Y, item.level, bitmap);
		}
		/// <summary>
		/// Runs on a thread-pool thread until Finish clears m_backgroundRunning. It starts with an
		/// empty temp folder and, if the map size is unknown, first lays out the bitmaps. It then
		/// builds queued tiles one at a time, oldest first.
		/// </summary>
		private void BackgroundLoop(object state)
		{
			if (Directory.Exists(m_tempPath))
				Directory.Delete(m_tempPath, true);
			Directory.CreateDirectory(m_tempPath);

			// Layout places bitmaps left to right in each row; a row is as tall as its tallest
			// bitmap and the map is as wide as its widest row.
			if (m_mapSize.IsEmpty)
			{
				Size mapSize = new Size(0, 0);
				for (int y = 0; y < m_files.GetLength(1); y++)
				{
					int x = 0;
					int maxH = 0;
					for (int pX = 0; pX < m_files.GetLength(0); pX++)
					{
						stTileFile file = m_files[pX, y];
						if (file == null)
							continue;
						// The offset must be set before LoadTileFile, because the strip split
						// depends on the bitmap's vertical position.
						file.bitmapOffset = new Point(x, mapSize.Height);
						LoadTileFile(file);
						x += file.bitmapSize.Width;
						if (maxH < file.bitmapSize.Height)
							maxH = file.bitmapSize.Height;
					}
					if (mapSize.Width < x)
						mapSize.Width = x;
					mapSize.Height += maxH;
				}
				FormMainUI.InvalidateMapControl();
				// The size is published only after every bitmap has been placed, then the UI is
				// told the map is ready.
				m_mapSize = mapSize;
				FormMainUI.MapSourceLoaded(this);
			}

			int statID = 0;
			while (m_backgroundRunning)
			{
				// a copy: changing the level clears the stack on another thread
				List<stTileDownload> downloadStack;
				lock (this)
					downloadStack = m_downloadStack == null ? null : new List<stTileDownload>(m_downloadStack);
				if (downloadStack == null)
				{
					if (statID != 0)
					{
						FormMainUI.StatusText(statID, null);
						statID = 0;
					}
					Thread.Sleep(100);
					continue;
				}

				string statMess = "Rescalling map tiles +" + downloadStack.Count;
				if (statID == 0)
					statID = FormMainUI.StatusText(statMess);
				else
					FormMainUI.StatusText(statID, statMess);

				// The item is removed after it is built, and only if it is still queued, because
				// CurrentLevel may have cleared the queue in the meantime; an emptied queue
				// becomes null so the idle branch clears the status text.
				if (m_downloadStack != null)
				{
					stTileDownload item = downloadStack[0];
					GetTileBitmapBackground(item);
					lock (this)
					{
						if (m_downloadStack != null)
						{
							if (m_downloadStack.Contains(item))
								m_downloadStack.Remove(item);
							if (m_downloadStack.Count == 0)
								m_downloadStack = null;
						}
					}
				}
			}

			if (Directory.Exists(m_tempPath))
				Directory.Delete(m_tempPath, true);

			m_backgroundFinished = true;
		}

		/// <summary>
		/// Reads the image as 24-bit RGB, stores its trimmed size and writes the rows, minus
		/// cutTop, into numbered strip files aligned to the tile grid. Example: a 600-line bitmap
		/// at offset Y 300 with 256-pixel tiles gives skip 44 and (600 + 44) / 256 = 2 remainder
		/// 132, so 3 strips of 212, 256 and 132 lines. Errors are shown in a message box.
		/// </summary>
		private void LoadTileFile(stTileFile tf)
		{
			int statID = FormMainUI.StatusText("Loading map file " + m_mapName);
			FormMainUI.WaitState = true;
			try
			{
				using (Bitmap downloadBitmap = (Bitmap)Image.FromFile(tf.bitmapFile))
				{
					tf.bitmapSize = downloadBitmap.Size;
					tf.bitmapSize.Width -= tf.cutLeft + tf.cutRight;
					tf.bitmapSize.Height -= tf.cutTop + tf.cutBottom;

					FormMainUI.StatusText(statID, "Creating temporary cache files " + m_mapName);
					BitmapData downloadImage = downloadBitmap.LockBits(
						new Rectangle(0, 0, downloadBitmap.Width, downloadBitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

					// Each strip holds full image rows, cut columns included; GetBitmapFromTmpFile
					// adds cutLeft when reading.
					byte[] buffer = new byte[downloadImage.Stride * m_tileSize.Height];
					int bitmapSkipLine = tf.bitmapOffset.Y % m_tileSize.Height;
					int tileCount = (tf.bitmapSize.Height + bitmapSkipLine) / m_tileSize.Height;
					int remainderLines = (tf.bitmapSize.Height + bitmapSkipLine) % m_tileSize.Height;
					if (remainderLines > 0)
						tileCount++;
					long scanValue = downloadImage.Stride * tf.cutTop;
					tf.tempFiles = new string[tileCount];
					for (int i = 0; i < tileCount; i++)
					{
						int copyLength = buffer.Length;
						if (i == 0 && bitmapSkipLine > 0)
							copyLength = downloadImage.Stride * (m_tileSize.Height - bitmapSkipLine);
						if (remainderLines > 0 && i == tileCount - 1)
							copyLength = downloadImage.Stride * remainderLines;

						Marshal.Copy(new IntPtr(downloadImage.Scan0.ToInt64() + scanValue), buffer, 0, copyLength);
						scanValue += copyLength;

						// The counter gives every strip a new name within the temp folder, as
						// CreateNew needs.
						string name = Path.Combine(m_tempPath, "map" + m_tempFileNum);
						m_tempFileNum++;
						tf.tempFiles[i] = name;
						FileStream fs = new FileStream(name, FileMode.CreateNew);
						fs.Write(BitConverter.GetBytes(downloadImage.Stride), 0, 4);
						fs.Write(buffer, 0, copyLength);
						fs.Close();
					}
					downloadBitmap.UnlockBits(downloadImage);
				}
			}
			catch (Exception ex)
			{
				FormMainUI.MessageBox("TI map file " + tf.bitmapFile + ": " + ex.Message, MessageBoxIcon.Error);
			}
			FormMainUI.StatusText(statID, null);
			FormMainUI.WaitState = false;
		}

		/// <summary>
		/// Reads the .tix file. The projection and tiles elements are required, and any exception
		/// makes the result false. The tiles element holds file and empty entries in row order, and
		/// rows divides their count into columns: 6 entries in 2 rows give 3 columns, so entry 4
		/// goes to m_files[1, 1]. It also reads the calibration points and computes the
		/// full-resolution resolution.
		/// </summary>
		private bool ParseXml(string filename)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(filename);
				XmlElement elem;
				elem = doc.SelectSingleNode("/timap/name") as XmlElement;
				if (elem != null)
					m_mapName = elem.InnerText;
				elem = doc.SelectSingleNode("/timap/description") as XmlElement;
				if (elem != null)
					m_description = elem.InnerText;
				elem = doc.SelectSingleNode("/timap/copyright") as XmlElement;
				if (elem != null)
					m_copyright = elem.InnerText;
				elem = doc.SelectSingleNode("/timap/projection") as XmlElement;
				if (elem != null)
				{
					m_mapProjection = elem.InnerText;
				}
				else
					return false;
				m_projectionParameters = null;
				XmlAttribute attr = doc.SelectSingleNode("/timap/projection/@parameters") as XmlAttribute;
				if (attr != null)
					m_projectionParameters = attr.InnerText;

				elem = doc.SelectSingleNode("/timap/bitmap") as XmlElement;
				if (elem != null)
				{
					int w;
					int h;
					if (!int.TryParse(elem.GetAttribute("width"), out w))
						w = -1;
					if (!int.TryParse(elem.GetAttribute("height"), out h))
						h = -1;
					m_mapSize = new Size(w, h);
				}

				XmlElement tiles = doc.SelectSingleNode("/timap/tiles") as XmlElement;
				if (tiles == null)
					return false;
				Size tileSize = new Size(0, 0);
				if (int.TryParse(tiles.GetAttribute("width"), out int t))
					tileSize.Width = t;
				if (int.TryParse(tiles.GetAttribute("height"), out t))
					tileSize.Height = t;
				if (!int.TryParse(tiles.GetAttribute("rows"), out int rows))
					rows = 1;

				int tilesCount = tiles.SelectNodes("file").Count;
				foreach (XmlElement empty in tiles.SelectNodes("empty"))
				{
					if (!int.TryParse(empty.GetAttribute("count"), out int count))
						count = 1;
					tilesCount += count;
				}
				tilesCount = tilesCount / rows;

				// With a fixed tile width and height, the bitmaps form a regular grid and the map
				// size follows directly.
				if (tileSize.Width > 0 && tileSize.Height > 0)
					m_mapSize = new Size(tileSize.Width * tilesCount, tileSize.Height * rows);

				m_files = new stTileFile[tilesCount, rows];
				int i = 0;
				int px = 0;
				int py = 0;
				int maxH = 0;
				// Set to false if any file lacks a width or height attribute; calibration points
				// tied to a file are then not shifted into map coordinates.
				bool xmlBitmapPos = true;
				foreach (XmlNode fileNode in tiles.ChildNodes)
				{
					if (fileNode.Name == "file")
					{
						stTileFile file = new stTileFile();
						file.bitmapFile = fileNode.InnerText;
						file.bitmapOffset = new Point(0, 0);

						elem = fileNode.SelectSingleNode("cut") as XmlElement;
						if (elem != null)
						{
							int.TryParse(elem.GetAttribute("left"), out file.cutLeft);
							int.TryParse(elem.GetAttribute("right"), out file.cutRight);
							int.TryParse(elem.GetAttribute("top"), out file.cutTop);
							int.TryParse(elem.GetAttribute("bottom"), out file.cutBottom);
						}

						if (tileSize.Width > 0 && tileSize.Height > 0)
						{
							file.bitmapSize = tileSize;
							file.bitmapOffset = new Point(tileSize.Width * (i % tilesCount), tileSize.Height * (i / tilesCount));
						}
						else
						{
							file.bitmapSize = Size.Empty;
							if (int.TryParse(((XmlElement)fileNode).GetAttribute("width"), out int w)
								&& int.TryParse(((XmlElement)fileNode).GetAttribute("height"), out int h))
							{
								file.bitmapSize = new Size(w, h);
								file.bitmapSize.Width -= file.cutLeft + file.cutRight;
								file.bitmapSize.Height -= file.cutTop + file.cutBottom;
								file.bitmapOffset = new Point(px, py);
								px += file.bitmapSize.Width;
								if (maxH < file.bitmapSize.Height)
									maxH = file.bitmapSize.Height;
							}
							else
								xmlBitmapPos = false;
						}

						m_files[i % tilesCount, i / tilesCount] = file;
						i++;
					}
					else if (fileNode.Name == "empty")
					{
						if (!int.TryParse(((XmlElement)fileNode).GetAttribute("count"), out int count))
							count = 1;
						for (int p = 0; p < count; p++)
						{
							m_files[i % tilesCount, i / tilesCount] = null;
							i++;
						}
					}
					// A multiple of the column count ends a row, so the next row starts at x 0,
					// below the tallest bitmap of the row just ended.
					if (i % tilesCount == 0)
					{
						py += maxH;
						px = 0;
						maxH = 0;
					}
				}

				// Calibration coordinates are read in the given datum (WGS 84 if none), converted
				// to WGS 84 below, and the map then reports WGS 84.
				attr = doc.SelectSingleNode("/timap/calibration/@mapdatum") as XmlAttribute;
				if (attr != null)
					m_mapDatum = attr.InnerText;
				else
					m_mapDatum = "WGS 84";
				MapDatumUtils mapDatumUtils = new MapDatumUtils(m_mapDatum);
				m_mapDatum = "WGS 84";

				m_referencePoints = new List<stReferencePoint>();
				// Points without integer x and y are skipped. Position is taken from DMS latitude
				// and longitude, else from easting, northing and meridian, else from a "zone
				// easting northing" utm attribute. A point with none of these makes the utm parse
				// throw, which ends the whole parse with false.
				foreach (XmlElement calibPoint in doc.SelectNodes("/timap/calibration/point"))
				{
					stReferencePoint refPoint = new stReferencePoint();
					if (!int.TryParse(calibPoint.GetAttribute("x"), out refPoint.x)
							|| !int.TryParse(calibPoint.GetAttribute("y"), out refPoint.y)
							)
						continue;

					refPoint.latitude = ParseDMS(calibPoint.GetAttribute("latitude"));
					refPoint.longitude = ParseDMS(calibPoint.GetAttribute("longitude"));
					if (double.IsNaN(refPoint.latitude) || double.IsNaN(refPoint.longitude))
					{
						if (double.TryParse(calibPoint.GetAttribute("easting"), out double easting)
							&& double.TryParse(calibPoint.GetAttribute("northing"), out double northing)
							&& double.TryParse(calibPoint.GetAttribute("meridian"), out double meridian))
						{
							UTM utm = new UTM(mapDatumUtils.MapDatum);
							utm.CentralMeridian = meridian;
							utm.EasNor2LatLon(easting, northing, ref refPoint.longitude, ref refPoint.latitude);
						}
					}
					if (double.IsNaN(refPoint.latitude) || double.IsNaN(refPoint.longitude))
					{
						string[] utmStrings = calibPoint.GetAttribute("utm").Split(' ');
						double utmEasting = double.Parse(utmStrings[1]);
						double utmNorthing = double.Parse(utmStrings[2]);
						UTM utm = new UTM(mapDatumUtils.MapDatum);
						utm.UTM2LatLon(utmStrings[0], utmEasting, utmNorthing, ref refPoint.longitude, ref refPoint.latitude);
					}
					if (double.IsNaN(refPoint.latitude) || double.IsNaN(refPoint.longitude))
						continue;
					mapDatumUtils.FromMapDatum(refPoint.latitude, refPoint.longitude, ref refPoint.latitude, ref refPoint.longitude);

					// x and y of a point tied to a file are pixels of that original image;
					// subtracting the cut and adding the bitmap's offset gives map pixels. The
					// name is matched against the path as written in the XML, since paths are
					// resolved only afterwards.
					string bitmapFile = calibPoint.GetAttribute("file");
					if (!string.IsNullOrEmpty(bitmapFile))
					{
						if (xmlBitmapPos)
						{
							for (int y = 0; y < m_files.GetLength(1); y++)
							{
								for (int x = 0; x < m_files.GetLength(0); x++)
								{
									stTileFile file = m_files[x, y];
									if (file != null && file.bitmapFile == bitmapFile)
									{
										refPoint.x = refPoint.x + (file.bitmapOffset.X - file.cutLeft);
										refPoint.y = refPoint.y + (file.bitmapOffset.Y - file.cutTop);
									}
								}
							}
						}
					}

					m_referencePoints.Add(refPoint);
				}

				for (int y = 0; y < m_files.GetLength(1); y++)
				{
					for (int x = 0; x < m_files.GetLength(0); x++)
					{
						stTileFile file = m_files[x, y];
						if (file != null && (!(Path.IsPathRooted(file.bitmapFile))))
						{
							// Relative bitmap paths are taken relative to the folder of the .tix
							// file.
							file.bitmapFile = Path.Combine(Path.GetDirectoryName(filename), file.bitmapFile);
						}
					}
				}

				// Resolution is the ground distance between the two points farthest apart in
				// pixels, divided by their pixel distance; e.g. a distance of 10000 between points
				// 2000 pixels apart gives 5 per pixel.
				Ellipsoid largestMapDim = new Ellipsoid();
				double largestDim2 = 0;
				for (int w1 = 0; w1 < m_referencePoints.Count; w1++)
				{
					double x1 = m_referencePoints[w1].x;
					double y1 = m_referencePoints[w1].y;
					for (int w2 = w1 + 1; w2 < m_referencePoints.Count; w2++)
					{
						double x2 = m_referencePoints[w2].x;
						double y2 = m_referencePoints[w2].y;
						double distPixel = (x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2);
						if (distPixel > largestDim2)
						{
							largestDim2 = distPixel;
							largestMapDim.latitude = m_referencePoints[w1].latitude;
							largestMapDim.longitude = m_referencePoints[w1].longitude;
							largestMapDim.latitude2 = m_referencePoints[w2].latitude;
							largestMapDim.longitude2 = m_referencePoints[w2].longitude;
						}
					}
				}
				m_resolution = (float)(largestMapDim.GetDistance() / Math.Sqrt(largestDim2));
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Parses space-separated "degrees [minutes [seconds]]" in invariant culture, returning NaN
		/// on any bad or missing part. A leading minus on the degrees applies to the whole value:
		/// "-12 30 36" gives -(12 + 0.5 + 0.01) = -12.51.
		/// </summary>
		double ParseDMS(string dms)
		{
			string[] arr = dms.Split(' ');
			double degree = 0;
			double min = 0;
			double sec = 0;
			if (!double.TryParse(arr[0], NumberStyles.Float, CultureInfo.InvariantCulture, out degree))
				return double.NaN;
			if (arr.Length > 1 && !double.TryParse(arr[1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out min))
				return double.NaN;
			if (arr.Length > 2 && !double.TryParse(arr[2], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out sec))
				return double.NaN;
			return (Math.Abs(degree) + min / 60 + sec / 3600) * (arr[0].StartsWith("-") ? -1 : 1);
		}

		public string[] LevelNames
		{
			get
			{
				return new string[]
				{
					m_mapName+" (/16x)",
					m_mapName+" (/8x)",
					m_mapName+" (/4x)",
					m_mapName+" (/2x)",
					m_mapName};
			}
		}

		/// <summary>
		/// Entry i is m_resolution times the divider for level i, so the coarsest level covers 16
		/// times the ground per pixel.
		/// </summary>
		public float[] LevelResolutions
		{
			get
			{
				return new float[]
				{ m_resolution * 16, m_resolution * 8, m_resolution * 4, m_resolution * 2, m_resolution };
			}
		}

		public int CurrentLevel
		{
			get { return m_zoomLevel; }
			// Changing the level drops every pending request, including ones for other levels.
			set
			{
				lock (this)
				{
					if (value == m_zoomLevel)
						return;
					m_zoomLevel = value;
					if (m_downloadStack != null)
						m_downloadStack.Clear();
					m_downloadStack = null;
				}
			}
		}

		public SynoLix.Size TileSize
		{
			get
			{
				return m_tileSize;
			}
		}

		public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
		{
			left = 0;
			top = 0;
			right = 0;
			bottom = 0;
		}

		/// <summary>
		/// For scaled levels a cached tile is returned at once. Otherwise the request is queued,
		/// unless the same x, y and level is already queued, and null is returned; the bitmap
		/// arrives later through the callback. Level 4 tiles are never cached and are always built
		/// by the background loop.
		/// </summary>
		public Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback)
		{
			string cacheFileName = "{0}" + Path.DirectorySeparatorChar + "{1}" + Path.DirectorySeparatorChar + "{2}_{3}.png";
			cacheFileName = string.Format(cacheFileName, CacheFolder, level, x, y);
			int divider = MaxZoomDivider >> level;
			if (divider > 1)
			{
				if (CachedFiles.IsCachedFile(cacheFileName))
				{
					Bitmap bitmap = CachedFiles.GetCachedBitmap(cacheFileName);
					if (bitmap != null)
						return bitmap;
				}
			}
			if (!m_backgroundRunning)
			{
				m_backgroundFinished = false;
				m_backgroundRunning = true;
				ThreadPool.QueueUserWorkItem(new WaitCallback(BackgroundLoop));
			}
			lock (this)
			{
				if (m_downloadStack != null)
				{
					foreach (stTileDownload item in m_downloadStack)
					{
						if (item.X == x && item.Y == y && item.level == level)
							return null; //already in download list
					}
				}
				if (m_downloadStack == null)
					m_downloadStack = new List<stTileDownload>();
				stTileDownload td = new stTileDownload();
				td.X = x;
				td.Y = y;
				td.level = level;
				td.callback = callback;
				td.cacheFilename = cacheFileName;
				m_downloadStack.Add(td);
			}
			return null;
		}

		/// <summary>
		/// Relative cache path "TIMaps/&lt;cache name&gt;/"; null until a map has been opened.
		/// </summary>
		public string CacheFolder
		{
			get
			{
				if (string.IsNullOrEmpty(m_cacheName))
					return null;
				return "TIMaps" + Path.DirectorySeparatorChar + m_cacheName + Path.DirectorySeparatorChar;
			}
		}

		public bool SolveWebException(WebException wex)
		{
			return false;
		}
	}
}
