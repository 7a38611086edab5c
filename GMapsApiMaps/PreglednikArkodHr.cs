/*
 * Serves orthophoto tiles for Croatia as a map source plugin on a WGS84 transverse Mercator grid,
 * georeferenced by three fixed points whose pixel positions scale with the level. CurrentLevel is
 * the only state, and both the grid size and the reference points read it, so they agree only for
 * the level currently set. GenerateTileStructure flips the row, shifts the level by seven and
 * builds a hex tile path through virtual helpers that the topographic subclass reuses.
 */
using System.IO;
using System.Drawing;

namespace GMapsApiMaps
{
	public class PreglednikArkodHr : SynoLix.MapSourcePluginWebBase, SynoLix.IMapSourcePlugin
	{
		private int m_currentLevel = 0;

		//SynoLix.IMapSourcePlugin
		public virtual string Name { get { return "Orto-Foto"; } }
		public virtual string Description { get { return "Orto-Foto Karta 1:5000"; } }
		public string Group { get { return "Preglednik.Arkod.Hr"; } }
		public string Copyright { get { return "© 2013 Agencija za plaćanja u poljoprivredi, ribarstvu i ruralnom razvoju"; } }
		public string[] IsLayerOnMaps
		{
			get
			{
				return null;
			}
		}
		public virtual int MenuOrder { get { return 1; } }
		//Called once before any other function in plugin. Use this function for once-per-work-session initializations
		public bool Start()
		{
			return true;
		}
		//Called once after work with plugin is done. Clean-up code can be here
		public void Finish()
		{
		}
		//Map projection
		public string MapProjection
		{
			get
			{
				return "transverse mercator ellipsoid";
			}
		}
		//Map datum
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
				SynoLix.TransverseMercatorProjection.stParameters param = new SynoLix.TransverseMercatorProjection.stParameters();
				param.CentralMeridian = 16.5;

				return param.ToString();
			}
		}
		public SynoLix.stReferencePoint[] ReferencePoints
		{
			get
			{
				SynoLix.stReferencePoint[] refPoints = new SynoLix.stReferencePoint[3];

				refPoints[0] = new SynoLix.stReferencePoint();
				refPoints[1] = new SynoLix.stReferencePoint();
				refPoints[2] = new SynoLix.stReferencePoint();

				refPoints[0].longitude = 13.501305; refPoints[0].latitude = 45.500989;
				refPoints[1].longitude = 18.532482; refPoints[1].latitude = 42.393417;
				refPoints[2].longitude = 18.866790; refPoints[2].latitude = 45.864993;

				// Pixel positions are given for level 11 and halved for each level below it, using
				// integer division: at level 0 the divisor is 2048, so 131316 becomes 64.
				refPoints[0].x = 131316 / (1 << (11 - m_currentLevel));
				refPoints[0].y = 230658 / (1 << (11 - m_currentLevel));
				refPoints[1].x = 934669 / (1 << (11 - m_currentLevel));
				refPoints[1].y = 925905 / (1 << (11 - m_currentLevel));
				refPoints[2].x = 967533 / (1 << (11 - m_currentLevel));
				refPoints[2].y = 153057 / (1 << (11 - m_currentLevel));
				// Only levels 0 and 1 shift the points down, by 192 and 128 pixels. These are also
				// the only two levels whose grid side is not 9 times a power of two.
				switch (m_currentLevel)
				{
					case 0:
						for (int i = 0; i < refPoints.Length; i++)
							refPoints[i].y += 192;
						break;
					case 1:
						for (int i = 0; i < refPoints.Length; i++)
							refPoints[i].y += 128;
						break;
				}

				return refPoints;
			}
		}
		public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
		{
			// From level 2 the side is 9 doubled per level: level 2 gives 9, level 3 gives 18 and
			// level 11 gives 4608.
			switch (m_currentLevel)
			{
				case 0:
					width = 3;
					height = 3;
					break;
				case 1:
					width = 5;
					height = 5;
					break;
				default:
					width = 9 * (1 << (m_currentLevel - 2));
					height = 9 * (1 << (m_currentLevel - 2));
					break;
			}


			fullGlobe = false;
		}

		public virtual string[] LevelNames
		{
			get
			{
				return new string[]
			{
				"100 km",
				"50 km",
				"25 km",
				"10 km",
				"7,5 km",
				"5 km",
				"2,5 km",
				"750 m",
				"500 m",
				"250 m",
				"100 m",
				"50 m"
			};
			}
		}
		public virtual float[] LevelResolutions
		{
			get
			{
				return new float[]
			{
				1024.0f,
				512.0f,
				256.0f,
				128.0f,
				64.0f,
				32.0f,
				16.0f,
				8.0f,
				4.0f,
				2.0f,
				1.0f,
				0.5f
			};
			}
		}
		public int CurrentLevel
		{
			get
			{
				return m_currentLevel;
			}
			set
			{
				m_currentLevel = value;
			}
		}
		public SynoLix.Size TileSize
		{
			get
			{
				return new SynoLix.Size(256, 256);
			}
		}
		public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
		{
			left = 0;
			top = 0;
			right = 0;
			bottom = 0;
		}
		public virtual string CacheFolder
		{
			get
			{
				return "preglednik_arkod_hr" + Path.DirectorySeparatorChar + "orto-foto" + Path.DirectorySeparatorChar;
			}
		}

		protected virtual int GetRealLevel(int level)
		{
			// Plugin levels 0 to 11 become server levels 7 to 18.
			return level + 7;
		}

		//SynoLix.MapSourcePluginWebBase
		protected override stTileDownload GenerateTileStructure(int x, int y, int level)
		{
			stTileDownload std = new stTileDownload();
			std.X = x;
			std.Y = y;
			std.level = level;

			int width, height;
			bool fullGlobe;
			GetProjectionTilesCount(out width, out height, out fullGlobe);

			// The server counts rows from the bottom, so row 0 at level 0 (height 3) becomes row
			// 2. The struct keeps the unflipped row and the plugin level, while the URL and the
			// cache path use the flipped row and the server level.
			y = height - 1 - y;
			level = GetRealLevel(level);

			string mapTileCode = GetMapTileCode(x, y, level);

			std.downloadUrl = GetTileUrl(mapTileCode);
			std.cacheFilename = GenerateCacheFilename(x, y, level);
			return std;
		}

		protected virtual string GetMapTileCode(int x, int y, int level)
		{
			string result;
			string numberFormat = "X";
			// Coordinates are written in uppercase hex. Below level 9 they have no fixed width;
			// they are padded to two digits for levels 9 to 12, three for 13 to 16 and four from
			// 17.
			if (level < 9)
				numberFormat = "X";
			else
			if (level < 13)
				numberFormat = "X02";
			else
			if (level < 17)
				numberFormat = "X03";
			else
				numberFormat = "X04";

			// Levels 6 to 9 append the decimal level to 'H'. From level 10 a letter follows
			// instead, with 10 giving 'A' and 18 giving 'I'.
			switch (level)
			{
				case 6:
				case 7:
				case 8:
					result = "H" + level;
					break;
				case 9:
					result = "H" + level;
					break;
				default:
					result = "H" + (char)(65 + level - 10);
					break;
			}
			result += x.ToString(numberFormat) + y.ToString(numberFormat);
			string folder = string.Empty;
			// All but the last two characters are cut into two-character folders: level 10, x 17,
			// y 5 gives HA1105 and the path HA/11/HA1105.
			for (int i = 0; i < result.Length - 2; i += 2)
				folder += result.Substring(i, 2) + "/";

			return folder + result;
		}

		protected virtual string GetTileUrl(string code)
		{
			const string baseUrl = "http://preglednik.arkod.hr/images/DOF_OUT";
			string url = baseUrl + "/" + code + ".jpg";
			return url;
		}

		protected virtual string GenerateCacheFilename(int x, int y, int level)
		{
			return CacheFolder + level + Path.DirectorySeparatorChar + x + "_" + y + ".jpg";
		}
	}
}
