/*
 * Maps cache names to files under a settable root directory and tests, reads and writes tiles
 * there, every member going through FullPath. Writers create the parent directory first, and the
 * bitmap reader returns null on read, access or decode failures so callers can download instead.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace SynoLix
{
    /// <summary>Tiles kept on disk under one cache root, by the cache file names of the map sources.</summary>
    public static class CachedFiles
    {
        public static string Root { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SynoLix", "Cache");

        static string FullPath(string name)
        {
            // Backslashes become the platform separator and a leading separator is trimmed,
            // because Path.Combine would return a rooted name as it is and drop Root;
            // "\maps\5\1.png" becomes Root/maps/5/1.png.
            return Path.Combine(Root, name.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
        }

        /// <summary>True when every named file is in the cache.</summary>
        public static bool IsCachedFile(params string[] names)
        {
            // No names at all gives true.
            return names.All(name => File.Exists(FullPath(name)));
        }

        /// <summary>The cached image, or null when it is missing or broken.</summary>
        public static Bitmap GetCachedBitmap(string name)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(FullPath(name))))
                using (Image image = Image.FromStream(ms))
                    return new Bitmap(image);
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static void SaveCacheFile(string name, byte[] data)
        {
            string path = FullPath(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        public static void SaveCacheBitmap(string name, Bitmap bitmap)
        {
            string path = FullPath(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string extension = Path.GetExtension(path).ToLowerInvariant();
            // Only .jpg and .jpeg, in any case, are saved as JPEG; every other extension gets PNG
            // data.
            bitmap.Save(path, extension == ".jpg" || extension == ".jpeg" ? ImageFormat.Jpeg : ImageFormat.Png);
        }
    }
}
