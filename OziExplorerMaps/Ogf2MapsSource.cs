/*
 * Serves SmartComGPS .ogf2 tiled maps as a map-source plugin. The calibration comes from the
 * matching OziExplorer .map file, parsed by MapSource. StartWithFile first redirects a chosen
 * .ogf2 name to the .map file of the same name and parses it. It then opens, through Ogf2Lib, the
 * image file that the .map names, and takes the number of zoom levels from it. Plugin zoom level n
 * is mapped to Ogf2Lib level MaxZoomLevel-n, so plugin level 0 is the coarsest. Tiles are returned
 * at once from the library, with no background work.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Windows.Forms;
using SynoLix;

#endregion

namespace OziExplorerMaps
{
	/// <summary>
	/// SmartComGPS map files source
	/// </summary>
	public class Ogf2MapsSource : MapSource, IMapFileSourcePlugin, IMapSourcePlugin
	{
		#region Copyright information
		
		/// <summary>
		/// name of the map
		/// </summary>
		public string Name { get { return "SmartComGPS map"; } }

		/// <summary>
		/// one line description of the map
		/// </summary>
		public string Description { get { return "SmartComGPS map files source"; } }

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

		/// <summary>
		/// Stays null until StartWithFile succeeds.
		/// </summary>
		public string FilenameFullPath { get { return m_filenameFullPath; } }

		/// <summary>
		/// The extension check ignores case, so "A.OGF2" is accepted.
		/// </summary>
		public bool IsMyFile(string filename)
		{
			string ext = Path.GetExtension(filename).ToLower();
			return (ext == ".map" || ext == ".ogf2");
		}

		public string FileFilter { get { return "SmartComGPS map file (*.map;*.ogf2)|*.map;*.ogf2"; } }

		#endregion
		
		private Ogf2Lib m_ogf2;
		/// <summary>
		/// Plugin zoom index, where 0 is coarsest. It is not reset on load, so a fresh instance
		/// starts at 0.
		/// </summary>
		private int m_zoomLevel;

		/// <summary>
		/// This source opens only through StartWithFile.
		/// </summary>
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
				m_ogf2 = new Ogf2Lib();
				if (!m_ogf2.OpenFile(m_bitmapFile)) return false;
				// The levels become 0 through Length-1. For example, 5 used levels give
				// MaxZoomLevel 4.
				MaxZoomLevel = m_ogf2.GetUsedLevels().Length - 1;
				
				// let's initilalize the plugin
				m_filenameFullPath = Path.GetFullPath(filename);
				
				return true;
			} catch {
				return false;
			} finally {
				FormMainUI.StatusText(statusHandle);
				FormMainUI.WaitState = false;
			}
		}
		
		/// <summary>
		/// Needs a prior successful StartWithFile, because m_ogf2 is used without a null check.
		/// </summary>
		public void Finish()
		{
			m_ogf2.CloseFile();
			
			m_ogf2.Dispose();
			m_ogf2 = null;
		}



		#region Projection access
		public string MapProjection { get { return m_mapProjection; } }
		public string MapDatum { get { return m_mapDatum; } }
		public string ProjectionParameters { get { return m_projectionParameters; } }
		/// <summary>
		/// Scales full-resolution pixel coordinates to the current level by 2^(MaxZoomLevel-level),
		/// using integer division. With MaxZoomLevel 4 and level 2, x=1000 becomes 250.
		/// </summary>
		public stReferencePoint[] ReferencePoints {
			get {
				if (m_referencePoints==null) return null;
				stReferencePoint[] rr2 = m_referencePoints.ToArray();
				for(int i=0; i<rr2.Length; i++) {
					rr2[i].x /= (1 << (MaxZoomLevel-m_zoomLevel));
					rr2[i].y /= (1 << (MaxZoomLevel-m_zoomLevel));
				}
				return rr2;
			}
		}
		#endregion
		
		#region Zooming
		/// <summary>
		/// The value 7 applies only until a file loads, when the count from Ogf2Lib replaces it.
		/// </summary>
		private int MaxZoomLevel = 7;
		public string[] LevelNames {
			get {
				string[] s = new string[MaxZoomLevel+1];
				// Names count down. With MaxZoomLevel 2 they are "Name 2", "Name 1" and "Name 0".
				for (int i=0; i<=MaxZoomLevel; i++) s[i] = m_MapName + " " + (MaxZoomLevel-i);
				return s;
			}
		}
		public float[] LevelResolutions { 
			get {
				float[] s = new float[MaxZoomLevel+1];
				// Each step toward level 0 doubles the resolution value. With m_resolution 1.5 and
				// MaxZoomLevel 2 the values are 6, 3 and 1.5.
				for (int i=0; i<=MaxZoomLevel; i++) s[i] = m_resolution * (1 << (MaxZoomLevel-i));
				return s;
			}
		}
		public int CurrentLevel {
			get { return m_zoomLevel; }
			set {
				lock (this) {
					if (value==m_zoomLevel) return;
					m_zoomLevel = value;
				}
			}
		}
		#endregion
		
		#region TileSize
		public SynoLix.Size TileSize {
			get { return m_ogf2.TileSize; }
		}
		#endregion

		/// <summary>
		/// Returns zero tiles when no file is open. Otherwise it asks Ogf2Lib for the count at the
		/// library level of the current zoom.
		/// </summary>
		public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
		{
			if (m_ogf2==null) {
				width = 0;
				height = 0;
			} else {
				SynoLix.Size s = m_ogf2.GetTileCount(MaxZoomLevel-m_zoomLevel);
				width = s.Width;
				height = s.Height;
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
		/// Works synchronously. The level argument and callback are ignored, and the current zoom
		/// level decides which library level is read.
		/// </summary>
		public Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback)
		{
			return m_ogf2.GetTile(MaxZoomLevel-m_zoomLevel, x, y);
		}

		public Dictionary<string, object> Settings {
			get { return null; }
			set {}
		}

		#region Parent Methods
		
		public string CacheFolder { get { return null; } }
		
		public bool SolveWebException(WebException wex) { return false; }
		
		#endregion
		
		/// <summary>
		/// A cancelled dialog returns false. Otherwise the name reaches the base parser already
		/// filled, so the base dialog is not shown.
		/// </summary>
		protected override bool StartParseMap(ref string fileName)
		{
			if (string.IsNullOrEmpty(fileName)) {
				using (OpenFileDialog dialog = new OpenFileDialog()) {
					dialog.DefaultExt = "*.ogf2";
					dialog.AddExtension = true;
					dialog.CheckPathExists = true;
					dialog.CheckFileExists = true;
					dialog.Filter = "All files (*.*)|*.*|SmartComGPS map files (*.ogf2)|*.ogf2|OziExplorer map files (*.map)|*.map";
					dialog.FilterIndex = 2;
					if (dialog.ShowDialog() != DialogResult.OK) return false;
					fileName = dialog.FileName;
				}
			}
			if (Path.GetExtension(fileName).ToLower() == ".ogf2") {
				// Cuts off "ogf2" and appends "map", so "city.ogf2" becomes "city.map".
				fileName = fileName.Substring(0, fileName.Length-4) + "map";
			}
			return base.StartParseMap(ref fileName);
		}
	}
}
