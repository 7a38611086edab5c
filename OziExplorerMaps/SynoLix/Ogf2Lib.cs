/*
 * Reads and writes a tiled, multi-level map image container, checked by the "OVGM" signature.
 * Reading: OpenFile runs ParseInfo to validate the offsets into m_levels, then GetTile and
 * GetPreview seek into the still-open stream. Writing: call InitializeImage, fill level 0 with
 * AddTileImage or AddTileBytes, then CreateNextLevelTiles for each next level. Then call
 * CreatePreviewFromTiles or SetPreviewImage before SaveFile, which computes every offset and then
 * writes headers and data. Both paths share m_levels, whose seven slots match levelPercent; a null
 * slot means an absent level.
 */
using System;
using System.IO;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Drawing;

namespace SynoLix
{
	internal class Ogf2Lib : IDisposable
	{
		/// <summary>
		/// Open only while reading; SaveFile reuses it for the output and closes it.
		/// </summary>
		FileStream m_file;

		/// <summary>
		/// One slot of the level table; tilesCount is stored on disk as that value plus 16.
		/// </summary>
		private class stLevelHeader
		{
			public int tilesHeaderPtr;
			public int tilesCount;
			public int tileWidth;
			public int tileHeight;
			public int countHorizontal;
			public int countVertical;

			public stTilesHeader tilesHeader;
		}

		/// <summary>
		/// Level tile directory at tilesHeaderPtr: 32 uints (preview pointer, size, then zeros),
		/// followed by one pointer/size pair per tile.
		/// </summary>
		private class stTilesHeader
		{
			public stPointerSize previewImage;
			public stPointerSize[] tiles;
		}

		/// <summary>
		/// Byte offset from the file start and byte length of one embedded image.
		/// </summary>
		private struct stPointerSize
		{
			public int pointer;
			public int size;
		}

		private int m_ImageWidth;
		private int m_ImageHeight;
		/// <summary>
		/// Bytes prepended to every tile before decoding; null unless the file declares a nonzero
		/// length.
		/// </summary>
		private byte[] m_tileCommonHeader;
		private byte[] m_previewImageBuf;
		/// <summary>
		/// Encoded tile bytes indexed [level][row-major tile index], filled only on the write path.
		/// </summary>
		private byte[][][] m_tilesBuf;

		/// <summary>
		/// The stream stays open after success because tile reads seek into it later.
		/// </summary>
		public bool OpenFile(string filename)
		{
			m_file = new FileStream(filename, FileMode.Open, FileAccess.Read);

			bool result = ParseInfo();
			if (!result)
			{
				CloseFile();
			}

			return result;
		}

		public void CloseFile()
		{
			if(m_file != null)
			{
				m_file.Close();
			}
			m_file = null;
		}

		/// <summary>
		/// Returns false on any out-of-range offset without throwing, so OpenFile can close the
		/// stream. Every pointer/size pair is checked with IsInFile before use.
		/// </summary>
		private bool ParseInfo()
		{
			BinaryReader reader = new BinaryReader(m_file);
			long fileLength = m_file.Length;

			// 8 signature/version bytes plus 109 uints gives 444, where SaveFile places the level
			// table.
			if (fileLength < 8 + 109 * 4)
				return false;

			byte[] buf = reader.ReadBytes(8);
			if (buf[0] != 'O' || buf[1] != 'V' || buf[2] != 'G' || buf[3] != 'M')
				return false;
			if (buf[4] != 0x01 || buf[5] != 0x01) // version
				return false;

			uint[] uints = new uint[109];
			for (int i = 0; i < 109; i++)
			{
				uints[i] = reader.ReadUInt32();
			}

			// Main header uints: [0] level table offset, [1]/[2] common header offset/length,
			// [10]/[11] full image size, matching the SaveFile write order.
			m_ImageWidth = (int)uints[10];
			m_ImageHeight = (int)uints[11];

			// коммонхедер
			if (uints[2] > 0)
			{
				if (!IsInFile(uints[1], uints[2], fileLength))
					return false;

				m_tileCommonHeader = new byte[uints[2]];

				reader.BaseStream.Seek(uints[1], SeekOrigin.Begin);
				reader.Read(m_tileCommonHeader, 0, m_tileCommonHeader.Length);
			}

			// указатели на уровни
			if (!IsInFile(uints[0], levelPercent.Length * 10L * 4, fileLength))
				return false;

			// Seven entries of ten uints each (280 bytes), so the table ends at 724; the 360
			// skipped bytes bring it to 1084, SaveFile's header size.
			reader.BaseStream.Seek(uints[0], SeekOrigin.Begin);
			for (int i = 0; i < levelPercent.Length; i++)
			{
				uint[] uints2 = new uint[10];
				for (int j = 0; j < 10; j++)
				{
					uints2[j] = reader.ReadUInt32();
				}

				// Entry word 0 holds levelPercent times 100 on write, so zero marks an unused
				// level.
				if (uints2[0] == 0)
				{
					m_levels[i] = null;
					continue;
				}

				stLevelHeader level = new stLevelHeader();
				level.tilesHeaderPtr = (int)uints2[3];
				// Uint values above int.MaxValue turn negative here and are rejected by the check
				// below.
				level.tilesCount = (int)uints2[5] - 16;
				level.tileWidth = (int)uints2[6];
				level.tileHeight = (int)uints2[7];
				level.countHorizontal = (int)uints2[8];
				level.countVertical = (int)uints2[9];

				// The product is done in long to avoid int overflow; the grid must fit in
				// tilesCount so row-major indexes stay in the tiles array.
				if (level.tilesCount < 0 || level.countHorizontal < 0 || level.countVertical < 0 ||
					(long)level.countHorizontal * level.countVertical > level.tilesCount ||
					!IsInFile(level.tilesHeaderPtr, (32L + level.tilesCount * 2L) * 4, fileLength))
					return false;

				m_levels[i] = level;
			}

			// 360 байт - пусто
			reader.ReadBytes(360);

			// заголовок уровней
			for (int curLevel = 0; curLevel < levelPercent.Length; curLevel++)
			{
				if (m_levels[curLevel] == null)
					continue;

				// Example: 4 tiles means 32 + 8 = 40 uints (160 bytes), the size already checked
				// against the file length.
				int num = 32 + m_levels[curLevel].tilesCount * 2;
				uint[] uints2 = new uint[num];
				reader.BaseStream.Seek(m_levels[curLevel].tilesHeaderPtr, SeekOrigin.Begin);
				for (int i = 0; i < num; i++)
				{
					uints2[i] = reader.ReadUInt32();
				}

				stTilesHeader th = new stTilesHeader();
				th.tiles = new stPointerSize[m_levels[curLevel].tilesCount];
				m_levels[curLevel].tilesHeader = th;

				th.previewImage.pointer = (int)uints2[0];
				th.previewImage.size = (int)uints2[1];

				if (!IsInFile(th.previewImage.pointer, th.previewImage.size, fileLength))
					return false;

				// Tile pairs start after the 32-uint preamble, so tile i sits at uints 32+2i and
				// 33+2i.
				for (int i = 0; i < m_levels[curLevel].tilesCount; i++)
				{
					th.tiles[i].pointer = (int)uints2[i * 2 + 32];
					th.tiles[i].size = (int)uints2[i * 2 + 1 + 32];

					if (!IsInFile(th.tiles[i].pointer, th.tiles[i].size, fileLength))
						return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Comparing size with fileLength - pointer avoids overflow of pointer + size; e.g. pointer
		/// 100, size 50, length 120 fails since 50 &gt; 20.
		/// </summary>
		private static bool IsInFile(long pointer, long size, long fileLength)
		{
			return pointer >= 0 && size >= 0 && pointer <= fileLength && size <= fileLength - pointer;
		}

		/// <summary>
		/// Reports level 0 only; empty after Dispose or if level 0 is absent.
		/// </summary>
		public Size TileSize
		{
			get
			{
				if (m_levels == null || m_levels[0] == null)
					return new Size(0, 0);

				return new Size(m_levels[0].tileWidth, m_levels[0].tileHeight);
			}
		}

		public Size GetTileCount(int level)
		{
			if (m_levels == null || m_levels[level] == null)
				return new Size(0, 0);

			return new Size(m_levels[level].countHorizontal, m_levels[level].countVertical);
		}

		/// <summary>
		/// Indexes of non-null slots, ascending; null after Dispose.
		/// </summary>
		public int[] GetUsedLevels()
		{
			if (m_levels == null)
				return null;

			List<int> lst = new List<int>();

			for (int i = 0; i < m_levels.Length; i++)
			{
				if (m_levels[i] != null)
				{
					lst.Add(i);
				}
			}

			return lst.ToArray();
		}

		/// <summary>
		/// Needs m_file open; on the write path it is null, so only opened files can be read.
		/// </summary>
		private byte[] ReadTileBytes(stPointerSize ptrs, bool addHeader)
		{
			m_file.Seek(ptrs.pointer, SeekOrigin.Begin);

			BinaryReader reader = new BinaryReader(m_file);
			byte[] buf;

			if (addHeader && m_tileCommonHeader != null)
			{
				buf = new byte[ptrs.size + m_tileCommonHeader.Length];
				Array.Copy(m_tileCommonHeader, buf, m_tileCommonHeader.Length);
				reader.Read(buf, m_tileCommonHeader.Length, ptrs.size);
			}
			else
			{
				buf = new byte[ptrs.size];
				reader.Read(buf, 0, ptrs.size);
			}

			return buf;
		}

		/// <summary>
		/// Tiles get the common header prepended; the preview does not.
		/// </summary>
		private Bitmap ReadTile(stPointerSize ptrs, bool addHeader)
		{
			byte[] buf = ReadTileBytes(ptrs, addHeader);
			MemoryStream ms = new MemoryStream(buf);
			// a copy, as a bitmap needs its stream as long as it lives
			Bitmap img;
			using (Bitmap decoded = new Bitmap(ms))
				img = new Bitmap(decoded);
			ms.Close();
			ms.Dispose();

			return img;
		}

		public Bitmap GetPreview()
		{
			return ReadTile(m_levels[0].tilesHeader.previewImage, false);
		}

		public Bitmap GetTile(int level, int x, int y)
		{
			// y == 0 - top of image
			int tileIndex = m_levels[level].countHorizontal * y + x;
			// Example: 5 tiles across, x = 2, y = 3 gives index 17.
			return ReadTile(m_levels[level].tilesHeader.tiles[tileIndex], true);
		}

		/// <summary>
		/// Writes raw stored bytes (with common header) to prefix + index + ".bmp" without
		/// re-encoding.
		/// </summary>
		public void DumpTiles(int level, string filePrefix)
		{
			for (int i = 0; i < m_levels[level].tilesCount; i++ )
			{
				byte[] buf = ReadTileBytes(m_levels[level].tilesHeader.tiles[i], true);
				MemoryStream ms = new MemoryStream(buf);
				FileStream fs = new FileStream(filePrefix + i + ".bmp", FileMode.Create);
				ms.WriteTo(fs);
				fs.Close();
				ms.Close();
			}
		}

		/// <summary>
		/// Seven slots; SaveFile stores each value times 100 in the level table.
		/// </summary>
		int[] levelPercent = { 100, 50, 25, 10, 5, 2, 1 };
		stLevelHeader[] m_levels = new stLevelHeader[7];

		/// <summary>
		/// Resets all write state and defines level 0 only; other levels come from
		/// CreateNextLevelTiles.
		/// </summary>
		public void InitializeImage(int totalWidth, int totalHeight, int tileWidth, int tileHeight)
		{
			m_ImageWidth = totalWidth;
			m_ImageHeight = totalHeight;
			m_previewImageBuf = null;
			m_tilesBuf = new byte[levelPercent.Length][][];

			m_tileCommonHeader = null;

			m_levels = new stLevelHeader[levelPercent.Length];

			stLevelHeader level = new stLevelHeader();
			level.tilesHeaderPtr = 0;
			level.tileWidth = tileWidth;
			level.tileHeight = tileHeight;
			// Ceiling covers partial edge tiles: width 1000 with 256-pixel tiles gives 4 columns.
			level.countHorizontal = (int)Math.Ceiling((double)m_ImageWidth / (double)level.tileWidth);
			level.countVertical = (int)Math.Ceiling((double)m_ImageHeight / (double)level.tileHeight);
			level.tilesCount = level.countHorizontal * level.countVertical;

			m_levels[0] = level;
		}


		/// <summary>
		/// The preview is stored as BMP, while AddTileImage stores PNG.
		/// </summary>
		public void SetPreviewImage(Bitmap img)
		{
			MemoryStream ms = new MemoryStream();
			img.Save(ms, ImageFormat.Bmp);
            m_previewImageBuf = ms.ToArray();
		}

		public void AddTileImage(Bitmap img, int level, int x, int y)
		{
			int tileIndex = y * m_levels[level].countHorizontal + x;

			MemoryStream ms = new MemoryStream();
			img.Save(ms, ImageFormat.Png);
			AddTileBytes(level, tileIndex, ms.ToArray());
		}

		/// <summary>
		/// Stores already encoded bytes as-is, with no re-encoding.
		/// </summary>
		public void AddTileBytes(byte[] buf, int level, int x, int y)
		{
			int tileIndex = y * m_levels[level].countHorizontal + x;
			AddTileBytes(level, tileIndex, buf);
		}

		/// <summary>
		/// Lazily allocates the level's buffers; the pointer is set later by SaveFile and only the
		/// size is kept now.
		/// </summary>
		private void AddTileBytes(int level, int tileIndex, byte[] buf)
		{
			if (m_tilesBuf[level] == null)
			{
				m_tilesBuf[level] = new byte[m_levels[level].tilesCount][];
			}

			m_tilesBuf[level][tileIndex] = buf;

			if (m_levels[level].tilesHeader == null)
			{
				m_levels[level].tilesHeader = new stTilesHeader();
				m_levels[level].tilesHeader.tiles = new stPointerSize[m_levels[level].tilesCount];
			}

			m_levels[level].tilesHeader.tiles[tileIndex] = new stPointerSize();
			m_levels[level].tilesHeader.tiles[tileIndex].pointer = 0; // пока не знаем
			m_levels[level].tilesHeader.tiles[tileIndex].size = buf.Length;
		}

		/// <summary>
		/// Needs a preview buffer and every tile slot of each present level filled, or it fails
		/// with null access.
		/// </summary>
		public bool SaveFile(string filename)
		{
			const int totalHeaderSize = 1084;

			// рассчитываем указатели для каждого тайла
			m_levels[0].tilesHeader.previewImage.pointer = totalHeaderSize;
			// Example: preview at 1084 with 5000 bytes puts level 0's directory at 6084.
			m_levels[0].tilesHeader.previewImage.size = m_previewImageBuf.Length;
			int curstart = totalHeaderSize + m_levels[0].tilesHeader.previewImage.size;

			for (int curLevel = 0; curLevel < levelPercent.Length; curLevel++)
			{
				if (m_levels[curLevel] == null)
					continue;

				m_levels[curLevel].tilesHeaderPtr = curstart;

				m_levels[curLevel].tilesHeader.previewImage.pointer = m_levels[0].tilesHeader.previewImage.pointer;
				m_levels[curLevel].tilesHeader.previewImage.size = m_levels[0].tilesHeader.previewImage.size;

				// 128 bytes of preamble plus 8 per tile; with 4 tiles, data begins at 6084 + 160 =
				// 6244, and tiles follow back to back.
				int curDataStart = m_levels[curLevel].tilesHeaderPtr + 128 + (m_levels[curLevel].tilesCount * 2 * 4);
				int curDataLen = 0;
				for (int i = 0; i < m_levels[curLevel].tilesCount; i++)
				{
					m_levels[curLevel].tilesHeader.tiles[i].pointer = curDataStart + curDataLen;
					curDataLen += m_levels[curLevel].tilesHeader.tiles[i].size;
				}

				curstart = curDataStart + curDataLen; // указатель на начало последующего уровня
			}

			// SetLength(0) truncates a longer existing file, since OpenOrCreate keeps old content.
			m_file = new FileStream(filename, FileMode.OpenOrCreate);
			m_file.SetLength(0);
			BinaryWriter wrt = new BinaryWriter(m_file);
			wrt.Write(new byte[] {(byte)'O', (byte)'V', (byte)'G', (byte)'M'});
			// Written little-endian as bytes 01 01 00 00, which passes the version check in
			// ParseInfo.
			wrt.Write((uint)257);
			// Main header uint 0: offset of the level table.
			wrt.Write((uint)444);

			// Stored as the common header offset; its length is 0 unless m_tileCommonHeader is
			// set.
			wrt.Write((uint)m_levels[0].tilesHeader.tiles[0].pointer);
			if (m_tileCommonHeader == null)
				wrt.Write((uint)0);
			else
				wrt.Write((uint)m_tileCommonHeader.Length);
			wrt.Write((uint)m_levels[0].tilesHeaderPtr);
			wrt.Write((uint)16);
			wrt.Write((uint)(m_levels[0].tilesCount + 16));
			wrt.Write((uint)m_levels[0].tileWidth);
			wrt.Write((uint)m_levels[0].tileHeight);
			wrt.Write((uint)m_levels[0].countHorizontal);
			wrt.Write((uint)m_levels[0].countVertical);
			// Header uints 10 and 11, read back as m_ImageWidth and m_ImageHeight.
			wrt.Write((uint)m_ImageWidth);
			wrt.Write((uint)m_ImageHeight);
			wrt.Write((uint)444);
			wrt.Write((uint)16);

			// Eight random values followed by a zero and their uint sum.
			Random rnd = new Random();
			uint unknownSumm = 0;
			for (int i = 0; i < 8; i++)
			{
				uint curval = (uint)rnd.Next();
				wrt.Write(curval);
				unknownSumm += curval;
			}
			wrt.Write((uint)0);
			wrt.Write(unknownSumm);

			// Pads to offset 444 so the level table lands where the header points.
			for (int i = (int)wrt.BaseStream.Position; i < 444; i++)
			{
				wrt.Write((byte)0);
			}

			// Ten uints per slot, zeros for absent levels, mirroring the layout ParseInfo reads.
			for (int i = 0; i < levelPercent.Length; i++)
			{
				if (m_levels[i] == null)
				{
					for (int j = 0; j < 10; j++)
					{
						wrt.Write((uint)0);
					}

					continue;
				}

				wrt.Write((uint)(levelPercent[i] * 100));
				wrt.Write((uint)m_levels[i].tilesHeader.tiles[0].pointer);
				if (m_tileCommonHeader == null)
					wrt.Write((uint)0);
				else
					wrt.Write((uint)m_tileCommonHeader.Length);
				wrt.Write((uint)m_levels[i].tilesHeaderPtr);
				wrt.Write((uint)16);
				// Plus 16, which ParseInfo subtracts back.
				wrt.Write((uint)(m_levels[i].tilesCount + 16));
				wrt.Write((uint)m_levels[i].tileWidth);
				wrt.Write((uint)m_levels[i].tileHeight);
				wrt.Write((uint)m_levels[i].countHorizontal);
				wrt.Write((uint)m_levels[i].countVertical);
			}

			// Pads to 1084 so the preview starts at the offset computed above.
			for (int i = (int)wrt.BaseStream.Position; i < totalHeaderSize; i++)
			{
				wrt.Write((byte)0);
			}

			// preview
			for (int i = 0; i < m_previewImageBuf.Length; i++)
			{
				wrt.Write(m_previewImageBuf[i]);
			}

			// Each level writes its directory then its tile data, in the order used to compute the
			// pointers, so the stored offsets match.
			for (int loop = 0; loop < m_levels.Length; loop++)
			{
				if(m_levels[loop] == null)
					continue;

				// Every level points at the single shared preview.
				wrt.Write((uint)m_levels[0].tilesHeader.previewImage.pointer);
				wrt.Write((uint)m_levels[0].tilesHeader.previewImage.size);
				for (int i = 8; i < 128; i++)
				{
					wrt.Write((byte)0);
				}

				for (int i = 0; i < m_levels[loop].tilesCount; i++)
				{
					wrt.Write((uint)m_levels[loop].tilesHeader.tiles[i].pointer);
					wrt.Write((uint)m_levels[loop].tilesHeader.tiles[i].size);
				}

				for (int i = 0; i < m_levels[loop].tilesCount; i++)
				{
					for (int j = 0; j < m_levels[loop].tilesHeader.tiles[i].size; j++)
					{
						wrt.Write(m_tilesBuf[loop][i][j]);
					}
				}
			}

			m_file.Close();
			m_file = null;

			return true;
		}

		/// <summary>
		/// Builds level baseLevel+1 by shrinking each 2×2 block of base tiles into one tile of the
		/// same pixel size; needs the base level's tile buffers.
		/// </summary>
		public void CreateNextLevelTiles(int baseLevel)
		{
			if (m_levels[baseLevel] == null) return;
			if (baseLevel < 0 || baseLevel + 1 >= levelPercent.Length) return;

			stLevelHeader level = new stLevelHeader();
			level.tilesHeaderPtr = 0;
			level.tileWidth = m_levels[baseLevel].tileWidth;
			level.tileHeight = m_levels[baseLevel].tileHeight;
			// Divisor 2 << baseLevel halves the scale per level: width 1000, tile 256, base 0
			// gives ceil(1.95) = 2 columns.
			level.countHorizontal = (int)Math.Ceiling((double)m_ImageWidth / (double)level.tileWidth / (double)(2 << baseLevel));
			level.countVertical = (int)Math.Ceiling((double)m_ImageHeight / (double)level.tileHeight / (double)(2 << baseLevel));
			level.tilesCount = level.countHorizontal * level.countVertical;
			m_levels[baseLevel + 1] = level;

			Bitmap[] row = null;
			// Each base tile is drawn into one quadrant of this size.
			int halfx = level.tileWidth / 2;
			int halfy = level.tileHeight / 2;

			// Assume countVertical and countHorizontal of higher zoom level can be folded by 4 evenly. Actually it cannot be sometimes.
			// In that case we must adjust paste code.

			for (int y = 0; y < m_levels[baseLevel].countVertical; ++y)
			{
				// One row of output tiles is gathered from two rows of base tiles.
				if (row == null)
					row = new Bitmap[level.countHorizontal];

				for (int x = 0; x < m_levels[baseLevel].countHorizontal; ++x)
				{
					int tileIndex = y * m_levels[baseLevel].countHorizontal + x;

					byte[] buf = m_tilesBuf[baseLevel][tileIndex];

					MemoryStream ms = new MemoryStream(buf);
					Bitmap img = new Bitmap(ms);
					ms.Close();
					ms.Dispose();

					// Base tile (3,1) lands in output tile (1,0), right-hand quadrant, top half.
					int tx = x / 2;
					int ty = y / 2;
					if (row[tx] == null)
						row[tx] = new Bitmap(level.tileWidth, level.tileHeight, img.PixelFormat);
					System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(row[tx]);
					g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
					g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
					g.DrawImage(img, (x - tx * 2) * halfx, (y - ty * 2) * halfy, halfx, halfy);
					g.Dispose();
					img.Dispose();
				}
				// After each odd base row the output row is complete, so it is encoded and stored.
				if ((y % 2) == 1)
				{
					int ty = y / 2;
					for (int tx = 0; tx < level.countHorizontal; ++tx)
					{
						AddTileImage(row[tx], baseLevel + 1, tx, ty);
						row[tx].Dispose();
					}
					row = null;
				}
			}

			// An odd base row count leaves a half-filled row, stored as the last output row.
			if (row != null)
			{
				int ty = level.countVertical - 1;
				for (int tx = 0; tx < level.countHorizontal; ++tx)
				{
					AddTileImage(row[tx], baseLevel + 1, tx, ty);
					row[tx].Dispose();
				}
			}
			row = null;
		}

		/// <summary>
		/// Uses the first level that fits in 600×400, whose tile buffers must already exist.
		/// </summary>
		public void CreatePreviewFromTiles()
		{
			int level = 0;
			int newWidth = m_ImageWidth;
			int newHeight = m_ImageHeight;

			// Example: 2000×1500 gives 1000×750, then 500×375 at level 2; halving also stops at
			// level 6.
			while (newWidth > 600 || newHeight > 400)
			{
				newWidth /= 2;
				newHeight /= 2;
				level++;

				if(level == levelPercent.Length-1)
					break;
			}

			Bitmap im = new Bitmap(newWidth, newHeight, PixelFormat.Format24bppRgb);
			Graphics gr = Graphics.FromImage(im);
			for (int y = 0; y < m_levels[level].countVertical; y++)
			{
				for (int x = 0; x < m_levels[level].countHorizontal; x++)
				{
					int tileIndex = y * m_levels[level].countHorizontal + x;

					byte[] buf = m_tilesBuf[level][tileIndex];
					MemoryStream ms = new MemoryStream(buf);

					Bitmap tile = new Bitmap(ms);
					ms.Close();
					ms.Dispose();
					// Tiles are placed by their own size; pixels past the preview size are
					// clipped.
					gr.DrawImage(tile, x * tile.Width, y * tile.Height, tile.Width, tile.Height);
					tile.Dispose();
				}
			}

			gr.Dispose();

			// Encodes the composed image as the BMP preview, then frees the bitmap.
			SetPreviewImage(im);
			im.Dispose();
		}

		#region Члены IDisposable

		/// <summary>
		/// Closes the stream and drops all buffers, so later queries return empty or null.
		/// </summary>
		public void Dispose()
		{
			CloseFile();
			m_tileCommonHeader = null;
			m_previewImageBuf = null;
			m_tilesBuf = null;
			m_levels = null;

			// Forces a collection so the released tile buffers are reclaimed at once.
			GC.Collect();
		}

		#endregion
	}
}
