/*
 * Assembles map tiles into one 24-bit bitmap, saves it as a JPEG, and writes a world file, a .prj
 * projection file and an .aux.xml spatial-reference file beside it. The host must set
 * ReferencePoints before calling Start, because Start writes all the georeferencing files at once
 * from those points. AddMapTile then draws each tile onto the shared bitmap, and Finish saves the
 * JPEG and releases the bitmap. The settings give the maximum image size and a flag that keeps
 * Mercator output in degrees instead of meters.
 */
using System;

using SynoLix;

using System.IO;
using System.Text;
using System.Globalization;

using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace ArcViewMaps {
public class ArcViewMapsSave : MyPluginSettings, IMapSavePlugin {

	// Map limits in lat/long
	protected stReferencePoint[] m_ReferencePoints;

	protected string m_filenameBmp;
	private Bitmap m_bitMap;
	protected SynoLix.Size m_tileSize;

	#region IMapSavePlugin Interface
	public string Name {
		get {
			return ("ArcView map"); 
		}
	}
	public string Description {
		get {
			return ("ArcView georeferenced jpeg map save files");
		}
	}

	public bool Start(string filename, int width, int height, string [] projection) {

		m_filenameBmp = System.IO.Path.GetFileNameWithoutExtension(filename) + ".jpg";
		m_bitMap = new Bitmap (width, height, PixelFormat.Format24bppRgb);

		m_filenameBmp = System.IO.Path.Combine(System.IO.Path.GetDirectoryName (filename), m_filenameBmp);
		// The georeferencing files are written before any tile is drawn. This needs
		// m_ReferencePoints to hold at least two entries.
		CreateMapFile_ArcView_TfwJgw(m_filenameBmp, width, height, projection);
		
		return (true);
	}

	public void AddMapTile(Point position, Bitmap bmp, RectangleD llBoundingBox) {
		// Each tile is drawn at its own size, with no scaling, and position is its top-left pixel.
		// The Graphics object is disposed after every tile.
		Graphics graphics = Graphics.FromImage (m_bitMap);
		graphics.DrawImage (bmp, position.X, position.Y, bmp.Width, bmp.Height);
		
		graphics.Dispose ();
	}

	public void Finish() {
		// Finish must follow Start. Afterwards m_bitMap is null, so calling AddMapTile or Finish
		// again would throw.
		m_bitMap.Save(m_filenameBmp, ImageFormat.Jpeg);
		m_bitMap.Dispose ();
		m_bitMap = null;
	}

	public int MaxWidth {
		get {
			// Settings are stored as int arrays, and only element 0 is read.
			return (((int[])m_settings["Maximum_Width"])[0]);
		}
	}

	public int MaxHeight {
		get {
			return (((int[])m_settings["Maximum_Height"])[0]);
		}
	}

	public string FileExtension {
		get {
			// This reports "prj", although the image itself is saved as .jpg.
			return ("prj");
		}
	}

	public stReferencePoint[] ReferencePoints {
		set {
			m_ReferencePoints = value;
		}
	}

	public SynoLix.Size TileSize {
		set {
			m_tileSize = value;
		}
	}

	public bool CheckAllowedProjections(string[] projectionNames) {
		return (true);
	}

	public bool PrepareValues(Dictionary<string, string> values) {
		return (true);
	}
	#endregion

	#region MyPluginSettings methods
	public override Dictionary<String, Object> GetDefaultSettings() {
		Dictionary<String, Object> settings = new Dictionary<String, Object>();

		settings.Add("Maximum_Width",new int[] {12288, 16, 32768});
		settings.Add("Maximum_Height",new int[] {12288, 16, 32768});
		
		// False makes Mercator output use meters in the world file and the .prj file.
		settings.Add("Units_Lat/Lon", false);

		return settings;	
	}
	#endregion MyPluginSettings methods

	#region PrivateMethods
	

	/// <summary>
	/// Create an ArcView compatible world file.
	/// </summary>
	/// <param name="imageFilename">Image file name.</param>
	/// <param name="width">Image width.</param>
	/// <param name="height">Image height.</param>
	/// <param name="projection">Projection name.</param>
	private void CreateMapFile_ArcView_TfwJgw(string imageFilename, int width, int height, string [] projection) {
		string filename;
		
		String withoutExtension = Path.Combine (Path.GetDirectoryName (imageFilename),
		                                        Path.GetFileNameWithoutExtension (imageFilename));
		
		// In the shown flow, Start always passes a .jpg name, so the world file gets .jgw.
		if (Path.GetExtension (imageFilename).ToLower() == ".jpg")
			filename = withoutExtension + ".jgw";
		else
			filename = withoutExtension + ".tfw";
		

		double[] lats = new double[2];
		double[] lons = new double[2];

		// Point 0 serves as the image origin and point 1 as the opposite corner. For example,
		// longitudes 10 to 20 over 1000 pixels give 0.01 degrees per pixel. The y size is negative
		// when point 1 lies south of point 0.
		lats[0] = m_ReferencePoints[0].latitude;
		lons[0] = m_ReferencePoints[0].longitude;
		lats[1] = m_ReferencePoints[1].latitude;
		lons[1] = m_ReferencePoints[1].longitude;

		double xSizeOfPixel = (lons[1] - lons[0]) / width;
		double ySizeOfPixel = (lats[1] - lats[0]) / height;

		string projectionName = string.Empty;
		if (projection != null && projection.Length > 0 && !string.IsNullOrEmpty (projection[0]))
			projectionName = projection[0];
		
		bool units = (bool) m_settings["Units_Lat/Lon"];
		// In meters, the x pixel size is the longitude span in radians times the ellipsoid's
		// semi-major axis, divided by the width. The y size is its negative, giving square pixels.
		if ((units == false) && (projectionName.ToLower() == "mercator")) {
			Ellipsoid ellipsoid = new Ellipsoid ();
			ellipsoid.latitude = lats[0];
			ellipsoid.longitude = lons[0];
			ellipsoid.latitude2 = lats[0];
			ellipsoid.longitude2 = lons[1];
			
			xSizeOfPixel = (((lons[1] - lons[0]) / 180) * Math.PI * ellipsoid.earthSemiMajorAxis / width);
			ySizeOfPixel = -xSizeOfPixel;
			
			MercatorEllipsoidProjection mercatorEllipsoid = new MercatorEllipsoidProjection (MapDatumUtils.GetMapDatum ("WGS84"));
			double x, y;

			// Transform takes radians. Its output is scaled by the semi-major axis to get meters,
			// which replace the degree origin written below.
			mercatorEllipsoid.Transform((lons[0] / 180) * Math.PI, (lats[0] / 180) * Math.PI, out x, out y);

			lons[0] = (x * ellipsoid.earthSemiMajorAxis);
			lats[0] = (y * ellipsoid.earthSemiMajorAxis);
		}
		
		TextWriter textWriter = new StreamWriter (filename, false, Encoding.ASCII, 1024);

		// The world file has six lines: x pixel size, two zero rotation terms, y pixel size,
		// origin x and origin y. The invariant culture keeps a period as the decimal separator in
		// every locale.
		textWriter.WriteLine (xSizeOfPixel.ToString ("e", CultureInfo.InvariantCulture));
		textWriter.WriteLine ("0");
		textWriter.WriteLine ("0");
		textWriter.WriteLine (ySizeOfPixel.ToString ("e", CultureInfo.InvariantCulture));
		textWriter.WriteLine (lons[0].ToString ("f6", CultureInfo.InvariantCulture));
		textWriter.WriteLine (lats[0].ToString ("f6", CultureInfo.InvariantCulture));

		textWriter.Close ();

		textWriter = new StreamWriter (withoutExtension + ".prj", false, Encoding.ASCII, 1024);
		if (projectionName.ToLower() == "mercator")
			textWriter.WriteLine ("Projection     MERCATOR");
		else
			textWriter.WriteLine ("Projection     GEOGRAPHIC");
		textWriter.WriteLine ("Datum          WGS84");
		textWriter.WriteLine ("Zunits         NO");
		// METER is chosen under the same condition that converted the origin to meters, so the
		// units match the world file.
		if ((units == false) && (projectionName.ToLower() == "mercator"))
			textWriter.WriteLine ("Units          METER");
		else
			textWriter.WriteLine ("Units          DD");
		textWriter.WriteLine ("Xshift         0.000000");
		textWriter.WriteLine ("Yshift         0.000000");
		textWriter.WriteLine ("Parameters");

		textWriter.Close ();

		// The name is appended to the full image name, for example area.jpg.aux.xml. Quotes inside
		// the SRS text are XML-escaped.
		textWriter = new StreamWriter (imageFilename + ".aux.xml", false, Encoding.ASCII, 1024);
		if ((units == false) && (projectionName.ToLower() == "mercator"))
			textWriter.WriteLine ("<PAMDataset><SRS>PROJCS[&quot;WGS_1984_World_Mercator&quot;,GEOGCS[&quot;GCS_WGS_1984&quot;,DATUM[&quot;WGS_1984&quot;,SPHEROID[&quot;WGS_1984&quot;,6378137.0,298.257223563]],PRIMEM[&quot;Greenwich&quot;,0.0],UNIT[&quot;Degree&quot;,0.0174532925199433]],PROJECTION[&quot;Mercator_1SP&quot;],PARAMETER[&quot;False_Easting&quot;,0.0],PARAMETER[&quot;False_Northing&quot;,0.0],PARAMETER[&quot;Central_Meridian&quot;,0.0],PARAMETER[&quot;latitude_of_origin&quot;,0.0],UNIT[&quot;Meter&quot;,1.0]]</SRS></PAMDataset>");
		else 
			textWriter.WriteLine ("<PAMDataset><SRS>GEOGCS[&quot;GCS_WGS_1984&quot;,DATUM[&quot;WGS_1984&quot;,SPHEROID[&quot;WGS_1984&quot;,6378137.0,298.257223563]],PRIMEM[&quot;Greenwich&quot;,0.0],UNIT[&quot;Degree&quot;,0.0174532925199433]]</SRS></PAMDataset>");
		textWriter.Close ();
		
	}
	#endregion PrivateMethods
}
}
