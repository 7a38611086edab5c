/*
 * Provides Strava heatmap overlays as a family of map source plugins, one concrete class per
 * activity type and colour scheme, on a Mercator grid of 512-pixel tiles. Start reads the heatmap
 * page to pick up a version string and keeps that string and its success flags in static fields,
 * so every variant shares one download and its outcome. GenerateTileStructure builds a level/x/y
 * code per tile. GetTileUrl places that code on a randomly chosen server with the activity, colour
 * and version, and GenerateCacheFilename files the tile by activity and colour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;

namespace GMapsApiMaps
{
	public abstract class StravaHeatmapBase: SynoLix.MapSourcePluginWebBase, SynoLix.IMapSourcePlugin
	{
		protected int m_currentLevel = 0;

		//SynoLix.IMapSourcePlugin
		public abstract string Name {get;}
		public string Description {get {return "http://labs.strava.com/heatmap/";}}
		public string Group {get {return "Strava Heatmap";}}
		public string Copyright {get {return "(c) STRAVA";}}
		public string[] IsLayerOnMaps
		{
			get
			{
				return new string[] { "maps.google.com|*", "OpenStreetMap|*", "www.bing.com/maps|*", "OpenTopoMap|*" };
			}
		}
		public int MenuOrder {get {return 1;}}
		//Called once before any other function in plugin. Use this function for once-per-work-session initializations
		public bool Start()
		{
			// The referer is set on every call, before any early return.
			m_referer = "http://labs.strava.com/heatmap/";
			if (SynoLix.Network.Offline)
				return true;
			// Once any instance has recorded a failure, every later Start returns false without
			// retrying. A recorded success returns true at once.
			if (badWebResponse)
				return false;
			if (htmlParsed)
				return true;

			string html = SynoLix.Network.DownloadHtml("http://www.strava.com/heatmap/");
			// The page is marked as parsed before the result is checked, so it is downloaded at
			// most once whatever happens next.
			htmlParsed = true;
			if (string.IsNullOrEmpty(html))
			{
				badWebResponse = true;
				return false;
			}

			int pLeft = html.IndexOf("new Strava.Initializer();");
			if(pLeft < 0)
			{
				badWebResponse = true;
				return false;
			}

			// The version is searched for only after the initializer marker and runs to the next
			// semicolon, trimmed, so a line var version = 42; yields 42. If the tag or the
			// semicolon is missing, Start still succeeds and the default version stays.
			string tag = "var version =";
			pLeft = html.IndexOf(tag, pLeft);
			int pRight = pLeft < 0 ? -1 : html.IndexOf(";", pLeft);
			if(pLeft > 0 & pRight > 0)
			{
				pLeft += tag.Length;
				version = html.Substring(pLeft, pRight - pLeft).Trim();
			}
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
		public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
		{
			// Each side has 2^level tiles covering the full globe, so level 3 gives 8 by 8.
			width = (1 << m_currentLevel);
			height = (1 << m_currentLevel);
			fullGlobe = true;
		}

		public string[] LevelNames
		{
			get
			{
				return new string[]
				{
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
					"125m"
				};
			}
		}
		public float[] LevelResolutions
		{
			get
			{
				// There are sixteen resolutions, halving from 65536 at level 0 to 2 at level 15,
				// one per LevelNames entry.
				return new float[]
				{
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
				return new SynoLix.Size(512, 512);
			}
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
				// Each variant gets its own folder, e.g. Strava/ride_blue/. The version is not
				// part of the path, so a version change leaves cache file names unchanged.
				return "Strava" + Path.DirectorySeparatorChar + ActivityType + "_" + ColorScheme + Path.DirectorySeparatorChar;
			}
		}

		//SynoLix.IMapSourcePlugin
		public Dictionary<string, object> Settings
		{
			get
			{
				// No settings are exposed: the getter returns null and any assigned value is
				// ignored.
				return null;
			}
			set
			{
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

		protected virtual string GetMapTileCode(int x, int y, int level)
		{
			return level + "/" + x + "/" + y;
		}

		protected virtual string GetTileUrl(string code)
		{
			Random rnd = new Random();
			// Random.Next(0, 3) returns 0, 1 or 2, so the host is heatmap-external-a, -b or -c. A
			// new Random is created on every call.
			string server = "https://heatmap-external-" + (char)('a' + rnd.Next(0, 3)) + ".strava.com";

			// For level 5, x 10, y 12 of the ride/blue variant, this gives
			// .../tiles/ride/blue/5/10/12.png?v=19 with the default version.
			string url = server + "/tiles/" + ActivityType + '/' + ColorScheme + '/' + code + ".png";
			url += "?v=" + version;
			return url;
		}

		protected virtual string GenerateCacheFilename(int x, int y, int level)
		{
			return CacheFolder + level + Path.DirectorySeparatorChar + x + "_" + y + ".png";
		}

		/// <summary>
		/// These fields are static, so all twenty variants and every instance share them, and one
		/// page check serves them all.
		/// </summary>
		private static bool badWebResponse = false;
		private static bool htmlParsed = false;
		/// <summary>
		/// This value is used in URLs until Start replaces it with the one read from the page.
		/// </summary>
		protected static string version = "19";

		/// <summary>
		/// Each concrete class supplies the activity and the colour, which pick both the server
		/// tile set and the cache subfolder.
		/// </summary>
		protected abstract string ActivityType {get;}
		protected abstract string ColorScheme { get; }
	}

	/// <summary>
	/// Each activity family has a first class that fixes ActivityType, plus three subclasses that
	/// inherit it and override only Name and ColorScheme. The schemes are hot, blue, gray and
	/// bluered.
	/// </summary>
	public class StravaHeatmapAll1 : StravaHeatmapBase
	{
		public override string Name {get {return "All Hot";}}
		protected override string ActivityType {get {return "all";}}
		protected override string ColorScheme { get { return "hot"; } }
	}
	public class StravaHeatmapAll2 : StravaHeatmapAll1
	{
		public override string Name { get { return "All Blue"; } }
		protected override string ColorScheme { get { return "blue"; } }
	}
	public class StravaHeatmapAll3 : StravaHeatmapAll1
	{
		public override string Name { get { return "All Gray"; } }
		protected override string ColorScheme { get { return "gray"; } }
	}
	public class StravaHeatmapAll4 : StravaHeatmapAll1
	{
		public override string Name { get { return "All Red"; } }
		/// <summary>
		/// The variant named Red requests the bluered scheme.
		/// </summary>
		protected override string ColorScheme { get { return "bluered"; } }
	}
	public class StravaHeatmapBike1 : StravaHeatmapBase
	{
		public override string Name { get { return "Rides Hot"; } }
		protected override string ActivityType { get { return "ride"; } }
		protected override string ColorScheme { get { return "hot"; } }
	}
	public class StravaHeatmapBike2 : StravaHeatmapBike1
	{
		public override string Name { get { return "Rides Blue"; } }
		protected override string ColorScheme { get { return "blue"; } }
	}
	public class StravaHeatmapBike3 : StravaHeatmapBike1
	{
		public override string Name { get { return "Rides Gray"; } }
		protected override string ColorScheme { get { return "gray"; } }
	}
	public class StravaHeatmapBike4 : StravaHeatmapBike1
	{
		public override string Name { get { return "Rides Red"; } }
		protected override string ColorScheme { get { return "bluered"; } }
	}
	public class StravaHeatmapRun1 : StravaHeatmapBase
	{
		public override string Name { get { return "Runs Hot"; } }
		protected override string ActivityType { get { return "run"; } }
		protected override string ColorScheme { get { return "hot"; } }
	}
	public class StravaHeatmapRun2 : StravaHeatmapRun1
	{
		public override string Name { get { return "Runs Blue"; } }
		protected override string ColorScheme { get { return "blue"; } }
	}
	public class StravaHeatmapRun3 : StravaHeatmapRun1
	{
		public override string Name { get { return "Runs Gray"; } }
		protected override string ColorScheme { get { return "gray"; } }
	}
	public class StravaHeatmapRun4 : StravaHeatmapRun1
	{
		public override string Name { get { return "Runs Red"; } }
		protected override string ColorScheme { get { return "bluered"; } }
	}
	public class StravaHeatmapWater1 : StravaHeatmapBase
	{
		public override string Name { get { return "Water activities Hot"; } }
		protected override string ActivityType { get { return "water"; } }
		protected override string ColorScheme { get { return "hot"; } }
	}
	public class StravaHeatmapWater2 : StravaHeatmapWater1
	{
		public override string Name { get { return "Water activities Blue"; } }
		protected override string ColorScheme { get { return "blue"; } }
	}
	public class StravaHeatmapWater3 : StravaHeatmapWater1
	{
		public override string Name { get { return "Water activities Gray"; } }
		protected override string ColorScheme { get { return "gray"; } }
	}
	public class StravaHeatmapWater4 : StravaHeatmapWater1
	{
		public override string Name { get { return "Water activities Red"; } }
		protected override string ColorScheme { get { return "bluered"; } }
	}
	public class StravaHeatmapWinter1 : StravaHeatmapBase
	{
		public override string Name { get { return "Winter activities Hot"; } }
		protected override string ActivityType { get { return "winter"; } }
		protected override string ColorScheme { get { return "hot"; } }
	}
	public class StravaHeatmapWinter2 : StravaHeatmapWinter1
	{
		public override string Name { get { return "Winter activities Blue"; } }
		protected override string ColorScheme { get { return "blue"; } }
	}
	public class StravaHeatmapWinter3 : StravaHeatmapWinter1
	{
		public override string Name { get { return "Winter activities Gray"; } }
		protected override string ColorScheme { get { return "gray"; } }
	}
	public class StravaHeatmapWinter4 : StravaHeatmapWinter1
	{
		public override string Name { get { return "Winter activities Red"; } }
		protected override string ColorScheme { get { return "bluered"; } }
	}
}
