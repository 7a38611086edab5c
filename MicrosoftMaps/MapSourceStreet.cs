/*
 * Road-map variant of the satellite source. It reuses the parent's quadkey tiling, zoom levels and
 * cache-file naming, but requests tiles from the composite endpoint using odmGeneration from the
 * inherited Start. It keeps tiles under its own street cache folder and disables downsampling.
 */
using SynoLix;

namespace MicrosoftMaps
{
	//************************************************************
	public class MapSourceStreet : MapSourceSatellite
	{
		public override string Name
		{
			get { return "Road"; }
		}

		public override string Description
		{
			get { return "A standard road map"; }
		}

		public override string Copyright
		{
			get { return "(c) 2014 Microsoft Corporation, (c) 2013 Nokia"; }
		}
		public override int MenuOrder { get { return 3; } }

		//************************************************************
		// Multi-thread downloader
		protected override string GetTileUrl(string code)
		{
			System.Random rnd = new System.Random();

			string url;
			string host = "http://ak.dynamic.t" + rnd.Next(0, 4) + ".tiles.virtualearth.net"; // different hosts can be used
			// Only the query's layer list differs from the hybrid source's URL, and the generation
			// number is also 999 until Start parses one.
			url = host + "/comp/ch/" + code + "?mkt=en-us&it=G,VE,BX,L,LA&shading=hill&og=" + odmGeneration + "&n=z";

			return url;
		}

		public override string CacheFolder
		{
			get
			{
				return "MsMaps" + System.IO.Path.DirectorySeparatorChar + "street" + System.IO.Path.DirectorySeparatorChar;
			}
		}

		protected override stTileDownload[] GetDownsampleTileStructures(int x, int y, int level)
		{
			// Returning null fetches no child tiles for downsampling.
			return null;
		}
	}
}
