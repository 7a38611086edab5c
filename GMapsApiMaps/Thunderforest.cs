/*
 * Provides Thunderforest map styles as map source plugins on a Mercator grid of 256-pixel tiles,
 * 2^level per side over nineteen levels. One class serves the cycle style, and each subclass only
 * swaps the style name in its constructor; that name then feeds both the tile URL and the cache
 * folder. The API key sits in a static field filled by the Settings setter, so a key given to any
 * instance is used by all styles, and it is appended to URLs only when it is non-empty.
 */
using System.Collections.Generic;
using System.IO;
using System.Drawing;

namespace GMapsApiMaps
{
	public class Thunderforest : SynoLix.MapSourcePluginWebBase, SynoLix.IMapSourcePlugin
	{
		protected int m_currentLevel = 0;
		/// <summary>
		/// All styles share this one key. It stays null until Settings is assigned.
		/// </summary>
		private static string apikey = null;
		/// <summary>
		/// This is the style segment of both the URL and the cache path; subclasses overwrite it in
		/// their constructors.
		/// </summary>
		protected string MapName = "cycle";

		//SynoLix.IMapSourcePlugin
		public virtual string Name {get {return "OpenCycleMap";}}
		public string Description {get {return "http://thunderforest.com/";}}
		public string Group {get {return "Thunderforest";}}
		public string Copyright {get {return "Maps © Thunderforest, Data © OpenStreetMap contributors";}}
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
				return "Mercator";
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
				return null;
			}
		}
		public SynoLix.stReferencePoint[] ReferencePoints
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
					"50km",
					"25km",
					"20km",
					"10km",
					"5km",
					"2km",
					"1km",
					"500m",
					"250m",
					"200 m",
					"100 m",
					"50m"
				};
			}
		}
		public float[] LevelResolutions
		{
			get
			{
				// There are nineteen resolutions, halving from 131072 at level 0 to 0.5 at level
				// 18, matching the nineteen LevelNames.
				return new float[]
				{
					(1 << 17),
					(1 << 16),
					(1 << 15),
					(1 << 14),
					(1 << 13),
					(1 << 12),
					(1 << 11),
					(1 << 10),
					(1 << 9),
					(1 << 8),
					(1 << 7),
					(1 << 6),
					(1 << 5),
					(1 << 4),
					(1 << 3),
					(1 << 2),
					(1 << 1),
					(1 << 0),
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
		public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
		{
			// Level 0 is a single tile for the world, while level 18 is 262144 tiles per side.
			width = (1 << m_currentLevel);
			height = (1 << m_currentLevel);
			fullGlobe = true;
		}
		public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
		{
			left = 0;
			top = 0;
			right = 0;
			bottom = 0;
		}

		public string CacheFolder
		{
			get
			{
				// The key is not part of the path, so a tile cached under one key keeps the same
				// file name under another, e.g. thunderforest/cycle/3/4_5.png.
				return "thunderforest" + Path.DirectorySeparatorChar + MapName + Path.DirectorySeparatorChar;
			}
		}

		//SynoLix.MapSourcePluginWebBase
		protected override stTileDownload GenerateTileStructure(int x, int y, int level)
		{
			stTileDownload std = new stTileDownload();
			std.X = x;
			std.Y = y;
			std.level = level;

			string mapTileCode = GetMapTileCode(x, y, level);

			std.downloadUrl = GetTileUrl(mapTileCode);
			std.cacheFilename = GenerateCacheFilename(x, y, level);
			return std;
		}

		protected string GetMapTileCode(int x, int y, int level)
		{
			return level + "/" + x + "/" + y;
		}

		protected string GetTileUrl(string code)
		{
			string url = "https://tile.thunderforest.com/" + MapName + "/" + code + ".png";
			if (!string.IsNullOrEmpty(apikey))
				return url + "?apikey=" + apikey;
			return url;
		}

		protected string GenerateCacheFilename(int x, int y, int level)
		{
			return CacheFolder + level + Path.DirectorySeparatorChar + x + "_" + y + ".png";
		}

		public override Dictionary<string, object> GetDefaultSettings()
		{
			// Only the exact base type offers the Api_Key setting, with an empty default; every
			// subclass returns null. The key is therefore declared once, and the static field
			// shares it.
			if (GetType() != typeof(Thunderforest))
				return null;

			Dictionary<string, object> settings = new Dictionary<string, object>();
			settings.Add("Api_Key", string.Empty);
			return settings;
		}

		public override string HumanName
		{get{return "Thunderforest";}}

		public override Dictionary<string, object> Settings
		{
			get
			{
				return base.Settings;
			}
			set
			{
				// The dictionary is handed to the base first. A null value then fails in the
				// foreach with a NullReferenceException.
				base.Settings = value;

				foreach (KeyValuePair<string, object> kvp in value)
				{
					switch (kvp.Key)
					{
						case "Api_Key":
							// The cast throws if the value is not a string. The placeholder
							// literal is turned into an empty key, so URLs go out without the
							// apikey parameter.
							apikey = (string)kvp.Value;
							if (apikey == "<THUNDERFOREST_API_KEY>")
								apikey = string.Empty;
							break;
					}
				}
			}
		}
	}

	public class ThunderforestTransport : Thunderforest
	{
		/// <summary>
		/// Each subclass differs only by the style set here, its Name and its MenuOrder.
		/// </summary>
		public ThunderforestTransport()
		{
			MapName = "transport";
		}
		public override string Name {get {return "Transport";}}
		public override int MenuOrder { get { return 2; } }
	}

	public class ThunderforestLandscape : Thunderforest
	{
		public ThunderforestLandscape()
		{
			MapName = "landscape";
		}
		public override string Name {get {return "Landscape";}}
		public override int MenuOrder { get { return 3; } }
	}

	public class ThunderforestOutdoors : Thunderforest
	{
		public ThunderforestOutdoors()
		{
			MapName = "outdoors";
		}
		public override string Name {get {return "Outdoors";}}
		public override int MenuOrder { get { return 4; } }
	}

	public class ThunderforestTransportDark : Thunderforest
	{
		public ThunderforestTransportDark()
		{
			MapName = "transport-dark";
		}
		public override string Name {get {return "Transport Dark";}}
		public override int MenuOrder { get { return 6; } }
	}

	public class ThunderforestSpinalMap : Thunderforest
	{
		public ThunderforestSpinalMap()
		{
			MapName = "spinal-map";
		}
		public override string Name {get {return "Spinal Map";}}

		public override int MenuOrder { get { return 7; } }
	}

	public class ThunderforestPioneer : Thunderforest
	{
		public ThunderforestPioneer()
		{
			MapName = "pioneer";
		}
		public override string Name {get {return "Pioneer";}}
		public override int MenuOrder { get { return 8; } }
	}

	public class ThunderforestMobileAtlas : Thunderforest
	{
		public ThunderforestMobileAtlas()
		{
			MapName = "mobile-atlas";
		}
		public override string Name {get {return "Mobile Atlas";}}
		public override int MenuOrder { get { return 9; } }
	}

	public class ThunderforestNeighbourhood : Thunderforest
	{
		public ThunderforestNeighbourhood()
		{
			MapName = "neighbourhood";
		}
		public override string Name {get {return "Neighbourhood";}}
		public override int MenuOrder { get { return 10; } }
	}
}
