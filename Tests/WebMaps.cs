using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using SynoLix;

namespace Tests
{
    /// <summary>The web map stand-in of stubs/, started once for the tests; its CA is trusted in this process only.</summary>
    public static class WebMaps
    {
        static readonly List<string> m_requests = new List<string>();

        static WebMaps()
        {
            WebRequest.DefaultWebProxy = new WebProxy(Launch(""));
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate.Issuer.Contains("SynoLix web map stand-in CA");
            CachedFiles.Root = Host.TempFolder();
        }

        /// <summary>Starts a stand-in with the options; returns its proxy address.</summary>
        public static string Launch(string options)
        {
            Process server = Host.StartStandIn("webmaps/server.py", "--verbose --seconds 1200 --state \"" + Host.TempFolder() + "\" " + options);
            server.ErrorDataReceived += (s, e) => { lock (m_requests) if (e.Data != null) m_requests.Add(e.Data); };
            server.BeginErrorReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { server.Kill(); } catch (InvalidOperationException) { } };
            return server.StandardOutput.ReadLine().Split(' ')[1].Substring("http_proxy=".Length);
        }

        /// <summary>Starts the stand-in (once) before a test uses a web source.</summary>
        public static void Use()
        {
        }

        /// <summary>How many requests the stand-in answered whose line holds the text.</summary>
        public static int Requests(string text)
        {
            // the stand-in's log line is read on another thread and may come after its answer
            System.Threading.Thread.Sleep(300);
            lock (m_requests)
                return m_requests.Count(r => r.Contains(text));
        }

        /// <summary>Starts the source and exports the tiles through the host as a GpsDash map; returns its image.</summary>
        public static Bitmap Export(string sourceName, int level, int x, int y, int width = 1, int height = 1)
        {
            IMapSourcePlugin source = Host.Source<IMapSourcePlugin>(sourceName);
            string mcx = Path.Combine(Host.TempFolder(), "web.mcx");
            // The end coordinates are passed as start plus size, so x 2 with width 2 gives 2 and
            // 4.
            Host.Export(sourceName, level.ToString(), x.ToString(), y.ToString(), (x + width).ToString(), (y + height).ToString(), "GpsDash map", mcx);
            // The export writes its image beside the .mcx file. The Bitmap keeps that file open
            // until it is disposed.
            return new Bitmap(Path.ChangeExtension(mcx, ".jpg"));
        }

        /// <summary>The tile download that the source makes for a tile (its URL and cache file).</summary>
        public static MapSourcePluginWebBase.stTileDownload TileStructure(IMapSourcePlugin source, int x, int y, int level)
        {
            // If the source has no such instance method, GetMethod gives null and the call throws.
            return (MapSourcePluginWebBase.stTileDownload)source.GetType().GetMethod("GenerateTileStructure", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(source, new object[] { x, y, level });
        }

        /// <summary>True when the image is not one colour: the stand-in draws a frame and a diagonal on each tile.</summary>
        public static bool IsTile(Bitmap image)
        {
            // Dividing by 8 makes channels that differ by under 8 count as equal. For example, R
            // values 200 and 205 both give 25. Blue is not compared.
            return image.GetPixel(0, 0).R / 8 != image.GetPixel(image.Width / 2, image.Height / 3).R / 8
                || image.GetPixel(0, 0).G / 8 != image.GetPixel(image.Width / 2, image.Height / 3).G / 8;
        }
    }
}
