/*
 * Street layer using type digit 0 with no suffix, cached under GoogleApisMaps/street/. The
 * contour, hill-shading and terrain layers list this layer's Name in IsLayerOnMaps.
 */
using System.IO;
using SynoLix;

namespace GoogleMaps
{
	public class MapSourceStreet : MapSourceCommon, IMapSourcePlugin
	{
		public string Name
		{
			get
			{
				return "Google street map";
			}
		}

		public string Description
		{
			get
			{
				return "http://maps.google.com/ - Street map";
			}
		}

		public string[] IsLayerOnMaps
		{
			get
			{
				return null;
			}
		}

		public int MenuOrder
		{
			get
			{
				return 3;
			}
		}

		protected override string GetTileUri(int x, int y, int level)
		{
			return string.Format(MapSourceCommon.m_baseUrl, level, x, y, 0);
		}

		public override string CacheFolder
		{
			get
			{
				return MapSourceCommon.m_cacheFolderRoot + "street" + Path.DirectorySeparatorChar;
			}
		}
	}
}
