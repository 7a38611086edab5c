/*
 * Runs a command-line host for map and device plug-ins. Main first starts a hidden WinForms window
 * on its own STA thread, then loads the plug-ins, then dispatches to list, export or device, and
 * at the end stops that window's message loop. The plug-ins are created from the DLLs in the
 * program folder, and from the map definitions in its UserDefinedMaps folder, into shared static
 * lists. Export resolves a source and a saver by name, starts the source and turns tile pixels
 * into longitude and latitude. It then fetches each tile, waiting for asynchronous deliveries, and
 * passes the tiles to the saver.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SynoLix;

namespace Example
{
    /// <summary>
    /// The program's start: loads the plug-in DLLs beside it and drives them from the command line.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// These lists are filled only by AddPlugin; a plug-in that implements more than one of the
        /// interfaces goes into each list it matches.
        /// </summary>
        public static readonly List<IMapSourcePlugin> Sources = new List<IMapSourcePlugin>();
        public static readonly List<IMapSavePlugin> Savers = new List<IMapSavePlugin>();
        public static readonly List<IDevicePlugin> Devices = new List<IDevicePlugin>();
        /// <summary>
        /// Every created plug-in is kept here in load order, whatever interfaces it has; SetSetting
        /// searches it for plug-ins with settings.
        /// </summary>
        static readonly List<object> m_plugins = new List<object>();

        /// <summary>
        /// Returns 0 on success, 1 when export or device fails, and 2 for a usage error or an
        /// unknown command.
        /// </summary>
        public static int Main(string[] args)
        {
            // With no arguments the usage is printed before any window or plug-in is created.
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example.exe list | export <source> <level> <left> <top> <right> <bottom> <saver> <out> [--map FILE] [--set K=V]... [--offline]"
                    + " | device <device> <menu item> [--gpx IN] [--out OUT] [--wait SECONDS]");
                return 2;
            }
            // The window is started first, so it exists when plug-ins are created and when the
            // finally block posts ExitThread to it.
            StartMainWindow();
            LoadPlugins(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserDefinedMaps"));
            try
            {
                switch (args[0])
                {
                    case "list":
                        List(Console.Out);
                        return 0;
                    case "export":
                        // Skip(1) drops the command word, so Export and Device see only their own
                        // arguments and options.
                        return Export(args.Skip(1).ToArray()) ? 0 : 1;
                    case "device":
                        return Device(args.Skip(1).ToArray()) ? 0 : 1;
                }
                // An unknown command still has the plug-ins loaded and still goes through the
                // finally block that ends the UI thread.
                Console.WriteLine("unknown command " + args[0]);
                return 2;
            }
            finally
            {
                ((Form)FormMainUI.Win32Window).BeginInvoke(new MethodInvoker(Application.ExitThread));
            }
        }

        /// <summary>Makes the hidden main window on its own UI thread running a message loop.</summary>
        public static void StartMainWindow()
        {
            // A second call returns at once, so only one UI thread and window are ever made.
            if (FormMainUI.Win32Window != null)
                return;
            // The caller blocks on this event until the UI thread has set Win32Window, so the
            // window is always set when this method returns.
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                Form main = new Form();
                main.ShowInTaskbar = false;
                main.Text = "SynoLix";
                // Reading Handle forces the native window to be created without showing it, which
                // BeginInvoke needs before it can post to the window.
                IntPtr handle = main.Handle;
                FormMainUI.Win32Window = main;
                ready.Set();
                // Run without a form keeps the message loop going until ExitThread is called on
                // this thread, as Main's finally block does.
                Application.Run();
            });
            // WinForms needs a single-threaded apartment; as a background thread it cannot keep
            // the process alive after Main returns.
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            ready.WaitOne();
        }

        /// <summary>Loads every plug-in of the DLLs in the folder, and a user-defined map source of each layer of each map definition.</summary>
        public static void LoadPlugins(string folder, string userDefinedFolder)
        {
            // Only the top folder is searched, not its subfolders.
            foreach (string dll in Directory.GetFiles(folder, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(dll).GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // When some types fail to load, the ones that did load are kept and the null
                    // entries dropped.
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                catch (BadImageFormatException)
                {
                    // A file that is not a loadable assembly is skipped; any other load error
                    // propagates out of LoadPlugins.
                    continue;
                }
                foreach (Type type in types)
                {
                    // Only public, concrete classes are considered, because only they can be
                    // created through Activator.
                    if (!type.IsClass || type.IsAbstract || !type.IsPublic)
                        continue;
                    if (!typeof(IMapSourcePlugin).IsAssignableFrom(type) && !typeof(IMapSavePlugin).IsAssignableFrom(type) && !typeof(IDevicePlugin).IsAssignableFrom(type))
                        continue;
                    // A parameterless constructor gives one instance; failing that, a (string,
                    // int, int) constructor marks a user-defined source, loaded only if the folder
                    // exists; other types are skipped.
                    if (type.GetConstructor(Type.EmptyTypes) != null)
                        AddPlugin(Activator.CreateInstance(type));
                    else if (type.GetConstructor(new Type[] { typeof(string), typeof(int), typeof(int) }) != null && Directory.Exists(userDefinedFolder))
                        LoadUserDefined(type, userDefinedFolder);
                }
            }
        }

        /// <summary>
        /// Creates one instance per file index and layer index. The constructor ends a series by
        /// throwing OperationCanceledException, which Activator wraps in TargetInvocationException.
        /// For file 0 with two layers, (0,0) and (0,1) are added, (0,2) cancels and moves on to
        /// file 1, and a cancel at (1,0) ends everything. Any other exception propagates out.
        /// </summary>
        static void LoadUserDefined(Type type, string folder)
        {
            for (int file = 0; ; file++)
            {
                for (int layer = 0; ; layer++)
                {
                    try
                    {
                        AddPlugin(Activator.CreateInstance(type, folder, file, layer));
                    }
                    catch (TargetInvocationException ex) when (ex.InnerException is OperationCanceledException)
                    {
                        // A cancel at layer 0 means there is no such file, so the whole scan ends;
                        // at a later layer only that file is finished.
                        if (layer == 0)
                            return;
                        break;
                    }
                }
            }
        }

        static void AddPlugin(object plugin)
        {
            m_plugins.Add(plugin);
            if (plugin is IMapSourcePlugin)
                Sources.Add((IMapSourcePlugin)plugin);
            if (plugin is IMapSavePlugin)
                Savers.Add((IMapSavePlugin)plugin);
            if (plugin is IDevicePlugin)
                Devices.Add((IDevicePlugin)plugin);
        }

        /// <summary>
        /// Gives "Group|Name", or just Name when Group is null; for example group "Europe" and name
        /// "Topo" give "Europe|Topo". List prints this name and Export matches against it.
        /// </summary>
        public static string SourceName(IMapSourcePlugin source)
        {
            return source.Group == null ? source.Name : source.Group + "|" + source.Name;
        }

        public static void List(TextWriter output)
        {
            output.WriteLine("Map sources:");
            // Sources are split by whether they read map files; file sources also print their file
            // filter.
            foreach (IMapSourcePlugin source in Sources.Where(s => !(s is IMapFileSourcePlugin)))
                output.WriteLine("  " + SourceName(source));
            output.WriteLine("Map file sources:");
            foreach (IMapSourcePlugin source in Sources.Where(s => s is IMapFileSourcePlugin))
                output.WriteLine("  " + SourceName(source) + " (" + ((IMapFileSourcePlugin)source).FileFilter + ")");
            output.WriteLine("Map savers:");
            foreach (IMapSavePlugin saver in Savers)
                output.WriteLine("  " + saver.Name + " (." + saver.FileExtension + ")");
            output.WriteLine("Devices:");
            foreach (IDevicePlugin device in Devices)
                output.WriteLine("  " + device.Name);
        }

        /// <summary>
        /// Finds the first occurrence of name and returns the argument after it, removing both from
        /// the list so that only positional arguments remain. For ["a","--map","f.x","b"] it
        /// returns "f.x" and leaves ["a","b"]. If name is the last argument, it stays in the list
        /// and null is returned.
        /// </summary>
        static string Option(List<string> args, string name)
        {
            int index = args.IndexOf(name);
            if (index < 0 || index + 1 >= args.Count)
                return null;
            string value = args[index + 1];
            args.RemoveRange(index, 2);
            return value;
        }

        /// <summary>Sets K=V in every plug-in whose settings hold K, in the form of the value it holds.</summary>
        public static void SetSetting(string keyValue)
        {
            // Callers must pass a string containing '='; Export checks this before calling.
            int eq = keyValue.IndexOf('=');
            // The split is at the first '=', so "k=a=b" gives key "k" and value "a=b".
            string key = keyValue.Substring(0, eq), text = keyValue.Substring(eq + 1);
            foreach (MyPluginSettings plugin in m_plugins.OfType<MyPluginSettings>())
            {
                Dictionary<string, object> settings = plugin.Settings;
                if (settings == null || !settings.ContainsKey(key))
                    continue;
                // The new value takes the type of the value the plug-in already holds; a type not
                // handled below gets the text as a string.
                object old = settings[key], value = text;
                // For a string array, the text must be one of its items; the chosen item moves to
                // the front and the rest keep their order, so ["A","B","C"] with "C" gives
                // ["C","A","B"]. If the text is not an item, that plug-in is skipped.
                if (old is string[])
                {
                    if (!((string[])old).Contains(text))
                        continue;
                    List<string> items = ((string[])old).Where(s => s != text).ToList();
                    items.Insert(0, text);
                    value = items.ToArray();
                }
                else if (old is int[])
                {
                    // For an int array, a copy is made and only its first element is replaced.
                    int[] values = (int[])((int[])old).Clone();
                    values[0] = int.Parse(text, CultureInfo.InvariantCulture);
                    value = values;
                }
                else if (old is int)
                    value = int.Parse(text, CultureInfo.InvariantCulture);
                else if (old is bool)
                    value = bool.Parse(text);
                // Only the changed key is passed back, in a new dictionary, through the Settings
                // setter.
                plugin.Settings = new Dictionary<string, object> { { key, value } };
            }
        }

        /// <summary>
        /// Inverse spherical Mercator: y runs from 0 at the top to worldHeight at the bottom. y = 0
        /// gives atan(sinh(π)), about 85.05°, and y = worldHeight/2 gives 0°.
        /// </summary>
        static double MercatorLatitude(double y, double worldHeight)
        {
            return Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y / worldHeight))) * 180 / Math.PI;
        }

        /// <summary>export source level left top right bottom saver out: the tiles left..right-1, top..bottom-1 of the level.</summary>
        public static bool Export(string[] arguments)
        {
            // The arguments are copied into a list so that Option can remove options from it.
            List<string> args = arguments.ToList();
            string map = Option(args, "--map");
            // Each --set is applied in order, before the source is chosen and started; a later
            // --set of the same key overrides an earlier one.
            for (string set = Option(args, "--set"); set != null; set = Option(args, "--set"))
            {
                if (set.IndexOf('=') < 0)
                {
                    Console.WriteLine("--set needs K=V: " + set);
                    return false;
                }
                SetSetting(set);
            }
            if (args.Remove("--offline"))
                Network.Offline = true;
            // After the options are removed, exactly eight positional arguments must remain, in
            // the order shown in the message.
            if (args.Count != 8)
            {
                Console.WriteLine("export needs: <source> <level> <left> <top> <right> <bottom> <saver> <out>");
                return false;
            }
            // With --map only file sources can match the name; the first match in load order wins.
            IMapSourcePlugin source = Sources.FirstOrDefault(s => SourceName(s) == args[0] && (map == null || s is IMapFileSourcePlugin));
            IMapSavePlugin saver = Savers.FirstOrDefault(s => s.Name == args[6]);
            if (source == null || saver == null)
            {
                Console.WriteLine(source == null ? "no map source " + args[0] : "no map saver " + args[6]);
                return false;
            }
            // These use int.Parse with the current culture, so a non-numeric value throws rather
            // than returning false.
            int level = int.Parse(args[1]), left = int.Parse(args[2]), top = int.Parse(args[3]), right = int.Parse(args[4]), bottom = int.Parse(args[5]);
            // The file is checked before the source is started, so a wrong file never starts it.
            if (map != null && !((IMapFileSourcePlugin)source).IsMyFile(map))
            {
                Console.WriteLine("not a file of " + SourceName(source) + ": " + map);
                return false;
            }
            // Finish in the finally block is reached only after the start has succeeded; on a
            // failed start nothing is finished.
            bool started = map != null ? ((IMapFileSourcePlugin)source).StartWithFile(map) : source.Start();
            if (!started)
            {
                Console.WriteLine("the map source did not start");
                return false;
            }
            try
            {
                // Valid levels run from 0 to LevelNames.Length - 1.
                if (level < 0 || level >= source.LevelNames.Length)
                {
                    Console.WriteLine("the levels of " + args[0] + " are 0 to " + (source.LevelNames.Length - 1));
                    return false;
                }
                // Right and bottom are exclusive: left 10 and right 12 give width 2, which covers
                // tiles 10 and 11.
                return Export(source, level, new Rectangle(left, top, right - left, bottom - top), saver, args[7]);
            }
            finally
            {
                source.Finish();
            }
        }

        /// <summary>
        /// Writes the tiles of one level, inside the tile rectangle, to a single file of the saver.
        /// It sets the level, works out a pixel-to-degrees mapping, checks the saver's size and
        /// projection limits, and gives the saver reference points and labels. It then starts the
        /// saver and adds the tiles row by row. Returns false before Start when a limit is
        /// exceeded.
        /// </summary>
        public static bool Export(IMapSourcePlugin source, int level, Rectangle tiles, IMapSavePlugin saver, string filename)
        {
            // The level is set before TileSize is read, so the size is that of the chosen level.
            source.CurrentLevel = level;
            SynoLix.Size tileSize = source.TileSize;
            // The output size is tile count times tile size; for example 3 by 2 tiles of 256
            // pixels give 768 by 512 pixels.
            int width = tiles.Width * tileSize.Width, height = tiles.Height * tileSize.Height;
            if (width > saver.MaxWidth || height > saver.MaxHeight)
            {
                FormMainUI.MessageBox("The area of " + width + "x" + height + " pixels is larger than " + saver.Name + " allows (" + saver.MaxWidth + "x" + saver.MaxHeight + ")");
                return false;
            }

            // pixel of the level -> longitude, latitude
            Func<double, double, (double X, double Y)> toLonLat;
            stReferencePoint[] refs = source.ReferencePoints;
            // With fewer than two reference points the level is treated as a whole-world grid.
            // Longitude is linear across its width, and latitude follows Mercator down its height.
            // With countX 4 and 256-pixel tiles, the world is 1024 pixels wide and px 512 maps to
            // longitude 0.
            if (refs == null || refs.Length < 2)
            {
                source.GetProjectionTilesCount(out int countX, out int countY, out bool fullGlobe);
                double worldWidth = countX * (double)tileSize.Width, worldHeight = countY * (double)tileSize.Height;
                toLonLat = (px, py) => (px / worldWidth * 360 - 180, MercatorLatitude(py, worldHeight));
            }
            else
            {
                // linear between two reference points, in Mercator's y where the map is in Mercator
                bool mercator = string.Equals(source.MapProjection, "Mercator", StringComparison.OrdinalIgnoreCase);
                // For Mercator maps, toY turns latitude into Mercator's y, ln(tan(π/4 + lat/2)),
                // and toLat turns it back; for any other projection both return their input.
                Func<double, double> toY = lat => mercator ? Math.Log(Math.Tan(Math.PI / 4 + lat * Math.PI / 360)) : lat;
                Func<double, double> toLat = y => mercator ? Math.Atan(Math.Sinh(y)) * 180 / Math.PI : y;
                stReferencePoint a = refs[0];
                // The second point is the first later one that differs from the first in both x
                // and y, so neither division below has a zero denominator.
                stReferencePoint b = refs.Skip(1).FirstOrDefault(r => r.x != a.x && r.y != a.y);
                // Longitude is interpolated linearly in x, and latitude linearly in y in toY's
                // space. With a.x 0 at 10°, b.x 100 at 20°, px 50 gives 15°.
                toLonLat = (px, py) => (a.longitude + (px - a.x) * (b.longitude - a.longitude) / (b.x - a.x),
                    toLat(toY(a.latitude) + (py - a.y) * (toY(b.latitude) - toY(a.latitude)) / (b.y - a.y)));
            }
            // Builds a reference point whose pixel is relative to the export area's top-left
            // corner, with the corner's longitude and latitude.
            Func<double, double, stReferencePoint> corner = (px, py) =>
            {
                var p = toLonLat(px, py);
                return new stReferencePoint { x = (int)px - tiles.Left * tileSize.Width, y = (int)py - tiles.Top * tileSize.Height, longitude = p.X, latitude = p.Y };
            };
            // The saver gets the area's top-left corner at pixel (0,0) and its bottom-right corner
            // at (width, height).
            saver.ReferencePoints = new stReferencePoint[] {
                corner(tiles.Left * tileSize.Width, tiles.Top * tileSize.Height),
                corner(tiles.Right * tileSize.Width, tiles.Bottom * tileSize.Height) };
            saver.TileSize = tileSize;
            saver.PrepareValues(new Dictionary<string, string> {
                { "Source", "Map source: " + SourceName(source) },
                { "Copyright", "Copyright: " + source.Copyright },
                { "Level", "Level: " + source.LevelNames[level] } });
            // The projection is checked before Start, so a saver that refuses the projection never
            // opens the output file.
            if (!saver.CheckAllowedProjections(new string[] { source.MapProjection }))
            {
                Console.WriteLine(saver.Name + " can't save a map in the " + source.MapProjection + " projection");
                return false;
            }
            if (!saver.Start(filename, width, height, new string[] { source.MapProjection, source.ProjectionParameters, source.MapDatum }))
                return false;

            // Tiles that the source delivers later through the callback are stored here by tile
            // coordinates. Writers and GetTile's waits share this dictionary's lock, and PulseAll
            // wakes any waiting reader.
            Dictionary<Point, Bitmap> arrived = new Dictionary<Point, Bitmap>();
            delegateTileDownloaded callback = (x, y, l, bmp) =>
            {
                lock (arrived)
                {
                    arrived[new Point(x, y)] = bmp;
                    Monitor.PulseAll(arrived);
                }
            };
            // Tiles go row by row, left to right; a tile that is unavailable is reported and
            // skipped, so its place in the output gets no tile.
            for (int y = tiles.Top; y < tiles.Bottom; y++)
            {
                for (int x = tiles.Left; x < tiles.Right; x++)
                {
                    Bitmap bmp = GetTile(source, x, y, level, callback, arrived);
                    if (bmp == null)
                    {
                        Console.WriteLine("tile " + x + "," + y + " not available");
                        continue;
                    }
                    // These are the tile's north-west and south-east corners in degrees; in the
                    // whole-world grid latitude falls as y grows, so the rectangle's height comes
                    // out negative.
                    var nw = toLonLat(x * tileSize.Width, y * tileSize.Height);
                    var se = toLonLat((x + 1) * tileSize.Width, (y + 1) * tileSize.Height);
                    // the savers read 24-bit RGB tiles
                    Bitmap rgb = new Bitmap(bmp.Width, bmp.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    using (Graphics g = Graphics.FromImage(rgb))
                        g.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    // The tile's place is given in output pixels, relative to the area's top-left
                    // corner.
                    saver.AddMapTile(new Point((x - tiles.Left) * tileSize.Width, (y - tiles.Top) * tileSize.Height), rgb,
                        new RectangleD(nw.X, nw.Y, se.X - nw.X, se.Y - nw.Y));
                }
            }
            saver.Finish();
            Console.WriteLine("saved " + filename);
            return true;
        }

        /// <summary>The tile at once, or, where the source gets it on a background thread, when its callback brings it.</summary>
        static Bitmap GetTile(IMapSourcePlugin source, int x, int y, int level, delegateTileDownloaded callback, Dictionary<Point, Bitmap> arrived)
        {
            // Each tile has its own 60-second deadline, covering both the retries and the wait for
            // the callback.
            DateTime timeout = DateTime.Now.AddSeconds(60);
            Point key = new Point(x, y);
            while (DateTime.Now < timeout)
            {
                Bitmap bmp;
                try
                {
                    bmp = source.GetTileBitmap(x, y, level, callback);
                }
                catch (NullReferenceException)
                {
                    // the source is still preparing its map
                    Thread.Sleep(100);
                    continue;
                }
                // Offline, a null result is final: the tile counts as unavailable without waiting
                // for the callback.
                if (bmp != null || Network.Offline)
                    return bmp;
                lock (arrived)
                {
                    // Waits in steps of at most one second, rechecking for the key and the
                    // deadline after each pulse or timeout; the inner loop ends only once the tile
                    // has arrived or the deadline has passed.
                    while (!arrived.ContainsKey(key) && DateTime.Now < timeout)
                        Monitor.Wait(arrived, 1000);
                    if (arrived.TryGetValue(key, out bmp))
                        return bmp;
                }
            }
            // Reached when the deadline passes, whether during the retries on
            // NullReferenceException or while waiting for the callback.
            return null;
        }

        /// <summary>device name item: activates the device, clicks the item of its menu, waits, stores the host's lists.</summary>
        public static bool Device(string[] arguments)
        {
            // Options are removed first; --wait defaults to 5 seconds and goes through int.Parse,
            // so a non-numeric value throws.
            List<string> args = arguments.ToList();
            string gpx = Option(args, "--gpx"), output = Option(args, "--out");
            int wait = int.Parse(Option(args, "--wait") ?? "5");
            if (args.Count != 2)
            {
                Console.WriteLine("device needs: <device> <menu item>");
                return false;
            }
            // The GPX file is loaded into the host before the device is looked up, so the menu
            // action can work on it.
            if (gpx != null)
                FormMainUI.LoadWaypointsTracks(new string[] { gpx });
            IDevicePlugin device = Devices.FirstOrDefault(d => d.Name == args[0]);
            if (device == null)
            {
                Console.WriteLine("no device " + args[0]);
                return false;
            }
            if (!device.IsEnabled)
            {
                Console.WriteLine("device " + args[0] + " can't be used now");
                return false;
            }
            // The handler is attached before IsActive is set, so a change signalled while the
            // setter runs is not missed; if the device is not active at once, the wait is at most
            // 30 seconds.
            ManualResetEvent changed = new ManualResetEvent(false);
            device.ActiveChanged += (s, e) => changed.Set();
            device.IsActive = true;
            if (!device.IsActive)
                changed.WaitOne(30000);
            if (!device.IsActive)
            {
                Console.WriteLine("device " + args[0] + " not found");
                return false;
            }
            Console.WriteLine("device: " + device.Name);
            // Only the items that GetMenu returns are searched, and their text must match exactly,
            // with case.
            ToolStripItem item = device.GetMenu().FirstOrDefault(i => i.Text == args[1]);
            if (item == null)
            {
                Console.WriteLine("no menu item " + args[1]);
                device.IsActive = false;
                return false;
            }
            item.PerformClick();
            // The click has no completion signal here, so a fixed wait of --wait seconds gives the
            // device time before the lists are stored.
            Thread.Sleep(wait * 1000);
            if (output != null)
                FormMainUI.StoreWaypointsTracks(output);
            // The device is deactivated on success and when the menu item is missing; the earlier
            // failure returns do not change it.
            device.IsActive = false;
            return true;
        }
    }
}
