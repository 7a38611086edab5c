/*
 * Label layer listed against the satellite map. It uses the same type digit 0 as the street layer
 * plus a fixed suffix, and caches under GoogleApisMaps/sat_labels/, so its tiles stay apart from
 * street tiles.
 */
using System.IO;
using SynoLix;

namespace GoogleMaps
{
	public class MapSourceHybrid : MapSourceCommon, IMapSourcePlugin
	{
		public string Name
		{
			get
			{
				return "satellite labels";
			}
		}

		public string Description
		{
			get
			{
				return "http://maps.google.com/ - Satellite with Labels";
			}
		}

		public string[] IsLayerOnMaps
		{
			get
			{
				return new string[]
				{
					"Google satellite map"
				};
			}
		}

		public int MenuOrder
		{
			get
			{
				return 2;
			}
		}

		protected override string GetTileUri(int x, int y, int level)
		{
			// The suffix is appended after formatting, so it contains no placeholders.
			return string.Format(MapSourceCommon.m_baseUrl, level, x, y, 0) + "!3m4!2sen-US!3sUS!12m1!1e4";
		}

		public override string CacheFolder
		{
			get
			{
				return MapSourceCommon.m_cacheFolderRoot + "sat_labels" + Path.DirectorySeparatorChar;
			}
		}
	}
}
