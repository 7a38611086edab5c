/*
 * Reads an OziExplorer .map calibration file into protected fields that the map-source plugins
 * built on this class use. StartParseMap asks for a file when no name is given, loads every line,
 * and reads the values at fixed line positions: the header, name, bitmap path, datum, projection,
 * projection setup, up to 30 calibration points and the MM1B resolution. Each calibration point is
 * converted to WGS84 latitude and longitude. Subclasses call it first and then open the image that
 * m_bitmapFile names. Any failure shows a message or returns false, and the status bar and wait
 * cursor are restored in every case.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using SynoLix;

#endregion

namespace OziExplorerMaps
{
	public class MapSource : MyPluginSettings
	{
		/// <summary>
		/// Raw lines of the .map file. They are kept only while a parse is running and are cleared
		/// after it succeeds.
		/// </summary>
		private List<string> mapFileLines;
		
		protected string m_bitmapFile;
		protected string m_MapName;
		protected float m_resolution;
		protected string m_mapProjection;
		protected string m_mapDatum;
		protected string m_projectionParameters;
		/// <summary>
		/// Calibration points in WGS84, with x and y in pixels of the full-resolution image.
		/// </summary>
		protected List<stReferencePoint> m_referencePoints;
		
		/// <summary>
		/// Left null here. Subclasses set it only after a file has loaded completely.
		/// </summary>
		protected string m_filenameFullPath;
		
		/// <summary>
		/// fileName is updated to the path the user chose in the dialog. Any exception, such as a
		/// short file or a bad number in a required line, is caught below and turned into false.
		/// </summary>
		protected virtual bool StartParseMap(ref string fileName)
		{
			if (string.IsNullOrEmpty(fileName)) {
				using (OpenFileDialog dialog = new OpenFileDialog()) {
					dialog.DefaultExt = "*.map";
					dialog.AddExtension = true;
					dialog.CheckPathExists = true;
					dialog.CheckFileExists = true;
					dialog.Filter = "All files (*.*)|*.*|OziExplorer map files (*.map)|*.map";
					dialog.FilterIndex = 2;
					if (dialog.ShowDialog() != DialogResult.OK) return false;
					fileName = dialog.FileName;
				}
			}
			// The returned handle is passed back in finally, which undoes this status message.
			int statusHandle = FormMainUI.StatusText("Loading map " + Path.GetFileName(fileName));
			FormMainUI.WaitState = true;
			// Lets the UI repaint the status text and wait cursor before the file is read on this
			// thread.
			Application.DoEvents();
			try {
				StreamReader sr = new StreamReader(fileName);
				mapFileLines = new List<string>();
				while (!sr.EndOfStream) mapFileLines.Add(sr.ReadLine());
				sr.Close();
		
				// parse .map file
				if (!mapFileLines[0].StartsWith("OziExplorer Map Data File")) return false;
				m_mapDatum = mapFileLines[4].Split(',')[0];
				MapDatumUtils mdatum = new MapDatumUtils(m_mapDatum);
				if (!mapFileLines[8].StartsWith("Map Projection")) return false;
				m_mapProjection = mapFileLines[8].Split(',')[1];
				// These defaults are used for grid points that have no UTM zone. They stay at
				// central meridian 0, scale 1 and zero offsets unless the projection is Transverse
				// Mercator.
				double referenceLongitude = 0, falseEasting = 0, falseNorthing = 0, scaleFactor = 1;
				if (mapFileLines[39].StartsWith("Projection Setup")) {
					string[] projParams = mapFileLines[39].Split(',');
					switch (m_mapProjection) {
						case "Lambert Conformal Conic":
							{
								// Only longitude and the two standard parallels are taken from the
								// setup line. The Transverse Mercator locals keep their defaults.
								LambertConformalConicProjection.stParameters projectionParams = new LambertConformalConicProjection.stParameters();
								projectionParams.ReferenceLongitude = double.Parse(projParams[2], CultureInfo.InvariantCulture);
								projectionParams.StandardParallel1 = double.Parse(projParams[6], CultureInfo.InvariantCulture);
								projectionParams.StandardParallel2 = double.Parse(projParams[7], CultureInfo.InvariantCulture);
								m_projectionParameters = projectionParams.ToString();
							}
							break;
						case "Transverse Mercator":
							referenceLongitude = double.Parse(projParams[2], CultureInfo.InvariantCulture);
							scaleFactor = double.Parse(projParams[3], CultureInfo.InvariantCulture);
							falseEasting = double.Parse(projParams[4], CultureInfo.InvariantCulture);
							falseNorthing = double.Parse(projParams[5], CultureInfo.InvariantCulture);
							{
								// Only the central meridian is stored in the serialized
								// parameters. The scale factor and false offsets are used only to
								// convert grid points below.
								TransverseMercatorProjection.stParameters projectionParams = new TransverseMercatorProjection.stParameters();
								projectionParams.CentralMeridian = referenceLongitude;
								m_projectionParameters = projectionParams.ToString();
							}
							break;
						default: m_projectionParameters = null; break;
					}
				}
				m_referencePoints = new List<stReferencePoint>();
				for(int i=1; i<=30; i++) {
					// A point with missing fields or unparsable numbers is skipped, not treated as
					// an error.
					try {
						if (!mapFileLines[8+i].StartsWith("Point"+i.ToString("d02"))) continue;
						string[] field = mapFileLines[8+i].Split(',');
						for(int f=0; f<field.Length; f++) field[f] = field[f].Trim();

						stReferencePoint r = new stReferencePoint();
						r.x = int.Parse(field[2]);
						r.y = int.Parse(field[3]);
						// Degrees plus minutes/60, negated for S or W. For example, 51 and 30.0
						// with N gives 51.5.
						if (field[5]=="deg" && field[6].Length>0 && field[7].Length>0 && field[9].Length>0 && field[10].Length>0) {
							r.latitude = double.Parse(field[6], CultureInfo.InvariantCulture) + double.Parse(field[7], CultureInfo.InvariantCulture)/60;
							if (field[8]=="S") r.latitude = -r.latitude;
							r.longitude = double.Parse(field[9], CultureInfo.InvariantCulture) + double.Parse(field[10], CultureInfo.InvariantCulture)/60;
							if (field[11]=="W") r.longitude = -r.longitude;
						}
						// When grid coordinates are present, they overwrite any latitude and
						// longitude set above.
						if (field[12]=="grid" && field[14].Length>0 && field[15].Length>0 && field[16].Length>0) {
							int easting = int.Parse(field[14]);
							int northing = int.Parse(field[15]);
							if (string.IsNullOrEmpty(field[13])) {	// grid in TM
								TM tm = new TM(mdatum.MapDatum);
								tm.CentralMeridian = referenceLongitude;
								tm.ScaleFactor = scaleFactor;
								tm.FalseEasting = falseEasting;
								tm.FalseNorthing = falseNorthing;
								tm.EasNor2LatLon(easting, northing, ref r.longitude, ref r.latitude);
							} else {	// grid in UTM
								int zone = int.Parse(field[13]);
								UTM utm = new UTM(mdatum.MapDatum);
								// The zone suffix is "A" for the S hemisphere and "Z" otherwise,
								// so zone 33 with S becomes "33A".
								string zoneName = zone + (field[16]=="S" ? "A" : "Z");
								utm.UTM2LatLon(zoneName, easting, northing, ref r.longitude, ref r.latitude);
							}
						}
						// Only points marked "in" are kept. A point whose latitude and longitude
						// are both zero counts as having no coordinates, so it is dropped.
						if (field[4] == "in") {	// point is in map
							if (r.latitude!=0 || r.longitude!=0) {
								// Converts the point in place. The datum is then reported as
								// WGS84, because the stored points are now in WGS84.
								mdatum.FromMapDatum(r.latitude, r.longitude, ref r.latitude, ref r.longitude);
								m_mapDatum = "WGS84";
								m_referencePoints.Add(r);
							}
						}
					} catch {}
				}
				if (m_referencePoints.Count<2) {
					FormMainUI.MessageBox("Reference points are missing or using unsupported format!");
					return false;
				}

				// Substring(5) skips the five characters of the "MM1B," prefix. Without this line
				// the resolution keeps its previous value.
				if (mapFileLines[53].StartsWith("MM1B")) {
					m_resolution = float.Parse(mapFileLines[53].Substring(5), CultureInfo.InvariantCulture);
				}

				m_bitmapFile = mapFileLines[2];
				// A relative bitmap path is resolved against the folder of the .map file.
				if (!Path.IsPathRooted(m_bitmapFile)) m_bitmapFile = Path.Combine(Path.GetDirectoryName(fileName), m_bitmapFile);
				if (!File.Exists(m_bitmapFile)) {
					FormMainUI.MessageBox("Bitmap image file not found!");
					return false;
				}
				
				m_MapName = mapFileLines[1];
				if (string.IsNullOrEmpty(m_MapName)) m_MapName = Path.GetFileNameWithoutExtension(fileName);

				mapFileLines.Clear();
				return true;
			} catch {
				return false;
			} finally {
				FormMainUI.StatusText(statusHandle);
				FormMainUI.WaitState = false;
			}
		}
	}
}
