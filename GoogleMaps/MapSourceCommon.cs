/*
 * Shared base for the googleapis tile layers. Subclasses supply a tile address through GetTileUri
 * and a CacheFolder, and this class turns them into download requests for the base class. Start
 * runs ParseHtmlPage, whose page download is kept in one static field for all layers, and
 * GetTileBitmap returns null until Start has succeeded. The level tables and tile grid describe
 * Mercator tiles of 256 pixels whose count doubles per level.
 */
using System.Drawing;
using System.IO;
using System.Net;
using SynoLix;

namespace GoogleMaps
{
	public abstract class MapSourceCommon : MapSourcePluginWebBase
	{
		private static string m_startHtml = null;

		protected static string m_copyright = "(c) 2015 Google";

		protected static string m_cacheFolderRoot = "GoogleApisMaps" + Path.DirectorySeparatorChar;

		/// <summary>
		/// The placeholders take level, x, y and a per-layer type digit, in that order: level 3,
		/// tile (2,5) and digit 0 give ...!1i3!2i2!3i5!2m2!1e0!2sm.
		/// </summary>
		protected static string m_baseUrl = "https://mts0.googleapis.com/vt?pb=!1m4!1m3!1i{0}!2i{1}!3i{2}!2m2!1e{3}!2sm";

		protected bool m_started;

		protected int m_currentLevel;

		protected abstract string GetTileUri(int x, int y, int level);

		public abstract string CacheFolder
		{
			get;
		}

		public override bool SolveWebException(WebException wex)
		{
			SolveCaptcha solveCaptcha = new SolveCaptcha(wex.Response.ResponseUri.ToString(), MapSourcePluginWebBase.m_cookies);
			return solveCaptcha.checkCaptcha();
		}

		/// <summary>
		/// A downloaded page serves every layer, since m_startHtml is static. Offline mode reports
		/// success without storing anything, so the download is tried again on a later call. A null
		/// or empty download returns false.
		/// </summary>
		public bool ParseHtmlPage()
		{
			if (MapSourceCommon.m_startHtml == null)
			{
				if (Network.Offline)
				{
					return true;
				}
				MapSourceCommon.m_startHtml = Network.DownloadHtml("https://maps.google.com", null);
				if (string.IsNullOrEmpty(MapSourceCommon.m_startHtml))
				{
					return false;
				}
			}
			return true;
		}

		public System.Collections.Generic.Dictionary<string, object> Settings
		{
			get
			{
				return null;
			}
			set
			{
			}
		}

		protected override MapSourcePluginWebBase.stTileDownload GenerateTileStructure(int x, int y, int level)
		{
			return new MapSourcePluginWebBase.stTileDownload
			{
				X = x,
				Y = y,
				level = level,
				downloadUrl = this.GetTileUrl(this.GetTileUri(x, y, level)),
				cacheFilename = this.GenerateCacheFilename(x, y, level)
			};
		}

		/// <summary>
		/// Passes the address through unchanged.
		/// </summary>
		protected string GetTileUrl(string uri)
		{
			return uri;
		}

		/// <summary>
		/// With CacheFolder GoogleApisMaps/street/, level 3 and tile (2,5), this gives
		/// GoogleApisMaps/street/3/2_5.jpg.
		/// </summary>
		protected string GenerateCacheFilename(int x, int y, int level)
		{
			return string.Concat(new string[]
			{
				this.CacheFolder,
				level.ToString(),
				Path.DirectorySeparatorChar.ToString(),
				x.ToString(),
				"_",
				y.ToString(),
				".jpg"
			});
		}

		public string Group
		{
			get
			{
				return "maps.google.com";
			}
		}

		public string Copyright
		{
			get
			{
				return MapSourceCommon.m_copyright;
			}
		}

		public bool Start()
		{
			this.m_started = this.ParseHtmlPage();
			return this.m_started;
		}

		public void Finish()
		{
			this.m_started = false;
		}

		public string MapProjection
		{
			get
			{
				return "Mercator";
			}
		}

		public string MapDatum
		{
			get
			{
				return "WGS84";
			}
		}

		public string ProjectionParameters
		{
			get
			{
				return null;
			}
		}

		public stReferencePoint[] ReferencePoints
		{
			get
			{
				return null;
			}
		}

		public string[] LevelNames
		{
			get
			{
				return new string[]
				{
					"10000 km",
					"5000 km",
					"2000 km",
					"1000 km",
					"500 km",
					"200 km",
					"100 km",
					"50 km",
					"25 km",
					"20 km",
					"10 km",
					"5 km",
					"2 km",
					"1 km",
					"500 m",
					"250 m",
					"200 m",
					"100 m",
					"50 m",
					"20 m",
					"10 m",
					"5 m"
				};
			}
		}

		/// <summary>
		/// Twenty-two levels, paired index by index with LevelNames; each value is half the one
		/// before, down to 0.0625 at level 21.
		/// </summary>
		public float[] LevelResolutions
		{
			get
			{
				return new float[]
				{
					131072f,
					65536f,
					32768f,
					16384f,
					8192f,
					4096f,
					2048f,
					1024f,
					512f,
					256f,
					128f,
					64f,
					32f,
					16f,
					8f,
					4f,
					2f,
					1f,
					0.5f,
					0.25f,
					0.125f,
					0.0625f
				};
			}
		}

		public int CurrentLevel
		{
			get
			{
				return this.m_currentLevel;
			}
			set
			{
				this.m_currentLevel = value;
			}
		}

		public SynoLix.Size TileSize
		{
			get
			{
				return new SynoLix.Size(256, 256);
			}
		}

		/// <summary>
		/// Reads CurrentLevel; level 3 gives an 8×8 grid.
		/// </summary>
		public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
		{
			width = 1 << this.m_currentLevel;
			height = 1 << this.m_currentLevel;
			fullGlobe = true;
		}

		public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
		{
			left = 0;
			top = 0;
			right = 0;
			bottom = 0;
		}

		/// <summary>
		/// Returns null until Start has succeeded.
		/// </summary>
		public override Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback)
		{
			if (!this.m_started)
			{
				return null;
			}
			return base.GetTileBitmap(x, y, level, callback);
		}
	}
}
