/*
 * Contour-line layer that fills the shared base URL with type digit 6 and caches under
 * GoogleApisMaps/contour_lines/. Its IsLayerOnMaps lists the street map's name.
 */
using System.IO;
using SynoLix;

namespace GoogleMaps
{
	public class MapSourceContourLines : MapSourceCommon, IMapSourcePlugin
	{
		public string Name
		{
			get
			{
				return "contour lines";
			}
		}

		public string Description
		{
			get
			{
				return "http://maps.google.com/ - contour lines";
			}
		}

		public string[] IsLayerOnMaps
		{
			get
			{
				return new string[]
				{
					"Google street map"
				};
			}
		}

		public int MenuOrder
		{
			get
			{
				return 6;
			}
		}

		protected override string GetTileUri(int x, int y, int level)
		{
			// Arguments follow the placeholder order: level, x, y, then the type digit.
			return string.Format(MapSourceCommon.m_baseUrl, level, x, y, 6);
		}

		public override string CacheFolder
		{
			get
			{
				return MapSourceCommon.m_cacheFolderRoot + "contour_lines" + Path.DirectorySeparatorChar;
			}
		}
	}
}
