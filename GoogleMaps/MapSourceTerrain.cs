/*
 * Combined hill-shading and contour layer using type digit 4, cached under
 * GoogleApisMaps/shading_contours/. Its IsLayerOnMaps lists the street map's name.
 */
using System.IO;
using SynoLix;

namespace GoogleMaps
{
	public class MapSourceTerrain : MapSourceCommon, IMapSourcePlugin
	{
		public string Name
		{
			get
			{
				return "hill shading + contour lines";
			}
		}

		public string Description
		{
			get
			{
				return "http://maps.google.com/ - hill shading + contour lines";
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
				return 4;
			}
		}

		protected override string GetTileUri(int x, int y, int level)
		{
			return string.Format(MapSourceCommon.m_baseUrl, level, x, y, 4);
		}

		public override string CacheFolder
		{
			get
			{
				return MapSourceCommon.m_cacheFolderRoot + "shading_contours" + Path.DirectorySeparatorChar;
			}
		}
	}
}
