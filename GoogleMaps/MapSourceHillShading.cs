/*
 * Hill-shading layer that fills the shared base URL with type digit 5 and caches under
 * GoogleApisMaps/hill_shading/. Its IsLayerOnMaps lists the street map's name.
 */
using System.IO;
using SynoLix;

namespace GoogleMaps
{
	public class MapSourceHillShading : MapSourceCommon, IMapSourcePlugin
	{
		public string Name
		{
			get
			{
				return "hill shading";
			}
		}

		public string Description
		{
			get
			{
				return "http://maps.google.com/ - hill shading";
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
				return 5;
			}
		}

		protected override string GetTileUri(int x, int y, int level)
		{
			// Arguments follow the placeholder order: level, x, y, then the type digit.
			return string.Format(MapSourceCommon.m_baseUrl, level, x, y, 5);
		}

		public override string CacheFolder
		{
			get
			{
				return MapSourceCommon.m_cacheFolderRoot + "hill_shading" + Path.DirectorySeparatorChar;
			}
		}
	}
}
