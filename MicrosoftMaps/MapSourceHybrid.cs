/*
 * Aerial-with-labels variant of the satellite source. It keeps the parent's quadkey tiling, zoom
 * levels and cache-file naming, but builds tile URLs on the composite endpoint. Those URLs carry
 * odmGeneration, which the inherited Start parses from the maps page. Tiles are stored under the
 * hybrid cache folder, and downsampling is turned off.
 */
using SynoLix;

namespace MicrosoftMaps
{
	//************************************************************
	public class MapSourceHybrid : MapSourceSatellite
	{
		public override string Name
		{
			get { return "Aerial with labels"; }
		}

		public override string Description
		{
			get { return "A detailed look from above with labels"; }
		}

		public override string Copyright
		{
			get { return "(c) 2012 DigitalGlobe (c) 2014 Microsoft Corporation, (c) 2013 Nokia"; }
		}

		public override int MenuOrder { get { return 2; } }

		//************************************************************
		// Multi-thread downloader
		protected override string GetTileUrl(string code)
		{
			System.Random rnd = new System.Random();

			string url;
			string host = "http://ak.dynamic.t" + rnd.Next(0, 4) + ".tiles.virtualearth.net"; // different hosts can be used
			// The code is appended as a path segment, and odmGeneration stays 999 until Start has
			// parsed a value.
			url = host + "/comp/ch/" + code + "?mkt=en-us&it=A,G,L,LA&shading=hill&og=" + odmGeneration + "&n=z";

			return url;
		}

		public override string CacheFolder
		{
			get
			{
				return "MsMaps" + System.IO.Path.DirectorySeparatorChar + "hybrid" + System.IO.Path.DirectorySeparatorChar;
			}
		}

		protected override stTileDownload[] GetDownsampleTileStructures(int x, int y, int level)
		{
			// A null result means no child tiles are generated, whereas the satellite parent
			// returns four.
			return null;
		}
	}
}
