/*
 * Supplies satellite tiles for a tile-based map viewer by building one download request per tile,
 * which the base class then fetches and caches. Start must succeed before GetTileBitmap returns
 * anything. It fills the static host table, indexed by map type, and downloads a start page once
 * per process unless offline. GenerateTileStructure builds each URL from three parts: a host,
 * chosen at random from the set GetTileUris picks; the x/y/z query; and a rotating suffix from
 * Galileo. It also adds a cache path. GetTileUris prefers any static override block whose map
 * type, zoom range and tile rectangles cover the tile, and the bracket-aware string helpers parse
 * rectangle text into coordinates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Web;
using SynoLix;

namespace GoogleMapsClassic
{
	public class MapSourceSatelliteClassic : MapSourcePluginWebBase, IMapSourcePlugin
	{
		/// <summary>
		/// One alternative host set. A tile uses rectUri instead of the default hosts when its map
		/// type equals mapType, its level lies in minZoom..maxZoom (a maxZoom of 0 means no upper
		/// limit), and its x/y fall inside one of tiles[level].
		/// </summary>
		protected struct stOverrideBlock
		{
			public int mapType;

			public int minZoom;

			public int maxZoom;

			public RectangleF[] rectArea;

			/// <summary>
			/// Indexed by zoom level first, so there must be an entry for every level the block's
			/// zoom range admits; GetTileUris reads tiles[level] directly.
			/// </summary>
			public Rectangle[][] tiles;

			public string[] rectUri;
		}

		/// <summary>
		/// Shared by every instance; while it stays null, Start repeats the host table setup and
		/// the page download.
		/// </summary>
		private static string m_startHtml = null;

		/// <summary>
		/// Outer index is the map type id from MapTypeId; each inner array lists interchangeable
		/// hosts, and every host string ends in '&amp;' so the tile query can be appended directly.
		/// </summary>
		protected static string[][] m_tileUris = null;

		protected int m_currentLevel;

		protected bool m_started;

		/// <summary>
		/// Length of the Galileo prefix used by the next request; cycles through 0..7.
		/// </summary>
		private int m_galileo;

		protected static MapSourceSatelliteClassic.stOverrideBlock[] m_overrides = null;

		protected static string m_copyright = "(c) 2015 Google";

		public virtual string Name
		{
			get
			{
				return "Google satellite map";
			}
		}

		public virtual string Description
		{
			get
			{
				return "http://maps.google.com/ - Satellite without Labels";
			}
		}

		public string Group
		{
			get
			{
				return "maps.google.com (classic)";
			}
		}

		public string Copyright
		{
			get
			{
				return MapSourceSatelliteClassic.m_copyright;
			}
		}

		public string[] IsLayerOnMaps
		{
			get
			{
				return null;
			}
		}

		public virtual int MenuOrder
		{
			get
			{
				return 1;
			}
		}

		public bool Start()
		{
			this.m_started = false;
			// Runs while m_startHtml is null; once it holds any value, later calls only mark the
			// source started.
			if (MapSourceSatelliteClassic.m_startHtml == null)
			{
				MapSourceSatelliteClassic.m_tileUris = new string[][]
				{
					new string[]
					{
						"https://mts0.google.com/vt/lyrs=m@298000000&hl=en&src=app&",
						"https://mts1.google.com/vt/lyrs=m@298000000&hl=en&src=app&"
					},
					new string[]
					{
						"https://khms0.google.com/kh/v=748&src=app&",
						"https://khms1.google.com/kh/v=748&src=app&"
					},
					new string[]
					{
						"https://mts0.google.com/vt/lyrs=h@298000000&hl=en&src=app&",
						"https://mts1.google.com/vt/lyrs=h@298000000&hl=en&src=app&"
					},
					new string[]
					{
						"https://mts0.google.com/vt/lyrs=t@132,r@298000000&hl=en&src=app&",
						"https://mts1.google.com/vt/lyrs=t@132,r@298000000&hl=en&src=app&"
					}
				};
				// Offline mode starts without the page and leaves m_startHtml null, so the next
				// Start comes through this branch again.
				if (Network.Offline)
				{
					this.m_started = true;
					return true;
				}
				MapSourceSatelliteClassic.m_startHtml = Network.DownloadHtml("https://maps.google.com/?output=classi", null);
				if (string.IsNullOrEmpty(MapSourceSatelliteClassic.m_startHtml))
				{
					// The second page is tried only when the first download gives null or empty.
					MapSourceSatelliteClassic.m_startHtml = Network.DownloadHtml("https://maps.google.com/lochp", null);
				}
				if (string.IsNullOrEmpty(MapSourceSatelliteClassic.m_startHtml))
				{
					// m_started stays false, so GetTileBitmap returns null for every tile until a
					// later Start succeeds.
					return false;
				}
				this.m_started = true;
				return true;
			}
			else
			{
				this.m_started = true;
				return true;
			}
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
					"10 m"
				};
			}
		}

		/// <summary>
		/// Twenty-one entries, paired index by index with LevelNames; each value is half the one
		/// before, from 131072 at level 0 to 0.125 at level 20.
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
					0.125f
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
		/// Reads CurrentLevel rather than a parameter; tiles per side double each level, so level 0
		/// is 1×1 and level 3 is 8×8.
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
		/// Returns null until Start has succeeded; otherwise defers to the base implementation.
		/// </summary>
		public override Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback)
		{
			if (!this.m_started)
			{
				return null;
			}
			return base.GetTileBitmap(x, y, level, callback);
		}

		public override bool SolveWebException(WebException wex)
		{
			// Passes the failing response's address and the cookie store shared through the base
			// class to SolveCaptcha, and returns checkCaptcha's answer as is.
			SolveCaptcha solveCaptcha = new SolveCaptcha(wex.Response.ResponseUri.ToString(), MapSourcePluginWebBase.m_cookies);
			return solveCaptcha.checkCaptcha();
		}

		/// <summary>
		/// Returns the text inside the first startBracket and its matching finishBracket, counting
		/// nesting: for "a(b(c)d)e" the opens at 1 and 3 and the closes at 5 and 7 give "b(c)d".
		/// When both brackets are the same character, such as a quote, it returns the text up to
		/// the next occurrence with no nesting. Returns an empty string if the opening bracket is
		/// missing or never closed.
		/// </summary>
		private string GetBracketBlock(string sourceText, char startBracket, char finishBracket)
		{
			int openCount = 1;
			int closeCount = 0;
			int start = sourceText.IndexOf(startBracket);
			if (start == -1)
			{
				return string.Empty;
			}
			int end = start;
			if (startBracket == finishBracket)
			{
				end = sourceText.IndexOf(finishBracket, end + 1);
				if (end == -1)
				{
					return string.Empty;
				}
				return sourceText.Substring(start + 1, end - start - 1);
			}
			else
			{
				do
				{
					int nextOpen = sourceText.IndexOf(startBracket, end + 1);
					int nextClose = sourceText.IndexOf(finishBracket, end + 1);
					if (nextOpen == -1 && nextClose == -1)
					{
						return string.Empty;
					}
					if (nextOpen == -1)
					{
						end = nextClose;
					}
					else
					{
						if (nextClose == -1)
						{
							end = nextOpen;
						}
						else
						{
							// Step to whichever bracket comes first, so nesting is counted in text
							// order.
							end = Math.Min(nextOpen, nextClose);
						}
					}
					if (end == nextOpen)
					{
						openCount++;
					}
					if (end == nextClose)
					{
						closeCount++;
					}
				}
				while (openCount > closeCount);
				return sourceText.Substring(start + 1, end - start - 1);
			}
		}

		/// <summary>
		/// Splits on delimiter only at top level, stepping over delimiters inside any bracket pair:
		/// "{1,2},{3,4}" with ',' yields "{1,2}" and "{3,4}". Items keep their brackets. A trailing
		/// delimiter adds no empty item, while empty input yields one empty item.
		/// </summary>
		private string[] Split2Items(string sourceText, char delimiter, char[] startBracket, char[] finishBracket)
		{
			List<string> items = new List<string>();
			int remaining;
			do
			{
				int bracketPos = 0;
				// These starting values only force the first pass through the inner loop.
				int delimiterPos = 1;
				int searchFrom = 0;
				while (bracketPos < delimiterPos)
				{
					bracketPos = sourceText.Length;
					for (int i = 0; i < startBracket.Length; i++)
					{
						int pos = sourceText.IndexOf(startBracket[i], searchFrom);
						if (pos < bracketPos && pos != -1)
						{
							bracketPos = pos;
						}
					}
					delimiterPos = sourceText.IndexOf(delimiter, searchFrom);
					if (delimiterPos == -1)
					{
						break;
					}
					if (bracketPos < delimiterPos)
					{
						int bracketIndex = 0;
						while (bracketIndex < startBracket.Length && startBracket[bracketIndex] != sourceText[bracketPos])
						{
							bracketIndex++;
						}
						string bracketBlock = this.GetBracketBlock(sourceText, startBracket[bracketIndex], finishBracket[bracketIndex]);
						// Resume the delimiter search past the block's closing bracket, skipping
						// its length plus the two bracket characters.
						searchFrom = bracketPos + bracketBlock.Length + 2;
					}
				}
				if (delimiterPos == -1)
				{
					items.Add(sourceText);
					break;
				}
				items.Add(sourceText.Substring(0, delimiterPos));
				sourceText = sourceText.Substring(delimiterPos + 1);
				remaining = sourceText.Length;
			}
			while (remaining > 0);
			return items.ToArray();
		}

		/// <summary>
		/// Reads "lat_e7:" and "lng_e7:" integers from the first two entries of each corner, in
		/// either order, and scales them by 1e-7, so lat_e7:515000000 becomes 51.5; a missing key
		/// leaves 0. Longitude becomes left/right and latitude top/bottom.
		/// </summary>
		private RectangleF GetOverrideRect(string[] lo, string[] hi)
		{
			int hiLat = 0;
			int hiLng = 0;
			int loLat = 0;
			int loLng = 0;
			for (int i = 0; i < 2; i++)
			{
				if (lo[i].StartsWith("lat_e7:"))
				{
					loLat = int.Parse(lo[i].Substring(7));
				}
				if (lo[i].StartsWith("lng_e7:"))
				{
					loLng = int.Parse(lo[i].Substring(7));
				}
				if (hi[i].StartsWith("lat_e7:"))
				{
					hiLat = int.Parse(hi[i].Substring(7));
				}
				if (hi[i].StartsWith("lng_e7:"))
				{
					hiLng = int.Parse(hi[i].Substring(7));
				}
			}
			return RectangleF.FromLTRB(loLng * 1E-07f, loLat * 1E-07f, hiLng * 1E-07f, hiLat * 1E-07f);
		}

		/// <summary>
		/// Builds the same rectangle from text shaped like "[[a,b],[c,d]]". It strips the outer
		/// bracket, splits the two corners at top level, and reads each corner as latitude then
		/// longitude before scaling by 1e-7.
		/// </summary>
		private RectangleF GetOverrideRect(string text)
		{
			string[] items = this.Split2Items(text.Substring(1, text.Length - 2), ',', new char[]
			{
				'{',
				'[',
				'('
			}, new char[]
			{
				'}',
				']',
				')'
			});
			string[] loParts = items[0].Substring(1, items[0].Length - 2).Split(new char[]
			{
				','
			});
			string[] hiParts = items[1].Substring(1, items[1].Length - 2).Split(new char[]
			{
				','
			});
			int hiLat = 0;
			int hiLng = 0;
			int loLat = 0;
			int loLng = 0;
			loLat = int.Parse(loParts[0]);
			loLng = int.Parse(loParts[1]);
			hiLat = int.Parse(hiParts[0]);
			hiLng = int.Parse(hiParts[1]);
			return RectangleF.FromLTRB(loLng * 1E-07f, loLat * 1E-07f, hiLng * 1E-07f, hiLat * 1E-07f);
		}

		/// <summary>
		/// Fills one download request with the tile address, a URL from GetTileUrl over the hosts
		/// GetTileUris picks for MapTypeId, and the cache path.
		/// </summary>
		protected override MapSourcePluginWebBase.stTileDownload GenerateTileStructure(int x, int y, int level)
		{
			MapSourcePluginWebBase.stTileDownload result = new MapSourcePluginWebBase.stTileDownload();
			result.X = x;
			result.Y = y;
			result.level = level;
			string mapTileCode = this.GetMapTileCode(x, y, level);
			result.downloadUrl = this.GetTileUrl(this.GetTileUris(x, y, level, this.MapTypeId), mapTileCode);
			result.cacheFilename = this.GenerateCacheFilename(x, y, level);
			return result;
		}

		/// <summary>
		/// Returns the first n letters of "Galileo", with n stepping 0, 1, ... 7 and then back to
		/// 0, so successive URLs end in s=, s=G, ... s=Galileo. The lock keeps the read, reset and
		/// increment together when called concurrently.
		/// </summary>
		protected string Galileo()
		{
			string result;
			lock (this)
			{
				if (this.m_galileo > 7)
				{
					this.m_galileo = 0;
				}
				result = "Galileo".Substring(0, this.m_galileo++);
			}
			return result;
		}

		protected string GetMapTileCode(int x, int y, int level)
		{
			return "x=" + x + "&y=" + y + "&z=" + level;
		}

		protected string GetTileUrl(string[] uris, string code)
		{
			Random random = new Random();
			// The upper bound of Random.Next is exclusive, so any host in the array can be chosen;
			// a new Random is created on each call.
			string uri = uris[random.Next(0, uris.Length)];
			string url = uri + code;
			return url + "&s=" + this.Galileo();
		}

		protected string[] GetTileUris(int x, int y, int level, int mapTypeId)
		{
			if (MapSourceSatelliteClassic.m_overrides != null)
			{
				for (int i = 0; i < MapSourceSatelliteClassic.m_overrides.Length; i++)
				{
					// A maxZoom of 0 removes the upper bound; the first matching block in array
					// order wins.
					if (MapSourceSatelliteClassic.m_overrides[i].mapType == mapTypeId && MapSourceSatelliteClassic.m_overrides[i].minZoom <= level && (MapSourceSatelliteClassic.m_overrides[i].maxZoom >= level || MapSourceSatelliteClassic.m_overrides[i].maxZoom == 0))
					{
						Rectangle[] tiles = MapSourceSatelliteClassic.m_overrides[i].tiles[level];
						for (int j = 0; j < tiles.Length; j++)
						{
							// Bounds are inclusive on both sides, so a tile lying on Right or
							// Bottom also matches.
							if (tiles[j].Left <= x && tiles[j].Right >= x && tiles[j].Top <= y && tiles[j].Bottom >= y)
							{
								return MapSourceSatelliteClassic.m_overrides[i].rectUri;
							}
						}
					}
				}
			}
			// No override matched, so the default hosts for this map type are used.
			return MapSourceSatelliteClassic.m_tileUris[mapTypeId];
		}

		/// <summary>
		/// Picks the row of m_tileUris and the override blocks to match; 1 here.
		/// </summary>
		protected virtual int MapTypeId
		{
			get
			{
				return 1;
			}
		}

		protected virtual string GenerateCacheFilename(int x, int y, int level)
		{
			// Level 4, tile (6,10) is cached as GoogleMaps/satellite/4/6_10.jpg, using the
			// platform's separator.
			return this.CacheFolder + level + Path.DirectorySeparatorChar + x + "_" + y + ".jpg";
		}

		public virtual string CacheFolder
		{
			get
			{
				return "GoogleMaps" + Path.DirectorySeparatorChar + "satellite" + Path.DirectorySeparatorChar;
			}
		}

		public Dictionary<string, object> Settings
		{
			get
			{
				return null;
			}
			set
			{
			}
		}

		/// <summary>
		/// Returns the four children one level deeper: tile (3,5) at level 4 maps to (6,10),
		/// (7,10), (6,11) and (7,11) at level 5. Each is built through GenerateTileStructure, so
		/// each gets its own URL and cache path.
		/// </summary>
		protected override MapSourcePluginWebBase.stTileDownload[] GetDownsampleTileStructures(int x, int y, int level)
		{
			return new MapSourcePluginWebBase.stTileDownload[]
			{
				this.GenerateTileStructure(x * 2, y * 2, level + 1),
				this.GenerateTileStructure(x * 2 + 1, y * 2, level + 1),
				this.GenerateTileStructure(x * 2, y * 2 + 1, level + 1),
				this.GenerateTileStructure(x * 2 + 1, y * 2 + 1, level + 1)
			};
		}
	}
}
