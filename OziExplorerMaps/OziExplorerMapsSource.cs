/*
 * Serves the single large bitmap named by an OziExplorer .map file as tiles at three zoom levels.
 * Level 0 is the image reduced 4x, level 1 reduced 2x, and level 2 full size. StartWithFile parses
 * the .map through MapSource, chooses a tile size and starts BackgroundLoop on the thread pool.
 * BackgroundLoop cuts the image into large cached blocks and then serves queued requests.
 * GetTileBitmap only queues requests, and each finished tile is handed to the caller's callback
 * from the background thread. The download queue, the blocks, the tile size and the running flag
 * are shared between threads and guarded by lock(this).
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using SynoLix;
using Size = System.Drawing.Size;

#endregion

namespace OziExplorerMaps
{
	/// <summary>
	/// OziExplorer map files source
	/// </summary>
	public class OziExplorerMapsSource : MapSource, IMapFileSourcePlugin, IMapSourcePlugin
	{
		#region Copyright information
		
		/// <summary>
		/// name of the map
		/// </summary>
		public string Name { get { return "OziExplorer map"; } }

		/// <summary>
		/// one line description of the map
		/// </summary>
		public string Description { get { return "OziExplorer map files source"; } }

		/// <summary>
		/// used only by built-in maps
		/// </summary>
		public string Group { get { return null; } }

		/// <summary>
		/// information about copyright
		/// </summary>
		public string Copyright { get { return null; } }
		
		/// <summary>
		/// maps on which to draw layers
		/// </summary>
		public string[] IsLayerOnMaps { get { return null; } }

		/// <summary>
		/// used only by built-in maps
		/// </summary>
		public int MenuOrder { get { return 1; } }

		public string FilenameFullPath { get { return m_filenameFullPath; } }

		public bool IsMyFile(string filename)
		{
			string ext = Path.GetExtension(filename).ToLower();
			return (ext == ".map");
		}

		public string FileFilter { get { return "OziExplorer map file (*.map)|*.map"; } }

		#endregion
		
		
		private const int MinTileSize = 128;
		/// <summary>
		/// The divider for level n is MaxZoomDivider &gt;&gt; n, which gives 4, 2 and 1 for levels
		/// 0, 1 and 2.
		/// </summary>
		private const int MaxZoomDivider = 4;
		
		/// <summary>
		/// Indexed [row, column]. It stays null until the background thread has built it.
		/// </summary>
		private Bitmap[,] m_bitmapBlocks;
		private Size m_bitmapSize;
		private SynoLix.Size m_tileSize;
		/// <summary>
		/// Side length of one block in tiles. It is always a multiple of MaxZoomDivider.
		/// </summary>
		private int m_blockMultiplier;
		private int m_zoomLevel;
		
		private struct stTileDownload
		{
			public int X, Y, level;
			public delegateTileDownloaded callback;
		}
		/// <summary>
		/// Null means there are no pending requests. Items are taken from index 0, so requests are
		/// served in arrival order.
		/// </summary>
		private List<stTileDownload> m_downloadStack = null;
		
		/// <summary>
		/// Cleared by Finish, which ends BackgroundLoop.
		/// </summary>
		private bool m_backgroundRunning;

		
		public bool Start()
		{
			return false;
		}

		public bool StartWithFile(string filename)
		{
			m_filenameFullPath = null;
			if (!StartParseMap(ref filename)) return false;

			int statusHandle = FormMainUI.StatusText("Loading map " + m_MapName);
			FormMainUI.WaitState = true;
			Application.DoEvents();
			try {
				m_bitmapBlocks = null;
				
				using (Bitmap img = (Bitmap)Image.FromFile(m_bitmapFile)) {
					m_bitmapSize = img.Size;
					// Each new file starts at full size.
					m_zoomLevel = 2;

					// try to get settings tile sizes
					int userWidth = ((int[])m_settings["Tile_Width"])[0];
					int userHeight = ((int[])m_settings["Tile_Height"])[0];
					// Settings default to 0 (see GetDefaultSettings), so automatic sizing is the
					// default. A width or height below 16 also selects it.
					if (userWidth<16 || userHeight<16) {	// compute them from bitmap dimensions
						// Looks for a square tile side that divides both image dimensions. Failing
						// that, it pads a dimension by one pixel and retries. Odd dimensions are
						// padded first, and otherwise width and height grow in turn: {1001, 800}
						// becomes {1002, 800}, then {1003, 800}, then {1004, 800}, then {1004,
						// 801}.
						int[] sizes = { img.Width, img.Height }, dividers;
						int i = 0;
						bool found = false;
						do {
							dividers = Primes.FindCommonDividers(sizes);
							if (dividers.Length>0) {
								// The largest common divider is used only when it is strictly
								// greater than 128. Otherwise Primes.FindBiggestDivider may still
								// give one of at least 128.
								if (dividers[dividers.Length-1] > MinTileSize) {
									m_tileSize = new SynoLix.Size(dividers[dividers.Length-1], dividers[dividers.Length-1]);
									found = true;
									break;
								}
								int d = Primes.FindBiggestDivider(sizes, dividers);
								if (d>=MinTileSize) {
									m_tileSize = new SynoLix.Size(d, d);
									found = true;
									break;
								}
							}
							if ((sizes[0]%2) != 0) {
								sizes[0]++;
							} else if ((sizes[1]%2) != 0) {
								sizes[1]++;
							} else {
								sizes[i%2]++;
								i++;
							}
						} while(sizes[0]<=img.Width+MinTileSize && sizes[1]<=img.Height+MinTileSize);
						// Used when padding either dimension by more than MinTileSize found no
						// divider.
						if (!found) m_tileSize = new SynoLix.Size(MinTileSize, MinTileSize);
					} else {
						// A size set by the user may be rectangular. The automatic sizes are
						// always square.
						m_tileSize = new SynoLix.Size(userWidth, userHeight);
					}
				}
				
				// let's initilalize the plugin
				m_filenameFullPath = Path.GetFullPath(filename);
				// asynchrounosly start obtaining tile images
				m_backgroundRunning = true;
				// The blocks are built after this method returns, so tiles cannot be served until
				// BackgroundLoop finishes building them.
				ThreadPool.QueueUserWorkItem(BackgroundLoop);
				
				return true;
			} catch {
				return false;
			} finally {
				FormMainUI.StatusText(statusHandle);
				FormMainUI.WaitState = false;
			}
		}
		
		/// <summary>
		/// The lock waits while the background thread builds blocks or serves a tile, because it
		/// holds the same lock for both.
		/// </summary>
		public void Finish()
		{
			// wait for the background thread to finish the blocks or the tile it works on
			lock (this) {
				// free the resources now
				if (m_bitmapBlocks!=null) {
					for(int yi=0; yi<m_bitmapBlocks.GetLength(0); yi++) {
						for(int xi=0; xi<m_bitmapBlocks.GetLength(1); xi++) {
							m_bitmapBlocks[yi, xi].Dispose();
						}
					}
					m_bitmapBlocks = null;
				}
				// ensure we will not start obtaining tile image from another thread
				m_tileSize = new SynoLix.Size(0, 0);
				m_downloadStack = null;
				// and free the thread
				m_backgroundRunning = false;
			}
		}



		#region Projection access
		public string MapProjection { get { return m_mapProjection; } }
		public string MapDatum { get { return m_mapDatum; } }
		public string ProjectionParameters { get { return m_projectionParameters; } }
		public stReferencePoint[] ReferencePoints {
			get {
				if (m_referencePoints==null) return null;
				stReferencePoint[] rr2 = m_referencePoints.ToArray();
				for(int i=0; i<rr2.Length; i++) {
					// Divides full-resolution pixel coordinates by the level divider. At level 0,
					// x=1000 becomes 250.
					rr2[i].x /= (MaxZoomDivider >> m_zoomLevel);
					rr2[i].y /= (MaxZoomDivider >> m_zoomLevel);
				}
				return rr2;
			}
		}
		#endregion
		
		#region Zooming
		public string[] LevelNames {
			get { return new string[] { m_MapName + " (/4x)", m_MapName + " (/2x)", m_MapName }; }
		}
		public float[] LevelResolutions { 
			// With m_resolution 2 the values are 8, 4 and 2, matching the dividers of levels 0 to
			// 2.
			get { return new float[] { m_resolution * 4, m_resolution * 2, m_resolution }; }
		}
		public int CurrentLevel {
			get { return m_zoomLevel; }
			set {
				lock (this) {
					if (value==m_zoomLevel) return;
					m_zoomLevel = value;
					// Pending requests belong to the old level and are dropped. Their callbacks
					// are never called.
					if (m_downloadStack!=null) m_downloadStack.Clear();
					m_downloadStack = null;
				}
			}
		}
		#endregion
		
		#region TileSize
		public SynoLix.Size TileSize {
			get { return m_tileSize; }
		}
		#endregion

		public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
		{
			if (m_tileSize.Width==0 || m_tileSize.Height==0) {
				width = 0;
				height = 0;
			} else {
				// Ceiling division of the image size by the tile side at full size. For a
				// 5000-pixel-wide image with 256-pixel tiles at level 0, mul is 1024 and the width
				// is 5 tiles.
				int mul = m_tileSize.Width * (MaxZoomDivider >> m_zoomLevel);
				width = (m_bitmapSize.Width + mul-1) / mul;

				mul = m_tileSize.Height * (MaxZoomDivider >> m_zoomLevel);
				height = (m_bitmapSize.Height + mul-1) / mul;
			}
			fullGlobe = false;
		}

		public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
		{
			left = 0;
			top = 0;
			right = 0;
			bottom = 0;
		}

		/// <summary>
		/// Always returns null. The tile arrives later through the callback. It throws until the
		/// blocks exist, and a request for the same x, y and level that is still queued is ignored.
		/// </summary>
		public Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback)
		{
			if (m_bitmapBlocks==null) throw new NullReferenceException();
			lock (this) {
				// look at the stack if we are not already asking for this tile
				if (m_downloadStack!=null) {
					foreach(stTileDownload item in m_downloadStack) {
						if (item.X==x && item.Y==y && item.level==level) return null;
					}
				}
				// push the tile onto the download stack
				if (m_downloadStack==null) m_downloadStack = new List<stTileDownload>();
				stTileDownload download = new stTileDownload();
				download.X = x;
				download.Y = y;
				download.level = level;
				download.callback = callback;
				m_downloadStack.Add(download);
			}
			return null;
		}
		/// <summary>
		/// The lock is held for the whole block build, so GetTileBitmap, CurrentLevel and Finish
		/// wait on it meanwhile. A Finish that ran first makes the build skip.
		/// </summary>
		private void BackgroundLoop(object state)
		{
			int statusHandle = FormMainUI.StatusText("Preparing and rescalling map " + m_MapName);
			FormMainUI.WaitState = true;
			// no blocks once the map is finished
			lock (this) if (m_backgroundRunning)
			using (Bitmap orig = (Bitmap)Image.FromFile(m_bitmapFile)) {
				// make smaller blocks to cache them for faster display
				m_blockMultiplier = (int)Math.Sqrt(Math.Max(orig.Width, orig.Height) / (Math.Max(m_tileSize.Width, m_tileSize.Height)*4*MaxZoomDivider));
				if (m_blockMultiplier<1) m_blockMultiplier = 1;
				m_blockMultiplier *= MaxZoomDivider;
				int cntX = (orig.Width + m_tileSize.Width*m_blockMultiplier-1) / (m_tileSize.Width*m_blockMultiplier);
				// Ceiling division. In the example above this gives 10 columns and 8 rows of
				// blocks.
				int cntY = (orig.Height + m_tileSize.Height*m_blockMultiplier-1) / (m_tileSize.Height*m_blockMultiplier);
				m_bitmapBlocks = new Bitmap[cntY, cntX];
				for(int yi=0; yi<cntY; yi++) {
					for(int xi=0; xi<cntX; xi++) {
						// Edge blocks extend past the image, and those parts receive no drawing.
						Bitmap block = new Bitmap(m_tileSize.Width*m_blockMultiplier, m_tileSize.Height*m_blockMultiplier, PixelFormat.Format24bppRgb);
						Graphics g = Graphics.FromImage(block);
						Rectangle rr = new Rectangle(0, 0, m_tileSize.Width*m_blockMultiplier, m_tileSize.Height*m_blockMultiplier);
						try {
							g.DrawImage(orig, rr,		// destination bounds
							            xi*m_tileSize.Width*m_blockMultiplier, yi*m_tileSize.Height*m_blockMultiplier,	// x,y source
							            m_tileSize.Width*m_blockMultiplier, m_tileSize.Height*m_blockMultiplier,	// src bounds
							            GraphicsUnit.Pixel);
						} catch(OutOfMemoryException) {
							Font f = new Font(FontFamily.GenericMonospace, 16);
							g.DrawString("Out of memory!", f, Brushes.White, rr.X + 30, rr.Y + 30);
							g.DrawString("Bitmap file is too large!", f, Brushes.White, rr.X + 30, rr.Y + 60);
							f.Dispose();
						}
						g.Dispose();
						m_bitmapBlocks[yi, xi] = block;
					}
				}
			}
			FormMainUI.StatusText(statusHandle);
			FormMainUI.WaitState = false;
			// redraw the map
			FormMainUI.InvalidateMapControl();
			
			while(m_backgroundRunning) {
				// The sleep is checked outside the lock. The list is checked again inside the lock
				// before it is used.
				if (m_downloadStack==null) {
					Thread.Sleep(100);
				}
				lock (this) {
					if (m_downloadStack!=null) {
						// The request is removed only after it has been served. An emptied list is
						// set back to null so that the idle sleep applies.
						stTileDownload item = m_downloadStack[0];
						GetTileBitmapBackground(item);
						m_downloadStack.RemoveAt(0);
						if (m_downloadStack.Count==0) m_downloadStack = null;
					}
				}
			}
		}
		/// <summary>
		/// Builds one tile from the cached block that holds it. A request without a callback is
		/// dropped without work.
		/// </summary>
		private void GetTileBitmapBackground(stTileDownload item)
		{
			// fill the destination rectangle with the tile we prepared
			if (item.callback==null) return;

			Bitmap tileBitmap = new Bitmap(m_tileSize.Width, m_tileSize.Height, PixelFormat.Format24bppRgb);
			Graphics g = Graphics.FromImage(tileBitmap);
			
			// Bicubic interpolation is used only when the tile is being reduced, that is at levels
			// 0 and 1.
			if ((MaxZoomDivider >> item.level)!=1) {
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
			}
			RectangleF r1 = new RectangleF(0, 0, m_tileSize.Width, m_tileSize.Height);
			RectangleF r2;
			// At level divider d, tile (X, Y) covers the d by d full-size tiles that start at
			// (X*d, Y*d).
			int d = MaxZoomDivider >> item.level;
			int w1 = m_tileSize.Width * d, h1 = m_tileSize.Height * d;
			int x1 = item.X * d, y1 = item.Y * d;

			// The offset inside the block is (x1 % m_blockMultiplier) tiles. With 256-pixel tiles,
			// a multiplier of 8, level 0 and X=3, x1 is 12, the block column is 1 and the offset
			// is 1024 pixels. Because x1 is a multiple of d and the multiplier is a multiple of 4,
			// the source region never crosses into the next block.
			r2 = new RectangleF((x1 % m_blockMultiplier) * m_tileSize.Width + 0.5f*d, (y1 % m_blockMultiplier) * m_tileSize.Height + 0.5f*d, w1-1, h1-1);
			Bitmap orig = null;
			if (y1>=0 && (y1/m_blockMultiplier)<m_bitmapBlocks.GetLength(0) && x1>=0 && (x1/m_blockMultiplier)<m_bitmapBlocks.GetLength(1)) {
				orig = m_bitmapBlocks[y1/m_blockMultiplier, x1/m_blockMultiplier];
			}
			if (orig!=null) g.DrawImage(orig, r1, r2, GraphicsUnit.Pixel);
			
			g.Dispose();
			// Tiles outside the block grid are reported to the callback as null.
			if (orig==null) {
				tileBitmap.Dispose();
				tileBitmap = null;
			}
			item.callback(item.X, item.Y, item.level, tileBitmap);
		}

		public override Dictionary<string, object> GetDefaultSettings()
		{
			Dictionary<string, object> settings = new Dictionary<string, object>();
			// Only the first element of each array is read as the tile size, and 0 selects
			// automatic sizing.
			settings.Add("Tile_Width", new int[] { 0, 0, 4096 });
			settings.Add("Tile_Height", new int[] { 0, 0, 4096 });
			return settings;
		}

		#region Parent Methods
		
		public string CacheFolder { get { return null; } }
		
		public bool SolveWebException(WebException wex) { return false; }
		
		#endregion
	}
}
