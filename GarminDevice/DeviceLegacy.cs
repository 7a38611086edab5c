/*
 * Drives a Garmin receiver through the protocol object held in m_garmin. GetMenu builds menu items
 * whose handlers run transfers on background threads: waypoints and tracks are read from the
 * device, converted from semicircles to degrees and handed to FormMainUI, or taken from FormMainUI
 * and sent the other way. The PVT item starts a BackgroundWorker that streams live positions until
 * it is cancelled or a read fails. Setting IsActive to true runs the virtual FindDevice on a
 * second worker; subclasses override FindDevice to open m_garmin and fill m_name. m_garmin must be
 * set before GetMenu or most actions are used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using SynoLix;

namespace GarminDevice
{
    public class DeviceLegacy
    {
        /// <summary>
        /// Link to the device. It stays null until a subclass's FindDevice opens one, and GetMenu
        /// and every transfer dereference it.
        /// </summary>
        internal GarminProtocol m_garmin;
        /// <summary>
        /// Display name set by subclasses during detection, and stamped as originalFrom on every
        /// imported waypoint and track.
        /// </summary>
        protected string m_name;

        /// <summary>
        /// Worker for the live PVT loop. It is non-null from DevicePVT_Click until its completion
        /// handler disposes it and sets it back to null.
        /// </summary>
        private BackgroundWorker m_bgWorker = null;
        /// <summary>
        /// Name and symbol passed with each live fix to FormMainUI.GpsLivePosition.
        /// </summary>
        private string m_liveName = "Garmin PVT";
        private string m_liveSymbol = "Car";

        #region Device Control
        private void DeviceImportWpt_Click(object sender, EventArgs e)
        {
            // Asynchronous delegate invocation runs the import on a thread-pool thread so the menu
            // click returns at once; no callback or EndInvoke is attached.
            MethodInvoker deleg = new MethodInvoker(ReceiveWaypoints);
            deleg.BeginInvoke(null, null);
        }

        private void ReceiveWaypoints()
        {
            stWaypoint[] waypts = m_garmin.GetWaypoints();
            // A null result means nothing was read, and the main UI is not called.
            if (waypts == null)
                return;
            List<Waypoint> loadWaypoints = new List<Waypoint>();
            for (int index = 0; index < waypts.Length; index++)
            {
                Waypoint waypoint = new Waypoint();
                waypoint.name = waypts[index].ident;
                // Semicircles to degrees: 2^31 semicircles equal 180 degrees, so a raw value of
                // 0x40000000 gives 90.0 and -0x40000000 gives -90.0.
                waypoint.latitude = waypts[index].position.lat * 180.0 / 0x80000000;
                waypoint.longitude = waypts[index].position.lon * 180.0 / 0x80000000;
                waypoint.description = waypts[index].comment;
                waypoint.symbol = waypts[index].symbol;
                waypoint.elevation = waypts[index].alt;
                waypoint.originalFrom = m_name;
                waypoint.visible = true;
                // Imported items start visible and unmodified.
                waypoint.modified = false;
                loadWaypoints.Add(waypoint);
            }
            // The converted list is handed to the main UI in one call after every waypoint is
            // converted.
            FormMainUI.LoadWaypoints(loadWaypoints);
        }

        private void DeviceImportTrk_Click(object sender, EventArgs e)
        {
            MethodInvoker deleg = new MethodInvoker(ReceiveTracks);
            deleg.BeginInvoke(null, null);
        }

        private void ReceiveTracks()
        {
            List<stTrack> tracks = m_garmin.GetTracks();
            if (tracks == null)
                return;
            List<Track> loadTracks = new List<Track>();
            for (int index = 0; index < tracks.Count; index++)
            {
                Track track = new Track();
                track.name = tracks[index].ident;
                track.color = tracks[index].color;
                // Points are grouped into per-segment lists, and each list later becomes one
                // TrackSegment.
                List<List<TrackPoint>> segments = new List<List<TrackPoint>>();
                List<TrackPoint> currentPoints = new List<TrackPoint>();
                for (int pointIndex = 0; pointIndex < tracks[index].points.Count; pointIndex++)
                {
                    // A new segment starts at the first point and at every point flagged
                    // new_segment. For example, five points with the flag on point 3 give segments
                    // of 3 and 2 points. The index-0 test makes sure the first point goes into a
                    // list that was added to segments. A track with no points ends up with zero
                    // segments.
                    if (tracks[index].points[pointIndex].new_segment || pointIndex == 0)
                    {
                        currentPoints = new List<TrackPoint>();
                        segments.Add(currentPoints);
                    }
                    TrackPoint point = new TrackPoint();
                    point.latitude = tracks[index].points[pointIndex].position.lat * 180.0 / 0x80000000;
                    point.longitude = tracks[index].points[pointIndex].position.lon * 180.0 / 0x80000000;
                    point.elevation = tracks[index].points[pointIndex].alt;
                    // Device time is turned into the application's timestamp by the protocol
                    // helper. SendTracks uses the reverse overload.
                    point.timestamp = GarminProtocol.ConvertTime(tracks[index].points[pointIndex].time);
                    currentPoints.Add(point);
                }
                track.segments = new TrackSegment[segments.Count];
                for (int segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
                    track.segments[segmentIndex] = new TrackSegment(segments[segmentIndex].ToArray());
                track.originalFrom = m_name;
                track.visible = true;
                track.modified = false;
                loadTracks.Add(track);
            }
            FormMainUI.LoadTracks(loadTracks);
        }

        private void DeviceDisconnect_Click(object sender, EventArgs e)
        {
            // This only requests cancellation. The PVT loop checks for it after each ReadPVT, so
            // it stops once the current read returns.
            if (m_bgWorker != null)
                m_bgWorker.CancelAsync();
            // Clears m_isActive and raises ActiveChanged. m_garmin is left as it is.
            IsActive = false;
        }

        private void DeviceTurnOff_Click(object sender, EventArgs e)
        {
            // The power-off request is sent on the UI thread, not on a worker.
            m_garmin.TurnOff();
            IsActive = false;
        }

        private void DeviceExportWpt_Click(object sender, EventArgs e)
        {
            MethodInvoker deleg = new MethodInvoker(SendWaypoints);
            deleg.BeginInvoke(null, null);
        }

        private void SendWaypoints()
        {
            List<Waypoint> waypoints = FormMainUI.GetWaypoints();
            // With nothing to send, the device is not contacted.
            if (waypoints == null || waypoints.Count == 0)
                return;
            stWaypoint[] waypts = new stWaypoint[waypoints.Count];
            for (int index = 0; index < waypoints.Count; index++)
            {
                stWaypoint pt = new stWaypoint();
                pt.ident = waypoints[index].name;
                pt.position = new Semicircle_Type();
                // Degrees to semicircles, truncated toward zero: 90.0 gives 0x40000000, and -45.0
                // gives -0x20000000.
                pt.position.lat = (int)(waypoints[index].latitude / 180.0 * 0x80000000);
                pt.position.lon = (int)(waypoints[index].longitude / 180.0 * 0x80000000);
                pt.comment = waypoints[index].description;
                pt.symbol = waypoints[index].symbol;
                // Elevation is narrowed to float for the device record.
                pt.alt = (float)waypoints[index].elevation;
                waypts[index] = pt;
            }
            m_garmin.SetWaypoints(waypts);
        }

        private void DeviceExportTrk_Click(object sender, EventArgs e)
        {
            MethodInvoker deleg = new MethodInvoker(SendTracks);
            deleg.BeginInvoke(null, null);
        }

        private void SendTracks()
        {
            List<Track> tracks = FormMainUI.GetTracks();
            if (tracks == null || tracks.Count == 0)
                return;
            // Every track is collected first and sent to the device in a single SetTracks call.
            List<stTrack> garminTracks = new List<stTrack>();
            foreach (Track track in tracks)
            {
                stTrack sourceTrack = new stTrack();
                garminTracks.Add(sourceTrack);
                sourceTrack.visible = true;
                sourceTrack.color = track.color;
                sourceTrack.ident = track.name;
                sourceTrack.points = new List<stTrackPoint>();
                // Segments are flattened into one point list per track. The first point of each
                // segment carries new_segment, so ReceiveTracks would split the list back into the
                // same segments.
                foreach (TrackSegment segment in track.segments)
                {
                    for (int index = 0; index < segment.points.Length; index++)
                    {
                        stTrackPoint point = new stTrackPoint();
                        point.new_segment = (index == 0);
                        point.position = new Semicircle_Type();
                        point.position.lat = (int)(segment.points[index].latitude / 180.0 * 0x80000000);
                        point.position.lon = (int)(segment.points[index].longitude / 180.0 * 0x80000000);
                        point.alt = (float)segment.points[index].elevation;
                        point.time = GarminProtocol.ConvertTime(segment.points[index].timestamp);
                        sourceTrack.points.Add(point);
                    }
                }
            }
            m_garmin.SetTracks(garminTracks);
        }

        private void DevicePVT_Click(object sender, EventArgs e)
        {
            // The loop starts only if the device accepted the PVT start request.
            if (m_garmin.StartPVT())
            {
                // Any earlier loop is asked to stop; the code does not wait for it to finish.
                if (m_bgWorker != null)
                    m_bgWorker.CancelAsync();
                m_bgWorker = new BackgroundWorker();
                m_bgWorker.DoWork += new DoWorkEventHandler(m_bgWorker_DoWorkPVT);
                m_bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_bgWorker_RunWorkerCompleted);
                m_bgWorker.WorkerSupportsCancellation = true;
                m_bgWorker.RunWorkerAsync();
                // Setting true starts detection only when the plugin is not already active and no
                // detection is running.
                IsActive = true;
            }
        }
        
        /// <summary>
        /// Runs on the worker thread. Each pass blocks in ReadPVT for one fix and forwards it to
        /// the main UI. The loop ends when cancellation is requested, or at once when a read fails.
        /// StopPVT is sent either way, and e.Cancel records whether the exit came from
        /// cancellation.
        /// </summary>
        private void m_bgWorker_DoWorkPVT(object sender, DoWorkEventArgs e)
        {
            do
            {
                double lat, lon;
                if (!m_garmin.ReadPVT(out lat, out lon))
                    break;

                EarthPosition position = new EarthPosition(lat, lon);
                FormMainUI.GpsLivePosition(m_liveName, position, m_liveSymbol);
            } while (!((BackgroundWorker)sender).CancellationPending);
            m_garmin.StopPVT();

            if (((BackgroundWorker)sender).CancellationPending)
                e.Cancel = true;
            // This runs on the worker thread, so ActiveChanged handlers are called on that thread.
            IsActive = false;
        }
        /// <summary>
        /// Raised after DoWork ends. It releases the worker and reports a null position and symbol
        /// under the live name, so a new PVT click can create a fresh worker.
        /// </summary>
        void m_bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            m_bgWorker.Dispose();
            m_bgWorker = null;
            FormMainUI.GpsLivePosition(m_liveName, null, null);
        }
        #endregion

        #region Device Plugin

        /// <summary>
        /// Reports false while a device search is still running.
        /// </summary>
        public virtual bool IsEnabled
        {
            get { return m_findDeviceWorker == null || !m_findDeviceWorker.IsBusy; }
        }

        /// <summary>
        /// Created on the first activation and reused for later searches.
        /// </summary>
        BackgroundWorker m_findDeviceWorker = null;
        bool m_isActive = false;
        /// <summary>
        /// Reading returns the last detection result. Setting true starts an asynchronous
        /// FindDevice, and m_isActive changes only when that search finishes. Setting false clears
        /// the flag at once and always raises ActiveChanged.
        /// </summary>
        public bool IsActive
        {
            get { return m_isActive; }
            set
            {
                if (value)
                {
                    if (m_findDeviceWorker == null)
                    {
                        m_findDeviceWorker = new BackgroundWorker();
                        m_findDeviceWorker.DoWork += new DoWorkEventHandler(FindDevice_DoWork);
                    }
                    // The IsBusy test prevents RunWorkerAsync from throwing when a search is
                    // already running.
                    if (!m_findDeviceWorker.IsBusy && !m_isActive)
                        m_findDeviceWorker.RunWorkerAsync();
                }
                else
                {
                    m_isActive = false;
                    if (ActiveChanged != null)
                        ActiveChanged(this, null);
                }
            }
        }

        /// <summary>
        /// Runs FindDevice on the worker thread and raises ActiveChanged only when the result
        /// differs from the current state.
        /// </summary>
        void FindDevice_DoWork(object sender, DoWorkEventArgs e)
        {
            bool isActive = FindDevice();
            if (m_isActive != isActive)
            {
                m_isActive = isActive;
                if (ActiveChanged != null)
                    ActiveChanged(this, null);
            }
        }

        public event EventHandler ActiveChanged;

        /// <summary>
        /// The base class finds no device. DeviceSerial and DeviceUsb override this method.
        /// </summary>
        protected virtual bool FindDevice()
        {
            return false;
        }

        public ToolStripItem[] GetMenu()
        {
            // Nine items in a fixed order; the busy check below relies on index 6 being
            // Disconnect.
            ToolStripItem[] items = new ToolStripItem[9];

            items[0] = new ToolStripMenuItem("Import Waypoints");
            items[0].Click += new EventHandler(DeviceImportWpt_Click);
            items[1] = new ToolStripMenuItem("Import Tracks");
            items[1].Click += new EventHandler(DeviceImportTrk_Click);

            items[2] = new ToolStripSeparator();

            items[3] = new ToolStripMenuItem("Export Waypoints");
            items[3].Click += new EventHandler(DeviceExportWpt_Click);
            items[4] = new ToolStripMenuItem("Export Tracks");
            items[4].Click += new EventHandler(DeviceExportTrk_Click);

            items[5] = new ToolStripSeparator();

            items[6] = new ToolStripMenuItem("Disconnect");
            items[6].Click += new EventHandler(DeviceDisconnect_Click);
            items[7] = new ToolStripMenuItem("Turn off");
            items[7].Click += new EventHandler(DeviceTurnOff_Click);

            items[8] = new ToolStripMenuItem("PVT");
            items[8].Click += new EventHandler(DevicePVT_Click);

            // IsBusy is read only while the menu is built, so the enabled states stay fixed until
            // GetMenu is called again.
            if (m_garmin.IsBusy)
            {
                foreach (ToolStripItem item in items)
                {
                    item.Enabled = item == items[6]; // Disconnect stays: it stops PVT, which keeps the link busy
                }
            }

            return items;
        }
        #endregion
    }
}
