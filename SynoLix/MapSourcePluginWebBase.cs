using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;

namespace SynoLix
{
    /// <summary>
    /// Base of the web map sources: tiles come from the cache at once, or are queued and downloaded
    /// on background threads, cached and handed to the callback.
    /// </summary>
    public abstract class MapSourcePluginWebBase : MyPluginSettings
    {
        const int DownloadThreads = 4;

        /// <summary>A tile to get: where it is, where to download it from, its cache file, who waits for it.</summary>
        public class stTileDownload
        {
            public int X;
            public int Y;
            public int level;
            public string downloadUrl;
            public string cacheFilename;
            public delegateTileDownloaded callback;
        }

        /// <summary>Cookies sent with every download, shared by all web sources.</summary>
        protected static CookieCollection m_cookies = new CookieCollection();
        protected string m_referer;

        // the tiles asked for and not yet done, those being downloaded among them
        readonly List<stTileDownload> m_downloadStack = new List<stTileDownload>();
        readonly HashSet<stTileDownload> m_downloading = new HashSet<stTileDownload>();
        int m_threads;

        protected abstract stTileDownload GenerateTileStructure(int x, int y, int level);

        /// <summary>The four tiles of the next level that make this tile, or null where the tile is downloaded itself.</summary>
        protected virtual stTileDownload[] GetDownsampleTileStructures(int x, int y, int level)
        {
            return null;
        }

        public virtual bool SolveWebException(WebException wex)
        {
            return false;
        }

        /// <summary>The cached tile, or null while it is queued for download (nothing is queued offline).</summary>
        public virtual Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback)
        {
            stTileDownload item = GenerateTileStructure(x, y, level);
            if (CachedFiles.IsCachedFile(item.cacheFilename))
            {
                Bitmap bmp = CachedFiles.GetCachedBitmap(item.cacheFilename);
                if (bmp != null)
                    return bmp;
            }
            if (Network.Offline)
                return null;
            item.callback = callback;
            AddDownloadStack(item);
            return null;
        }

        /// <summary>Queues the tile unless it is queued or being downloaded; the background threads take the queue.</summary>
        protected void AddDownloadStack(stTileDownload item)
        {
            lock (m_downloadStack)
            {
                foreach (stTileDownload queued in m_downloadStack)
                    if (queued.X == item.X && queued.Y == item.Y && queued.level == item.level && queued.cacheFilename == item.cacheFilename)
                        return;
                m_downloadStack.Add(item);
                if (m_threads < DownloadThreads && m_threads < m_downloadStack.Count)
                {
                    m_threads++;
                    Thread thread = new Thread(DownloadLoop);
                    thread.IsBackground = true;
                    thread.Start();
                }
                Monitor.PulseAll(m_downloadStack);
            }
        }

        void DownloadLoop()
        {
            while (true)
            {
                stTileDownload item;
                lock (m_downloadStack)
                {
                    while (m_downloadStack.Count == m_downloading.Count)
                        Monitor.Wait(m_downloadStack);
                    // the newest request first: it is what the map shows now
                    item = m_downloadStack.FindLast(queued => !m_downloading.Contains(queued));
                    m_downloading.Add(item);
                }
                try
                {
                    GetTileBitmapBackground(item);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("tile " + item.downloadUrl + ": " + ex.Message);
                }
                lock (m_downloadStack)
                {
                    m_downloading.Remove(item);
                    m_downloadStack.Remove(item);
                }
            }
        }

        /// <summary>Downloads the tile, or makes it from the four tiles of the next level; caches it and calls back.</summary>
        protected virtual void GetTileBitmapBackground(stTileDownload item)
        {
            Bitmap bmp;
            stTileDownload[] parts = GetDownsampleTileStructures(item.X, item.Y, item.level);
            if (parts != null)
            {
                Bitmap[] images = new Bitmap[parts.Length];
                for (int i = 0; i < parts.Length; i++)
                {
                    images[i] = CachedFiles.GetCachedBitmap(parts[i].cacheFilename);
                    if (images[i] == null)
                    {
                        byte[] partBytes = null;
                        images[i] = DownloadImage(parts[i].downloadUrl, ref partBytes);
                        if (images[i] == null)
                        {
                            foreach (Bitmap image in images)
                                if (image != null)
                                    image.Dispose();
                            return;
                        }
                        CachedFiles.SaveCacheFile(parts[i].cacheFilename, partBytes);
                    }
                }
                int width = images[0].Width, height = images[0].Height;
                bmp = new Bitmap(width, height);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    for (int i = 0; i < images.Length; i++)
                    {
                        g.DrawImage(images[i], new Rectangle(i % 2 * width / 2, i / 2 * height / 2, width / 2, height / 2));
                        images[i].Dispose();
                    }
                }
                CachedFiles.SaveCacheBitmap(item.cacheFilename, bmp);
            }
            else
            {
                byte[] bytes = null;
                bmp = DownloadImage(item.downloadUrl, ref bytes);
                if (bmp == null)
                    return;
                CachedFiles.SaveCacheFile(item.cacheFilename, bytes);
            }
            if (item.callback != null)
                item.callback(item.X, item.Y, item.level, bmp);
            else
                bmp.Dispose();
        }

        /// <summary>The image at the url, its bytes in data; null when it can't be had or isn't an image.</summary>
        protected Bitmap DownloadImage(string url, ref byte[] data)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    HttpWebRequest request = Network.CreateRequest(url, m_referer, new string[] { "image/*" }, m_cookies);
                    using (WebResponse response = request.GetResponse())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        response.GetResponseStream().CopyTo(ms);
                        data = ms.ToArray();
                    }
                    using (MemoryStream ms = new MemoryStream(data))
                    using (Image image = Image.FromStream(ms))
                        return new Bitmap(image);
                }
                catch (WebException wex)
                {
                    if (attempt > 0 || wex.Response == null || !SolveWebException(wex))
                        return null;
                }
                catch (ArgumentException)
                {
                    // not an image
                    return null;
                }
            }
            return null;
        }
    }
}
