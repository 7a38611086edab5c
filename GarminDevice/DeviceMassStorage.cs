/*
 * Treats a Garmin unit that appears as a drive as a device plugin. FindDrive scans ready removable
 * and fixed drives for a Garmin folder with a GarminDevice.xml whose model description can be
 * read. On the first match it records the folder in m_drivePath and the display name in m_name.
 * IsEnabled and IsActive both rerun that scan, so their results follow the drives present at each
 * call. The two menu items open file dialogs in the drive's GPX folder and pass the chosen paths
 * asynchronously to FormMainUI for loading or storing.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using SynoLix;

namespace GarminDevice
{
    public class DeviceMassStorage : IDevicePlugin
    {
        #region Device control

        /// <summary>
        /// Garmin folder of the last drive FindDrive examined, and the base for the dialogs' GPX
        /// folder. It is null until a scan reaches a removable or fixed drive. In that case
        /// Path.Combine throws inside the click handlers' try blocks, and no dialog opens.
        /// </summary>
        private string m_drivePath;
        /// <summary>
        /// These delegate types match FormMainUI.LoadWaypointsTracks and StoreWaypointsTracks so
        /// those methods can be called through BeginInvoke.
        /// </summary>
        public delegate void delegate_LoadWaypointsTracks(string[] files);
        public delegate void delegate_StoreWaypointsTracks(string filename);
        #endregion

        #region IDevicePlugin Members

        public bool IsEnabled
        {
            // Rescans every drive on each read, which also refreshes m_name and m_drivePath.
            get { return FindDrive(); }
        }

        private bool m_isActive;
        public bool IsActive
        {
            get { return m_isActive; }
            set
            {
                // Activation succeeds only if a Garmin drive is present now; deactivation always
                // succeeds.
                if (value)
                    m_isActive = FindDrive();
                else
                    m_isActive = false;
            }
        }

        public event EventHandler ActiveChanged;

        public string Name
        {
            get { return m_name; }
        }

        public ToolStripItem[] GetMenu()
        {
            ToolStripMenuItem[] items = new ToolStripMenuItem[2];
            items[0] = new ToolStripMenuItem("Import GPX");
            items[0].Click += new EventHandler(DeviceImportGpx_Click);
            items[1] = new ToolStripMenuItem("Store GPX");
            items[1].Click += new EventHandler(DeviceStoreGpx_Click);
            return items;
        }

        #endregion

        #region Support methods
        /// <summary>
        /// Default label, replaced by FindDrive once a model description is read.
        /// </summary>
        string m_name = "Garmin USB mass storage";

        private bool FindDrive()
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            for (int index = 0; index < drives.Length; index++)
            {
                // Drives that are not ready, such as an empty card reader, are skipped.
                if (!drives[index].IsReady)
                    continue;
                if ((drives[index].DriveType == DriveType.Removable) || (drives[index].DriveType == DriveType.Fixed))
                {
                    m_drivePath = Path.Combine(drives[index].RootDirectory.FullName, "Garmin");
                    if (Directory.Exists(m_drivePath))
                    {
                        XmlDocument doc = new XmlDocument();
                        // With no resolver, no external resources referenced by the XML are
                        // fetched during Load.
                        doc.XmlResolver = null;
                        // A missing file, malformed XML, or a missing Description element (which
                        // makes descriptionElement null) all end in the empty catch, and the scan
                        // moves on to the next drive.
                        try
                        {
                            doc.Load(Path.Combine(m_drivePath, "GarminDevice.xml"));
                            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                            // The prefix n is bound to the root's namespace because unprefixed
                            // XPath names match only elements with no namespace.
                            nsmgr.AddNamespace("n", doc.DocumentElement.NamespaceURI);
                            XmlElement descriptionElement = (XmlElement)doc.SelectSingleNode("/n:Device/n:Model/n:Description", nsmgr);
                            m_name = "Garmin " + descriptionElement.InnerText;
                            return true;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            return false;
        }
        #endregion

        #region Device control
        private void DeviceImportGpx_Click(object sender, EventArgs e)
        {
            // Any exception, including one from a null m_drivePath, is swallowed, and the click
            // does nothing.
            try
            {
                using (OpenFileDialog importFileDialog = new OpenFileDialog())
                {
                    importFileDialog.AddExtension = true;
                    importFileDialog.CheckPathExists = true;
                    importFileDialog.CheckFileExists = true;
                    importFileDialog.Filter = "GPS eXchange Format (*.gpx)|*.gpx";
                    importFileDialog.InitialDirectory = Path.Combine(m_drivePath, "GPX");
                    importFileDialog.Multiselect = true;
                    if (importFileDialog.ShowDialog() != DialogResult.OK)
                        return;
                    delegate_LoadWaypointsTracks importDeleg = new delegate_LoadWaypointsTracks(FormMainUI.LoadWaypointsTracks);
                    // FileNames is read before the using block disposes the dialog, so the
                    // background load gets a plain array of the selected paths.
                    importDeleg.BeginInvoke(importFileDialog.FileNames, null, null);
                }
            }
            catch (Exception)
            {
            }
        }

        private void DeviceStoreGpx_Click(object sender, EventArgs e)
        {
            try
            {
                using (SaveFileDialog exportFileDialog = new SaveFileDialog())
                {
                    exportFileDialog.AddExtension = true;
                    exportFileDialog.CheckPathExists = true;
                    exportFileDialog.Filter = "GPS eXchange Format (*.gpx)|*.gpx";
                    exportFileDialog.InitialDirectory = Path.Combine(m_drivePath, "GPX");
                    if (exportFileDialog.ShowDialog() != DialogResult.OK)
                        return;
                    delegate_StoreWaypointsTracks exportDeleg = new delegate_StoreWaypointsTracks(FormMainUI.StoreWaypointsTracks);
                    // Only the chosen path is passed; the store runs on a thread-pool thread after
                    // the dialog closes.
                    exportDeleg.BeginInvoke(exportFileDialog.FileName, null, null);
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
