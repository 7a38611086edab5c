/*
 * Produces hybrid tiles by drawing a label tile over a satellite tile with the same x, y and
 * level. Each request gets one structure that holds the URLs and cache names of both layers.
 * GetTileBitmap answers from cache when both layers are cached, and otherwise queues the
 * structure. GetTileBitmapBackground later downloads any missing layer, writes it to cache and
 * passes the merged bitmap to the callback. Both paths do their cache reads and compositing under
 * lock(this).
 */
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web;
using SynoLix;

namespace GoogleMapsClassic
{
    public class MapSourceHybridClassic : MapSourceSatelliteClassic
    {

        public override string Name
        {
            get
            {
                return "Google hybrid map";
            }
        }

        public override string Description
        {
            get
            {
                return "http://maps.google.com/ - Satellite with Labels";
            }
        }

        public override int MenuOrder
        {
            get
            {
                return 2;
            }
        }

        /// <summary>
        /// Both URLs share one code from GetMapTileCode and the same x, y and level. The label
        /// layer uses this class's MapTypeId (2) and the satellite layer uses base.MapTypeId, so
        /// the two URLs differ only in the type id given to GetTileUris.
        /// </summary>
        protected override SynoLix.MapSourcePluginWebBase.stTileDownload GenerateTileStructure(int x, int y, int level)
        {
            stTileDownloadHybrid s = new stTileDownloadHybrid();
            s.X = x;
            s.Y = y;
            s.level = level;
            string code = GetMapTileCode(x, y, level);
            s.downloadUrl = GetTileUrl(GetTileUris(x, y, level, MapTypeId), code);
            s.downloadUrlSat = GetTileUrl(GetTileUris(x, y, level, base.MapTypeId), code);
            s.cacheFilename = GenerateCacheFilename(x, y, level);
            // The satellite layer is stored under the base class's cache name, and the label layer
            // under the 'h' name built below.
            s.cacheFilenameSat = base.GenerateCacheFilename(x, y, level);
            return s;
        }

        public override Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback)
        {
            // The returned bitmap is owned by the caller. The method returns null whenever the
            // tile has to be fetched first.
            stTileDownloadHybrid s = (stTileDownloadHybrid)GenerateTileStructure(x, y, level);
            lock (this)
            {
                // A composite is built only when both layers are cached. The label bitmap is
                // stretched to the satellite bitmap's size and then disposed, and the satellite
                // bitmap, now holding both layers, is returned.
                if (CachedFiles.IsCachedFile(s.cacheFilename, s.cacheFilenameSat))
                {
                    Bitmap bSat = CachedFiles.GetCachedBitmap(s.cacheFilenameSat);
                    Bitmap bLabel = CachedFiles.GetCachedBitmap(s.cacheFilename);
                    if (bSat != null && bLabel != null)
                    {
                        Graphics g = Graphics.FromImage(bSat);
                        g.DrawImage(bLabel, 0, 0, bSat.Width, bSat.Height);
                        g.Dispose();
                        bLabel.Dispose();
                        return bSat;
                    }
                    // If either cached file fails to load, both bitmaps are released and control
                    // falls through to the download queue.
                    if (bSat != null) bSat.Dispose();
                    if (bLabel != null) bLabel.Dispose();
                }
                else if (Network.Offline)
                {
                    //use cached image if available
                    Bitmap bLoad = CachedFiles.GetCachedBitmap(s.cacheFilenameSat);
                    // When offline with only one layer cached, the satellite tile is tried first
                    // and then the label tile alone, so the result lacks the other layer.
                    if (bLoad != null)
                        return bLoad;
                    else
                    {
                        bLoad = CachedFiles.GetCachedBitmap(s.cacheFilename);
                        if (bLoad != null)
                            return bLoad;
                    }
                }
            }

            //if we are not yet started (initializing) we can't stock/wait on a dwonloadstack else we'll ends with a deadlock
            if (!m_started) return null;

            // The callback travels with the queued structure. The bitmap arrives later through
            // GetTileBitmapBackground, so this path returns null.
            s.callback = callback;
            AddDownloadStack(s);
            return null;
        }

        protected override void GetTileBitmapBackground(SynoLix.MapSourcePluginWebBase.stTileDownload item)
        {
            Bitmap bmpSatellite = null;
            Bitmap bmpHybrid = null;
            byte[] bufSatellite = null;
            byte[] bufHybrid = null;
            stTileDownloadHybrid sItem = (stTileDownloadHybrid)item;

            // Only layers missing from the cache are downloaded. A failed satellite download ends
            // the job with nothing cached and no callback.
            if (!CachedFiles.IsCachedFile(sItem.cacheFilenameSat))
            {
                bmpSatellite = DownloadImage(sItem.downloadUrlSat, ref bufSatellite);
                if (bmpSatellite == null)
                    return;
            }
            if (!CachedFiles.IsCachedFile(sItem.cacheFilename))
            {
                bmpHybrid = DownloadImage(sItem.downloadUrl, ref bufHybrid);
                if (bmpHybrid == null)
                {
                    // keep the satellite tile that came
                    if (bmpSatellite != null)
                    {
                        CachedFiles.SaveCacheFile(sItem.cacheFilenameSat, bufSatellite);
                        bmpSatellite.Dispose();
                    }
                    return;
                }
            }

            lock (this)
            {
                // Each layer is now either freshly downloaded, in which case its buffer is written
                // to cache here, or read from the cache. A failed cache read leaves it null, and
                // then no callback is made.
                if (bmpSatellite == null)
                    bmpSatellite = CachedFiles.GetCachedBitmap(sItem.cacheFilenameSat);
                else
                {
                    CachedFiles.SaveCacheFile(sItem.cacheFilenameSat, bufSatellite);
                }
                if (bmpHybrid == null)
                    bmpHybrid = CachedFiles.GetCachedBitmap(sItem.cacheFilename);
                else
                {
                    CachedFiles.SaveCacheFile(sItem.cacheFilename, bufHybrid);
                }

                if (bmpSatellite != null && bmpHybrid != null)
                {
                    Graphics g = Graphics.FromImage(bmpSatellite);
                    g.DrawImage(bmpHybrid, 0, 0, bmpSatellite.Width, bmpSatellite.Height);
                    g.Dispose();
                    bmpHybrid.Dispose();

                    // When there is a callback, it takes ownership of the composite. Otherwise the
                    // composite is disposed here.
                    if (item.callback != null)
                        item.callback(item.X, item.Y, item.level, bmpSatellite);
                    else
                        bmpSatellite.Dispose();
                }
                else
                {
                    if (bmpSatellite != null) bmpSatellite.Dispose();
                    if (bmpHybrid != null) bmpHybrid.Dispose();
                }
            }

        }

        protected override int MapTypeId
        {
            get
            {
                return 2;
            }
        }

        protected override string GenerateCacheFilename(int x, int y, int level)
        {
            // For example, level 5, x 3 and y 7 give CacheFolder + "5" + separator + "h3_7.png".
            // CacheFolder is not overridden in this class.
            return CacheFolder + level + Path.DirectorySeparatorChar + "h" + x + "_" + y + ".png";
        }

        protected class stTileDownloadHybrid : SynoLix.MapSourcePluginWebBase.stTileDownload
        {
            /// <summary>
            /// These are the satellite-layer counterparts of the inherited cacheFilename and
            /// downloadUrl, which hold the label layer.
            /// </summary>
            public string cacheFilenameSat;
            public string downloadUrlSat;
        }

        protected override SynoLix.MapSourcePluginWebBase.stTileDownload[] GetDownsampleTileStructures(int x, int y, int level)
        {
            // Returns null for every tile, so no downsampled structures are offered for hybrid
            // tiles.
            return null;
        }

    }
}
