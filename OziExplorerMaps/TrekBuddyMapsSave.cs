/*
 * Writes a map as separate JPEG tiles plus a text list of their names. These go either loose in a
 * 'set' folder beside the map file or, together with the map description and the list, into one
 * tar archive. Start opens the list, writes the map description and picks the mode from the
 * Tar_packed setting. AddMapTile encodes each tile and records its name. Finish completes the list
 * and, when packing, appends the list to the archive, closes it and writes an index of its
 * entries. The mode lives in whether m_fileTar is null, and all three calls test it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

using SynoLix;
using tar_cs;

namespace OziExplorerMaps
{
    public class TrekBuddyMapsSave : MapSave, IMapSavePlugin
    {
        protected SynoLix.Size m_tileSize;
        private string m_filesSetPath;
        private StreamWriter m_fileSet;
        private TarWriter m_fileTar;
        private FileStream m_TarStream;

        #region IMapSavePlugin Members

        public string Name
        {
            get { return "TrekBuddy map"; }
        }

        public string Description
        {
            get { return "TrekBuddy map save files"; }
        }
        public string FileExtension
        {
            get { return "map"; }
        }
        public stReferencePoint[] ReferencePoints
        {
            set { m_ReferencePoints = value; }
        }
        public SynoLix.Size TileSize
        {
            set { m_tileSize = value; }
        }

        public bool Start(string filename, int width, int height, string[] projection)
        {
            // The name list goes beside the map file with a .set extension, so 'C:\maps\area.map'
            // gives 'C:\maps\area.set'. It stays open until Finish.
            m_fileSet = new System.IO.StreamWriter(Path.GetDirectoryName(filename) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(filename) + ".set");
            CreateMapFile(filename, width, height, projection);

            // Tar_packed is stored as a plain bool rather than an array like the other settings,
            // so it is cast directly.
            if ((bool)m_settings["Tar_packed"])
            {
                string TarPath;

                TarPath = Path.GetDirectoryName(filename) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(filename) + ".tar";
                m_TarStream = new FileStream(TarPath, FileMode.Create, FileAccess.Write);
                m_fileTar = new TarWriter(m_TarStream);
            }
            else
            {
                m_TarStream = null;
                m_fileTar = null;
            }

            if (m_fileTar != null)
            {
                // In packed mode, the map description just written by CreateMapFile becomes the
                // first archive entry under its bare file name. The loose copy is deleted only
                // after the read stream has been closed.
                using (var mapFile = System.IO.File.OpenRead(filename))
                {
                    m_fileTar.Write(mapFile, mapFile.Length, Path.GetFileName(filename));
                    mapFile.Close();
                }
                File.Delete(filename);
            }
            else
            {
                // In loose mode, tiles go to a 'set' folder next to the map file. CreateDirectory
                // leaves an existing folder as it is.
                m_filesSetPath = Path.GetFullPath(Path.GetDirectoryName(filename) + Path.DirectorySeparatorChar + "set");
                System.IO.Directory.CreateDirectory(m_filesSetPath);
            }
            return true;
        }

        public void AddMapTile(Point position, Bitmap bmp, RectangleD llBoundingBox)
        {
            string TileName;

            // Tile names join the image base name with the tile's pixel offset. Image 'area.jpg'
            // at position (256, 512) gives 'area_256_512.jpg'.
            TileName = Path.GetFileNameWithoutExtension(m_filenameBmp) + "_" + position.X + "_" + position.Y + ".jpg";
            // The name is listed before encoding, so a tile whose save fails below still appears
            // in the list.
            m_fileSet.WriteLine(TileName);

            int quality;

            quality = ((int[])m_settings["Jpeg_Quality"])[0];
            try
            {
                ImageCodecInfo myImageCodecInfo;
                EncoderParameters myEncoderParameters;

                myImageCodecInfo = GetEncoderInfo("image/jpeg");
                myEncoderParameters = new EncoderParameters(1);
                myEncoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                if (m_fileTar != null)
                {
                    var mem = new MemoryStream();
                    bmp.Save(mem, myImageCodecInfo, myEncoderParameters);
                    // The stream is rewound so the tar writer reads the encoded JPEG from its
                    // first byte, with mem.Length as the entry size.
                    mem.Position = 0;
                    // Inside the archive, tiles sit under 'set/', matching the folder used in
                    // loose mode.
                    m_fileTar.Write(mem, mem.Length, "set/" + TileName);
                    mem.Close();
                }
                else
                    bmp.Save(m_filesSetPath + Path.DirectorySeparatorChar + TileName, myImageCodecInfo, myEncoderParameters);
            }
            catch (Exception ex)
            {
                // Errors are shown and swallowed, so later tiles are still processed.
                FormMainUI.MessageBox(ex.ToString(), MessageBoxIcon.Error);
            }
        }

        public void Finish()
        {
            if (m_fileTar != null)
            {
                string tmpFilename;

                // The list's path is read from the writer's underlying FileStream before closing.
                // Closing flushes the buffered names to disk so the whole list can be copied.
                tmpFilename = ((FileStream)m_fileSet.BaseStream).Name;
                m_fileSet.Close();

                using (var fs = File.OpenRead(tmpFilename))
                {
                    // The list is added as the last archive entry, and its loose copy is then
                    // deleted.
                    m_fileTar.Write(fs, fs.Length, Path.GetFileName(tmpFilename));
                    fs.Close();
                }
                File.Delete(tmpFilename);
                m_fileTar.Close();
                m_fileTar.Dispose();
                m_TarStream.Close();
                m_TarStream.Dispose();
                // The index is built from the finished archive on disk, so it runs only after the
                // writer and stream are closed. The stream's Name can still be read after closing.
                GenerateTmiFile(m_TarStream.Name);
            }
            else
                m_fileSet.Close();
        }

        public int MaxWidth
        {
            get { return ((int[])m_settings["Maximum_Width"])[0]; }
        }

        public int MaxHeight
        {
            get { return ((int[])m_settings["Maximum_Height"])[0]; }
        }

        #endregion
        public override Dictionary<string, Object> GetDefaultSettings()
        {
            Dictionary<string, Object> d = new Dictionary<string, Object>();
            d.Add("Maximum_Width", new int[] { 12288, 16, 32768 });
            d.Add("Maximum_Height", new int[] { 12288, 16, 32768 });
            d.Add("Tar_packed", true);
            d.Add("Jpeg_Quality", new int[] { 75, 1, 100 });
            return d;
        }

        public bool CheckAllowedProjections(string[] projectionNames)
        {
            return true;
        }

        protected override string GetImageFileName(string mapFileName)
        {
            return System.IO.Path.GetFileNameWithoutExtension(mapFileName) + ".jpg";
        }

        /// <summary>
        /// Writes a text index beside the archive ('area.tar' gives 'area.tmi'), with one line
        /// 'block N: name' per valid header. N is the header's 512-byte block number.
        /// </summary>
        private void GenerateTmiFile(string tarFilename)
        {
            string TmiFilename;
            TmiFilename = Path.GetFileNameWithoutExtension(tarFilename) + ".tmi";
            TmiFilename = Path.Combine(Path.GetDirectoryName(tarFilename), TmiFilename);

            StreamWriter tmi = new StreamWriter(TmiFilename);
            FileStream tf = new FileStream(tarFilename, FileMode.Open, FileAccess.Read);
            byte[] buffer = new byte[512];

            while (true)
            {
                // The block number is taken before reading, so it indexes the block about to be
                // read. A short read at end of file ends the scan.
                int block = (int)(tf.Position / 512);
                if (tf.Read(buffer, 0, 512) != 512)
                    break;
                // An all-zero block is recorded and ends the scan. A block that only starts with
                // zero falls through to the header check.
                if (buffer[0] == 0)
                {
                    int n;
                    for (n = 0; n < 512; ++n)
                    {
                        if (buffer[n] != 0)
                            break;
                    }
                    if (n == 512)
                    {
                        tmi.WriteLine("block " + block + ": ** Block of NULs **");
                        break;
                    }
                }

                // Only blocks with the ustar magic at offset 257 are treated as headers; data
                // blocks without it are skipped.
                if (buffer[257] == 'u' && buffer[258] == 's' && buffer[259] == 't' && buffer[260] == 'a' && buffer[261] == 'r')
                {
                    // The checksum adds every header byte but counts the 8-byte checksum field at
                    // 148–155 as spaces. Its share, 8 × 32 = 256, is the starting value, so the
                    // loops skip those bytes.
                    int sum = 256;

                    for (int i = 0; i < 148; ++i)
                        sum += buffer[i];
                    for (int i = 156; i < 512; ++i)
                        sum += buffer[i];
                    string sumText = System.Text.Encoding.ASCII.GetString(buffer, 148, 8);
                    int readSum;
                    // The stored checksum is octal text, parsed here as a decimal integer. It is
                    // compared with the computed sum turned into octal digits and read back the
                    // same way, so a sum of 4660 becomes 11064 and matches a field of 011064.
                    // Since sum starts at 256, the digit string is never empty. Headers whose
                    // field fails to parse or match are left out.
                    if (Int32.TryParse(sumText, out readSum))
                    {
                        string sumOct = "";
                        while (sum > 0)
                        {
                            sumOct = sum % 8 + sumOct;
                            sum /= 8;
                        }
                        if (Int32.Parse(sumOct) == readSum)
                        {
                            // The name is the first 100 header bytes, with trailing NUL padding
                            // removed.
                            string name = System.Text.Encoding.UTF8.GetString(buffer, 0, 100);
                            name = name.TrimEnd('\0');
                            tmi.WriteLine("block " + block + ": " + name);
                        }
                    }
                }
            }
            tf.Close();
            tmi.Close();
        }
    }
}
