// Stand-in for the tar-cs library (served by no package registry): a small TarWriter that writes
// ustar entries, with only the members that TrekBuddyMapsSave calls. Compiled into OziExplorerMaps.
using System;
using System.IO;
using System.Text;

namespace tar_cs
{
    public class TarWriter : IDisposable
    {
        readonly Stream m_output;
        bool m_closed;

        public TarWriter(Stream output)
        {
            m_output = output;
        }

        /// <summary>Writes an entry of the name holding length bytes of data.</summary>
        public void Write(Stream data, long length, string name)
        {
            byte[] header = new byte[512];
            Field(header, 0, 100, name);
            Field(header, 100, 8, Octal(Convert.ToInt64("644", 8), 7));
            Field(header, 108, 8, Octal(0, 7));
            Field(header, 116, 8, Octal(0, 7));
            Field(header, 124, 12, Octal(length, 11));
            Field(header, 136, 12, Octal(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 11));
            header[156] = (byte)'0';
            Field(header, 257, 6, "ustar");
            Field(header, 263, 2, "00");
            // the checksum counts its own field as spaces; written as 7 octal digits and a space
            Field(header, 148, 8, "        ");
            long sum = 0;
            foreach (byte b in header)
                sum += b;
            Field(header, 148, 8, Octal(sum, 7) + " ");
            m_output.Write(header, 0, 512);

            byte[] buffer = new byte[8192];
            long left = length;
            while (left > 0)
            {
                int read = data.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (read <= 0)
                    throw new EndOfStreamException();
                m_output.Write(buffer, 0, read);
                left -= read;
            }
            int padding = (int)((512 - length % 512) % 512);
            m_output.Write(new byte[padding], 0, padding);
        }

        static string Octal(long value, int digits)
        {
            return Convert.ToString(value, 8).PadLeft(digits, '0');
        }

        static void Field(byte[] header, int offset, int size, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            Array.Copy(bytes, 0, header, offset, Math.Min(bytes.Length, size));
        }

        /// <summary>Ends the archive with two blocks of NULs.</summary>
        public void Close()
        {
            if (m_closed)
                return;
            m_closed = true;
            m_output.Write(new byte[1024], 0, 1024);
            m_output.Flush();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
