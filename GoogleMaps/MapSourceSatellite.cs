/*
 * Base satellite layer using type digit 1, cached under GoogleApisMaps/satellite/, with no layer
 * listed in IsLayerOnMaps.
 */
using System.IO;
using SynoLix;

namespace GoogleMaps
{
	public class MapSourceSatellite : MapSourceCommon, IMapSourcePlugin
	{
		public string Name
		{
			get
			{
				return "Google satellite map";
			}
		}

		public string Description
		{
			get
			{
				return "http://maps.google.com/ - Satellite";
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
				return 1;
			}
		}

		protected override string GetTileUri(int x, int y, int level)
		{
			return string.Format(MapSourceCommon.m_baseUrl, level, x, y, 1);
		}

		public override string CacheFolder
		{
			get
			{
				return MapSourceCommon.m_cacheFolderRoot + "satellite" + Path.DirectorySeparatorChar;
			}
		}

		/// <summary>
		/// Builds the four children one level down, so (3,5) at level 4 gives (6,10), (7,10),
		/// (6,11) and (7,11) at level 5. base.GenerateTileStructure still calls this layer's
		/// GetTileUri and CacheFolder, so the URLs and paths are satellite ones.
		/// </summary>
		protected override MapSourcePluginWebBase.stTileDownload[] GetDownsampleTileStructures(int x, int y, int level)
		{
			return new MapSourcePluginWebBase.stTileDownload[]
			{
				base.GenerateTileStructure(x * 2, y * 2, level + 1),
				base.GenerateTileStructure(x * 2 + 1, y * 2, level + 1),
				base.GenerateTileStructure(x * 2, y * 2 + 1, level + 1),
				base.GenerateTileStructure(x * 2 + 1, y * 2 + 1, level + 1)
			};
		}
	}
}
