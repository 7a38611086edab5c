/*
 * Map source plugin for aerial tiles, and the base class of the road and hybrid variants. Start
 * downloads the maps page once per process and parses two generation numbers into static fields
 * shared by every instance, so URLs built before it carry 999. GenerateTileStructure turns an x,
 * y, level triple into a quadkey, a download URL and a cache path. It calls the virtual GetTileUrl
 * and CacheFolder so that subclasses can change the endpoint and folder. CurrentLevel drives both
 * the attribution text and the tile count per side.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using SynoLix;

namespace MicrosoftMaps
{
	//************************************************************
	public class MapSourceSatellite : MapSourcePluginWebBase, IMapSourcePlugin
	{
		//************************************************************
		// plugin description

		public virtual string Name
		{
			get { return "Aerial"; }
		}

		public virtual string Description
		{
			get { return "A detailed look from above"; }
		}

		public string Group
		{
			get { return "www.bing.com/maps"; }
		}

		public virtual string Copyright
		{
			get
			{
				// Attribution depends on the zoom level set through CurrentLevel: below 8, from 8
				// to 12, and 13 upward.
				string copyright = "(c) 2014 Microsoft Corporation";
				if (m_currentLevel < 8)
				{
					copyright += ", Image courtesy of NASA";
				}
				else if (m_currentLevel < 13)
				{
					copyright += ", Earthstar Geographics SIO";
				}
				else
				{
					copyright += ", (c) 2012 DigitalGlobe";
				}
				return copyright;
			}
		}

		public string[] IsLayerOnMaps { get { return null; } }

		public virtual int MenuOrder { get { return 1; } }

		//************************************************************
		// plugin functions

		protected static int odmGeneration = 999;
		/// <summary>
		/// Being static, both values are filled by a single Start call and read by every instance
		/// and subclass.
		/// </summary>
		protected static int tileGeneration = 999;

		static string m_startHtml;
		/// <summary>
		/// The page is cached in a static field, so later calls skip the download and parsing and
		/// just return true. A null or empty download returns false and leaves the generation
		/// fields unchanged.
		/// </summary>
		public bool Start()
		{
			if (m_startHtml == null)
			{
				m_startHtml = Network.DownloadHtml("https://www.bing.com/maps", null);
				if (string.IsNullOrEmpty(m_startHtml))
					return false;

				int posOdm = m_startHtml.IndexOf("odmtilegeneration:");
				if (posOdm != -1)
				{
					int posOdmEnd = m_startHtml.IndexOf(',', posOdm);
					if (posOdmEnd != -1)
					{
						// 18 is the length of "odmtilegeneration:", so the substring is the text
						// between the colon and the next comma.
						string strOdm = m_startHtml.Substring(posOdm + 18, posOdmEnd - posOdm - 18);
						// On a failed parse TryParse writes 0 into the field, replacing the
						// default.
						int.TryParse(strOdm, out odmGeneration);
					}
				}
				// The lookbehind skips the "tilegeneration:" inside "odmtilegeneration:". The
				// offset 15 below is that key's length.
				Match matchTile = Regex.Match(m_startHtml, "(?<!odm)tilegeneration:");
				int posTile = matchTile.Success ? matchTile.Index : -1;
				if (posTile != -1)
				{
					int posTileEnd = m_startHtml.IndexOf(',', posTile);
					if (posTileEnd != -1)
					{
						string strTile = m_startHtml.Substring(posTile + 15, posTileEnd - posTile - 15);
						int.TryParse(strTile, out tileGeneration);
					}
				}
			}

			return true;
		}

		public void Finish()
		{
		}

		//************************************************************
		// functions for mapping

		public string MapProjection { get { return "Mercator"; } }
		public string MapDatum { get { return "WGS84"; } }
		public string ProjectionParameters { get { return null; } }

		public stReferencePoint[] ReferencePoints { get { return null; } }

		// descriptions of map zoom levels
		public string[] LevelNames
		{
			get
			{
				// The 18 names, like the 18 resolutions below, cover levels 0 to 17.
				string[] levelNames = new string[18];
				levelNames[0] = "5000 miles";
				levelNames[1] = "3000 miles";
				levelNames[2] = "1500 miles";
				levelNames[3] = "700 miles";
				levelNames[4] = "300 miles";
				levelNames[5] = "150 miles";
				levelNames[6] = "90 miles";
				levelNames[7] = "40 miles";
				levelNames[8] = "20 miles";
				levelNames[9] = "10 miles";
				levelNames[10] = "6 miles";
				levelNames[11] = "3 miles";
				levelNames[12] = "1.5 miles";
				levelNames[13] = "0.7 miles";
				levelNames[14] = "600 yds";
				levelNames[15] = "300 yds";
				levelNames[16] = "150 yds";
				levelNames[17] = "75 yds";
				return levelNames;
			}
		}

		// zoom level resolutions: meters per pixel
		public float[] LevelResolutions
		{
			get
			{
				// Each level halves the previous resolution, from 65536 down to 0.5.
				return new float[] {
				65536,
				32768,
				16384,
				8192,
				4096,
				2048,
				1024,
				512,
				256,
				128,
				64,
				32,
				16,
				8,
				4,
				2,
				1,
				0.5f
				};
			}
		}

		protected int m_currentLevel;
		public int CurrentLevel
		{
			get { return m_currentLevel; }
			set { m_currentLevel = value; }
		}

		public Size TileSize
		{
			get
			{
				return new Size(256, 256);
			}
		}

		// get number of tiles in x or y directions, or full Earth
		public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
		{
			// 2 << level is 2^(level+1), so level 0 gives a 2x2 grid and level 3 gives 16x16. This
			// matches the level+1 digits of GetMapTileCode.
			width = 2 << m_currentLevel;
			height = 2 << m_currentLevel;
			fullGlobe = true;
		}

		public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
		{
			left = 0;
			top = 0;
			right = 0;
			bottom = 0;
		}

		//************************************************************
		// dynamically created settings
		public System.Collections.Generic.Dictionary<string, object> Settings { get { return null; } set { ;} } // no settings in this Map Source plugin

		//************************************************************
		// Multi-thread downloader
		protected override stTileDownload GenerateTileStructure(int x, int y, int level)
		{
			stTileDownload tile = new stTileDownload();

			// image address
			tile.X = x;
			tile.Y = y;
			tile.level = level;

			// The URL and the cache path both go through virtual members, so a subclass changes
			// them without overriding this method.
			string tileCode = GetMapTileCode(x, y, level);
			tile.downloadUrl = GetTileUrl(tileCode);

			tile.cacheFilename = GenerateCacheFilename(x, y, level);

			return tile;
		}
		/// <summary>
		/// Builds a quadkey of level+1 digits by binary search over a grid of 2 &lt;&lt; level
		/// tiles per side. At each step the digit gets 1 if x is in the right half and 2 if y is in
		/// the lower half, and then the midpoints move into that quarter. For example, with level
		/// 1, x=3 and y=0, the midpoint starts at 2: the first step gives "1" and moves midx to 3
		/// and midy to 1, the second gives another "1", so the code is "11".
		/// </summary>
		string GetMapTileCode(int x, int y, int level)
		{
			string tileCode = "";
			int midx, midy;
			int nMapWidth = 2 << level;
			int nMapHeight = 2 << level;
			midx = nMapWidth / 2;
			midy = nMapHeight / 2;
			nMapWidth /= 2;
			nMapHeight /= 2;

			for (int nScaleStep = 0; nScaleStep <= level; nScaleStep++)
			{
				nMapWidth /= 2;
				nMapHeight /= 2;
				if (x < midx)
				{
					if (y < midy)
					{
						tileCode += "0";
					}
					else
					{
						tileCode += "2";
					}
					midx -= nMapWidth;
				}
				else
				{
					if (y < midy)
					{
						tileCode += "1";
					}
					else
					{
						tileCode += "3";
					}
					midx += nMapWidth;
				}
				if (y < midy)
				{
					midy -= nMapHeight;
				}
				else
				{
					midy += nMapHeight;
				}
			}

			return tileCode;
		}

		protected virtual string GetTileUrl(string code)
		{
			System.Random rnd = new Random();

			string url;
			// A new Random on each call picks a host digit from 0 to 3. For code "11" the URL path
			// is /tiles/a11.jpeg?g=999&mkt=en-us until Start sets tileGeneration.
			string host = "http://ak.t" + rnd.Next(0, 4) + ".tiles.virtualearth.net"; // different hosts can be used
			url = host + "/tiles/a" + code + ".jpeg?g=" + tileGeneration + "&mkt=en-us";

			return url;
		}

		protected virtual string GenerateCacheFilename(int x, int y, int level)
		{
			// Level 3, x=5 and y=2 give MsMaps/satellite/3/5_2.jpg with a "/" separator.
			return CacheFolder + level + System.IO.Path.DirectorySeparatorChar + x + "_" + y + ".jpg";
		}

		public virtual string CacheFolder
		{
			get
			{
				return "MsMaps" + System.IO.Path.DirectorySeparatorChar + "satellite" + System.IO.Path.DirectorySeparatorChar;
			}
		}

		protected override stTileDownload[] GetDownsampleTileStructures(int x, int y, int level)
		{
			// Microsoft from 8 to 13 seems to be lossy, no need to downsample
			if (level == 7 || level == 12)
				return null;

			stTileDownload[] tiles = new stTileDownload[4];

			// The four children at level+1 cover the tile's quarters, at (2x,2y), (2x+1,2y),
			// (2x,2y+1) and (2x+1,2y+1).
			tiles[0] = GenerateTileStructure(x * 2, y * 2, level + 1);
			tiles[1] = GenerateTileStructure(x * 2 + 1, y * 2, level + 1);
			tiles[2] = GenerateTileStructure(x * 2, y * 2 + 1, level + 1);
			tiles[3] = GenerateTileStructure(x * 2 + 1, y * 2 + 1, level + 1);

			return tiles;
		}
	}
}
