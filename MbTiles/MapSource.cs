/*
 * Serves map tiles from an MBTiles SQLite file as a Mercator WGS84 map source for the host
 * application. StartWithFile opens the file read-only, reads the name and type from the metadata
 * table, builds the list of zoom levels from the tiles table and keeps the open connection. The
 * host then picks an entry of m_levels through CurrentLevel, and GetProjectionTilesCount,
 * GetTilesCropFrame and GetTileBitmap turn that index into a zoom number for their queries. Stored
 * tile rows count upward from the bottom, so row numbers are flipped to top-down before they are
 * used. Finish closes the connection.
 */
using System;

using SynoLix;

using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MbTiles
{
    //-----------------------------------------------------------------------------
    public class MapSource : IMapFileSourcePlugin
    {
        /// <summary>
        /// A non-null path marks a loaded file; several members return empty defaults while it is
        /// null. It is set by StartWithFile and cleared on a failed load and by Finish.
        /// </summary>
        string m_filenameFullPath = null;
        /// <summary>
        /// Assigned only after a load fully succeeds, then shared by GetTilesCropFrame and
        /// GetTileBitmap for their queries.
        /// </summary>
        SQLiteConnection m_connection = null;

        string m_name = null;
        /// <summary>
        /// True when the metadata type is "overlay"; it decides whether IsLayerOnMaps lists base
        /// maps.
        /// </summary>
        bool m_overlay = false;

        /// <summary>
        /// Holds every zoom number from the lowest to the highest stored zoom, in order; for
        /// example, min 3 and max 5 give {3, 4, 5}.
        /// </summary>
        int[] m_levels = null;
        /// <summary>
        /// An index into m_levels, not a zoom number.
        /// </summary>
        int m_currentLevel = -1;

        /// <summary>
        /// Written by GetTilesCropFrame and read by GetProjectionTilesCount, so it reflects the
        /// most recently computed crop frame.
        /// </summary>
        bool m_fullGlobe = false;

        //-----------------------------------------------------------------------------
        #region IMapSourcePlugin Members
        //-----------------------------------------------------------------------------
        public string Name
        {
            get => "MbTiles";
        }
        //-----------------------------------------------------------------------------
        public string Description
        {
            // Prefers the non-empty name from the file's metadata.
            get => m_name != null && m_name.Length > 0
                    ? m_name
                    : "MbTiles map files source";
        }
        //-----------------------------------------------------------------------------
        public string Group
        {
            get => null;
        }
        //-----------------------------------------------------------------------------
        public string Copyright
        {
            get
            {
                return null;
            }
        }
        //-----------------------------------------------------------------------------
        public string[] IsLayerOnMaps
        {
            get
            {
                if (!m_overlay)
                    return null;

                return new string[] {
                    "maps.google.com|*",
                    "OpenStreetMap|*",
                    "www.bing.com/maps|*"
                };
            }
        }
        //-----------------------------------------------------------------------------
        public int MenuOrder
        {
            get => 1;
        }
        //-----------------------------------------------------------------------------
        public bool Start()
        {
            return false; // Do not call this plugin, this plugin provides nothing
        }
        //-----------------------------------------------------------------------------
        public void Finish()
        {
            m_connection.Close();
            m_filenameFullPath = null;
            // Resets the level index to 0, not to the -1 the field starts with.
            m_currentLevel = 0;
        }
        //-----------------------------------------------------------------------------
        public string MapProjection
        {
            get => "Mercator";
        }
        //-----------------------------------------------------------------------------
        public string MapDatum
        {
            get => "WGS84";
        }
        //-----------------------------------------------------------------------------
        public string ProjectionParameters
        {
            get => null;
        }
        //-----------------------------------------------------------------------------
        public stReferencePoint[] ReferencePoints
        {
            get => null;
        }
        //-----------------------------------------------------------------------------
        public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
        {
            fullGlobe = false;
            if (m_filenameFullPath == null)
            {
                width = 0;
                height = 0;
            }
            else
            {
                // A Mercator grid at zoom z has 2^z tiles per side; for example, zoom 4 gives 16
                // by 16.
                width = 1 << m_levels[m_currentLevel];
                height = 1 << m_levels[m_currentLevel];
                fullGlobe = m_fullGlobe;
            }
        }
        //-----------------------------------------------------------------------------
        public string[] LevelNames
        {
            get
            {
                if (m_filenameFullPath == null)
                    return new string[] { "" };

                string[] levelNames = new string[m_levels.Length];
                for (int i = 0; i < m_levels.Length; i++)
                    levelNames[i] = m_levels[i].ToString();

                return levelNames;
            }
        }
        //-----------------------------------------------------------------------------
        public float[] LevelResolutions
        {
            get
            {
                if (m_filenameFullPath == null)
                    return new float[] { 0f };

                float[] levelsRes = new float[m_levels.Length];
                // Ground resolution halves with each zoom step, starting from the Web Mercator
                // value for 256-pixel tiles at zoom 0; zoom 2 gives about 39135.76.
                for (int i = 0; i < m_levels.Length; i++)
                    levelsRes[i] = 156543.03f / (1 << m_levels[i]);

                return levelsRes;
            }
        }
        //-----------------------------------------------------------------------------
        public int CurrentLevel
        {
            get => m_currentLevel;
            set => m_currentLevel = value;
        }
        //-----------------------------------------------------------------------------
        public SynoLix.Size TileSize
        {
            get => new SynoLix.Size(256, 256);
        }
        //-----------------------------------------------------------------------------
        public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
        {
            left = 0;
            top = 0;
            right = 0;
            bottom = 0;
            // Finds the bounding box of the stored tiles at the current zoom.
            SQLiteCommand command = new SQLiteCommand(
                "select min(tile_column),max(tile_column),min(tile_row),max(tile_row) from tiles where zoom_level=@zoom",
                m_connection);
            command.Parameters.AddWithValue("@zoom", m_levels[m_currentLevel]);
            // no tiles at this level: no frame
            using (command)
            using (SQLiteDataReader reader = command.ExecuteReader())
                if (reader.Read() && !reader.IsDBNull(0))
                {
                    // Right and bottom are made exclusive by adding 1.
                    left = reader.GetInt32(0);
                    right = reader.GetInt32(1) + 1;
                    top = reader.GetInt32(2);
                    bottom = reader.GetInt32(3) + 1;

                    // Converts bottom-up rows to top-down ones. At zoom 2 (4 rows), stored rows 0
                    // to 1 give top 0 and bottom 2, which become top 2 and bottom 4.
                    int tilesCount = (1 << m_levels[m_currentLevel]);
                    int newBottom = tilesCount - top;
                    top = tilesCount - bottom;
                    bottom = newBottom;

                    // Counts as full globe only when the frame spans the whole grid at this zoom.
                    m_fullGlobe = left == 0 && top == 0 && right == tilesCount && bottom == tilesCount;
                }
        }
        //-----------------------------------------------------------------------------
        public Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback)
        {
            // The level parameter is an index into m_levels. The row is flipped to bottom-up
            // storage order; at zoom 3 (8 rows), y = 0 becomes row 7.
            y = (1 << m_levels[level]) - y - 1;

            SQLiteCommand command = new SQLiteCommand(
                "select tile_data from tiles where tile_column=@column" +
                " and tile_row=@row" +
                " and zoom_level=@zoom",
                m_connection);
            command.Parameters.AddWithValue("@column", x);
            command.Parameters.AddWithValue("@row", y);
            command.Parameters.AddWithValue("@zoom", m_levels[level]);
            using (command)
            using (SQLiteDataReader reader = command.ExecuteReader())
                if (reader.Read())
                {
                    // The tile blob is decoded as an image. The stream is left open because the
                    // bitmap from Image.FromStream keeps reading it.
                    byte[] imageData = (byte[])reader.GetValue(0);
                    MemoryStream ms = new MemoryStream(imageData);
                    Bitmap bmp = (Bitmap)Image.FromStream(ms);
                    return bmp;
                }
            // Returns null when the file holds no tile at that position.
            return null;
        }
        //-----------------------------------------------------------------------------
        public string CacheFolder
        {
            get => null;
        }
        //-----------------------------------------------------------------------------
        public bool SolveWebException(System.Net.WebException wex)
        {
            return false;
        }
        #endregion
        //-----------------------------------------------------------------------------
        #region IMapFileSourcePlugin Members
        //-----------------------------------------------------------------------------
        public bool IsMyFile(string filename)
        {
            // Compares extensions without regard to case, so ".MBTiles" is also accepted.
            string ext = Path.GetExtension(filename).ToLower();
            return ext == ".mbtiles";
        }
        //-----------------------------------------------------------------------------
        public bool StartWithFile(string filename)
        {
            // The path is set before loading starts and is cleared again if loading fails.
            m_filenameFullPath = Path.GetFullPath(filename);

            // The returned handle is used in the finally block to restore the status text.
            int statusHandle = FormMainUI.StatusText("Loading map " + Path.GetFileName(filename));
            FormMainUI.WaitState = true;
            // Lets the UI show the status and wait state before the database work blocks it.
            Application.DoEvents();
            SQLiteConnection connection = null;
            try
            {
                // The file is opened read-only.
                connection = new SQLiteConnection("Data Source=" + m_filenameFullPath + ";Read Only=True");
                connection.Open();

                // reading tiles set metadata
                SQLiteCommand command = new SQLiteCommand(
                    "select * from metadata",
                    connection);
                SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // The value is read before the name is checked, and names not listed below are
                    // ignored.
                    string value = (string)reader["value"];
                    switch (((string)reader["name"]))
                    {
                        case "version":
                        case "description":
                        case "format":
                        case "bounds":
                            break;
                        case "name":
                            m_name = value;
                            break;
                        case "type":
                            // Matches "overlay" without regard to case; any other type counts as a
                            // base map.
                            m_overlay = (value.ToLower() == "overlay");
                            break;
                    }
                }

                // list all levels hold by tiles set
                command = new SQLiteCommand(
                    "select min(zoom_level),max(zoom_level) from tiles",
                    connection);
                reader = command.ExecuteReader();
                if (reader.Read())
                {
                    int minValue = reader.GetInt32(0);
                    int maxValue = reader.GetInt32(1);
                    // One entry for each zoom from the lowest to the highest stored zoom; for
                    // example, min 0 and max 14 give 15 entries.
                    m_levels = new int[maxValue - minValue + 1];
                    for (int i = minValue; i <= maxValue; i++)
                        m_levels[i - minValue] = i;
                }
                // Starts at index 0, the lowest stored zoom.
                m_currentLevel = 0;

                reader.GetValues();
                // The connection is kept only after the metadata and the level list have been
                // read.
                m_connection = connection;
            }
            catch
            {
                // Any exception during loading ends here: the connection is disposed and the path
                // is cleared, so the other members act as if no file is loaded.
                if (connection != null)
                    connection.Dispose();
                m_filenameFullPath = null;
                return false;
            }
            finally
            {
                // Runs on both success and failure, restoring the earlier status text and ending
                // the wait state.
                FormMainUI.StatusText(statusHandle);
                FormMainUI.WaitState = false;
            }
            return true;
        }
        //-----------------------------------------------------------------------------
        public string FileFilter
        {
            get => "MbTiles SQLite3 file (*.mbtiles)|*.mbtiles";
        }
        //-----------------------------------------------------------------------------
        public string FilenameFullPath
        {
            // Null while no file is loaded.
            get => m_filenameFullPath;
        }
        #endregion
    }
}
