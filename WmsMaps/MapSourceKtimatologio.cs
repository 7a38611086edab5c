/*
 * Serves georeferenced map tiles from a WMS server for a fixed rectangle that is measured in
 * meters on one side and in degrees on the other. Start fetches the server's capabilities document
 * once into a static field. CurrentLevel picks a resolution, and that resolution sizes the
 * reference points and the tile grid. GenerateTileStructure turns a tile index into a degree
 * bounding box, a GetMap URL and a cache path. GetDownsampleTileStructures supplies the four finer
 * child tiles only where the next level exactly halves the resolution.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SynoLix;


namespace WmsMaps {
	public class MapSourceKtimatologio : MapSourcePluginWebBase, IMapSourcePlugin {

		const double widthMeters = 1085130.7;
		const double heightMeters = 983487.9;

		/// <summary>
		/// Index into LevelResolutions and LevelNames, so it must stay within 0..9 or the indexers
		/// below throw.
		/// </summary>
		protected int m_currentLevel;
		static string m_capabilities;

		#region General map information

		public string Name {
			get { return "Ktimatologio S.A. orthophotographs maps"; }
		}

		public string Description {
			get { return "http://www.ktimatologio.gr/"; }
		}

		public string Group {
			get { return null; }
		}

		public string Copyright {
			get { return "Ktimatologio S.A."; }
		}

		public string[] IsLayerOnMaps {
			get { return null; }
		}

		public int MenuOrder {
			get { return 1; }
		}

		public bool Start() {

			// The static field is shared by all instances, so the download happens at most once
			// while it stays null. When offline it is skipped and Start still succeeds.
			if (m_capabilities == null && !Network.Offline) {
				string url = "http://gis.ktimanet.gr/wms/wmsopen/wmsserver.aspx?REQUEST=GetCapabilities";
				m_capabilities = Network.DownloadHtml(url, null, new string[] { "application/vnd.ogc.wms_xml", "text/xml; charset=utf-8" }, null);
				if (String.IsNullOrEmpty(m_capabilities))
					return false;
			}

			return true;
		}

		public void Finish() { }

		public string MapProjection {
			get { return "Latitude/Longitude"; }
		}

		public string MapDatum {
			get { return "WGS84"; }
		}

		public string ProjectionParameters {
			get { return null; }
		}

		public stReferencePoint[] ReferencePoints {
			get {
				// Bottom-left and top-right pixels of the whole extent at the current level; at
				// level 0, y is (int)(983487.9/1000) = 983.
				return new stReferencePoint[] {
					new stReferencePoint() { 
						x = 0, 
						y = (int) (heightMeters / LevelResolutions[m_currentLevel]), 
						longitude = 19.153, 
						latitude = 32.4 
					},
					new stReferencePoint() { 
						x = (int) (widthMeters / LevelResolutions[m_currentLevel]), 
						y = 0, 
						longitude = 30.962, 
						latitude = 41.625 
					},
				};
			}
		}

		public string[] LevelNames {
			get {
				return new string[] {
					"1000",
					"300",
					"100",
					"30",
					"10",
					"5",
					"2",
					"1",
					"0.5",
					"0.25",
				};
			}
		}

		public float[] LevelResolutions {
			get {
				return new float[] {
					1000, 300, 100, 30, 10, 5, 2, 1, 0.5f, 0.25f,
				};
			}
		}

		public int CurrentLevel {
			get { return m_currentLevel; }
			set { m_currentLevel = value; }
		}

		public Size TileSize {
			get { return new Size(256, 256); }
		}

		public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe) {
			// Rounds up so a partial edge tile is counted; at level 0 width is
			// ceil(1085130.7/1000/256) = ceil(4.24) = 5 and height is ceil(3.84) = 4.
			width = (int) Math.Ceiling(widthMeters / LevelResolutions[m_currentLevel] / TileSize.Width);
			height = (int) Math.Ceiling(heightMeters / LevelResolutions[m_currentLevel] / TileSize.Height);
			fullGlobe = false;
		}

		public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom) {
			left = 0;
			top = 0;
			right = 0;
			bottom = 0;
		}

		public string CacheFolder {
			get { return "KtimanetGrMaps" + Path.DirectorySeparatorChar; }
		}

		#endregion

		protected override stTileDownload GenerateTileStructure(int x, int y, int level) {
			stTileDownload tile = new stTileDownload();
			tile.X = x;
			tile.Y = y;
			tile.level = level;
			string tileCode = GetMapTileCode(x, y, level);
			tile.downloadUrl = GetTileUrl(tileCode, level);
			tile.cacheFilename = GenerateCacheFilename(x, y, level);
			return tile;
		}

		/// <summary>
		/// Maps pixel distance to degrees linearly across the extent, with y growing downward from
		/// maxLatitude.
		/// </summary>
		protected string GetMapTileCode(int x, int y, int level) {

			double minLongitude = 19.153;
			double minLatitude = 32.4;
			double maxLongitude = 30.962;
			double maxLatitude = 41.625;

			double xmeters = (x * TileSize.Width) * LevelResolutions[level];
			double ymeters = (y * TileSize.Height) * LevelResolutions[level];

			double left = minLongitude + (maxLongitude - minLongitude) / widthMeters * xmeters;
			double top = maxLatitude - (maxLatitude - minLatitude) / heightMeters * ymeters;

			xmeters = ((x + 1) * TileSize.Width) * LevelResolutions[level];
			ymeters = ((y + 1) * TileSize.Height) * LevelResolutions[level];

			double right = minLongitude + (maxLongitude - minLongitude) / widthMeters * xmeters;
			double bottom = maxLatitude - (maxLatitude - minLatitude) / heightMeters * ymeters;

			// Order is left,bottom,right,top, and invariant culture keeps '.' as the decimal mark;
			// tile 0,0 at level 0 gives about 19.153,39.224,21.939,41.625.
			return left.ToString(CultureInfo.InvariantCulture) + "," + bottom.ToString(CultureInfo.InvariantCulture) + "," + right.ToString(CultureInfo.InvariantCulture) + "," + top.ToString(CultureInfo.InvariantCulture);
		}

		protected string GetTileUrl(string code, int level) {
			string server = "http://gis.ktimanet.gr";
			string url = server + "/wms/wmsopen/wmsserver.aspx?REQUEST=GetMap&layers=KTBASEMAP&srs=EPSG:4326&width=" + TileSize.Width + "&height=" +TileSize.Height + "&bbox=" + code;
			return url;
		}

		protected string GenerateCacheFilename(int x, int y, int level) {
			// CacheFolder already ends with a separator; level 3, x 5, y 7 gives
			// KtimanetGrMaps/3/5_7.jpg.
			return this.CacheFolder + level + Path.DirectorySeparatorChar + x + "_" + y + ".jpg";
		}

		public Dictionary<string, object> Settings {
			get { return null; }
			set { }
		}

		protected override stTileDownload[] GetDownsampleTileStructures(int x, int y, int level) {

			// Only levels 4, 6, 7 and 8 have a next resolution exactly half their own (10→5, 2→1,
			// 1→0.5, 0.5→0.25), so only there do four child tiles cover the parent. Level 9 has no
			// next level.
			if (level <= 3 || level == 5 || level == 9)
				return null;

			stTileDownload[] tiles = new stTileDownload[4];
			tiles[0] = GenerateTileStructure(x * 2, y * 2, level + 1);
			tiles[1] = GenerateTileStructure(x * 2 + 1, y * 2, level + 1);
			tiles[2] = GenerateTileStructure(x * 2, y * 2 + 1, level + 1);
			tiles[3] = GenerateTileStructure(x * 2 + 1, y * 2 + 1, level + 1);
			return tiles;
		}
	}
}
