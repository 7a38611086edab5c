/*
 * Serves the 1:25000 topographic map from the same source. It reuses the orthophoto plugin's grid,
 * reference points, row flip and tile codes, and changes only the names, menu position, level
 * list, cache folder and URL base. Its eleven levels drop the 50 m level of the orthophoto map.
 */
using System.IO;

namespace GMapsApiMaps
{
	public class PreglednikArkodHrTopo : PreglednikArkodHr
	{

		//SynoLix.IMapSourcePlugin
		public override string Name { get { return "Topografska"; } }
		public override string Description { get { return "Topografska Karta 1:25000"; } }
		public override int MenuOrder { get { return 2; } }
		public override string[] LevelNames
		{
			get
			{
				return new string[]
				{
					"100 km",
					"50 km",
					"25 km",
					"10 km",
					"7,5 km",
					"5 km",
					"2,5 km",
					"750 m",
					"500 m",
					"250 m",
					"100 m"
				};
			}
		}
		public override float[] LevelResolutions
		{
			get
			{
				return new float[]
				{
					1024.0f,
					512.0f,
					256.0f,
					128.0f,
					64.0f,
					32.0f,
					16.0f,
					8.0f,
					4.0f,
					2.0f,
					1.0f
				};
			}
		}
		/// <summary>
		/// A separate folder keeps these tiles apart from orthophoto tiles that have the same level
		/// and cell.
		/// </summary>
		public override string CacheFolder
		{
			get
			{
				return "preglednik_arkod_hr" + Path.DirectorySeparatorChar + "topo" + Path.DirectorySeparatorChar;
			}
		}

		//SynoLix.MapSourcePluginWebBase
		protected override string GetTileUrl(string code)
		{
			const string baseUrl = "http://preglednik.arkod.hr/images/TK25_OUT";
			string url = baseUrl + "/" + code + ".jpg";
			return url;
		}
	}
}
