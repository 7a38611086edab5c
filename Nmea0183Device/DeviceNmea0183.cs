/*
 * Connects to a GPS receiver as the settings choose, reads its NMEA 0183 lines on a background
 * thread, checks each checksum, and turns GGA and RMC fixes into the live position shown by the
 * main UI. Setting IsActive true opens the stream and starts the reader thread. Setting it false
 * closes the stream, joins the thread unless called from it, and clears the live position. The
 * reader thread shares m_isActive, m_formStatus and the last fix values with the UI thread. An
 * open status form gets every raw line plus the parsed position, precision, satellites and time.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using SynoLix;
using Nmea0183Device.Properties;

namespace Nmea0183Device {
    /// <summary>
    /// A GPS receiver speaking NMEA 0183 on a serial port (Mode "COM", COMparams "port,baud rate")
    /// or over TCP (Mode "TCP", TCPparams "host:port"); its fixes are the live position.
    /// </summary>
    public class DeviceNmea0183 : IDevicePlugin {
        /// <summary>
        /// Closed on deactivation before the Join so the reader leaves its loop; ReadSentences
        /// catches the IOException or ObjectDisposedException this can raise.
        /// </summary>
        private Stream m_stream;
        private Thread m_reader;
        private FormStatus m_formStatus;
        private bool m_isActive;
        /// <summary>
        /// Last fix values: GGA sets all three, RMC only the position, so after an RMC the status
        /// shows precision and satellites from the latest GGA.
        /// </summary>
        private EarthPosition m_position;
        private float m_precision;
        private int m_satellites;

        public string Name {
            get { return "NMEA 0183"; }
        }

        private static string LiveName {
            // Name the live position is reported under, falling back to "NMEA 0183" when the
            // setting is empty.
            get { return string.IsNullOrEmpty(Settings.Default.Name) ? "NMEA 0183" : Settings.Default.Name; }
        }

        public bool IsEnabled {
            get {
                // Enabled only when the chosen mode has its parameters set; any other Mode value
                // counts as disabled.
                return (Settings.Default.Mode == "COM" && !string.IsNullOrEmpty(Settings.Default.COMparams))
                    || (Settings.Default.Mode == "TCP" && !string.IsNullOrEmpty(Settings.Default.TCPparams));
            }
        }

        public bool IsActive {
            get { return m_isActive; }
            set {
                // Repeated sets are ignored, so the stream is never opened twice or closed when it
                // is not open.
                if (value == m_isActive) {
                    return;
                }
                if (value) {
                    try {
                        m_stream = Connect();
                    }
                    catch (Exception ex) when (ex is IOException || ex is SocketException || ex is UnauthorizedAccessException || ex is FormatException || ex is IndexOutOfRangeException) {
                        // On failure the error is shown, IsActive stays false and no ActiveChanged
                        // is raised; FormatException and IndexOutOfRangeException come from a
                        // malformed port or baud number or a missing port part in the settings.
                        FormMainUI.MessageBox("NMEA 0183: " + ex.Message, MessageBoxIcon.Error);
                        return;
                    }
                    // Set before the thread starts, because ReadSentences loops only while it is
                    // true.
                    m_isActive = true;
                    m_reader = new Thread(ReadSentences);
                    m_reader.IsBackground = true;
                    m_reader.Start(m_stream);
                }
                else {
                    m_isActive = false;
                    m_stream.Close();
                    // When the reader thread deactivates itself after losing the device, joining
                    // would wait on itself forever.
                    if (Thread.CurrentThread != m_reader) {
                        m_reader.Join();
                    }
                    // Null clears the live position under this name.
                    FormMainUI.GpsLivePosition(LiveName, null, null);
                }
                ActiveChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler ActiveChanged;

        public ToolStripItem[] GetMenu() {
            ToolStripItem[] items = new ToolStripItem[1];
            items[0] = new ToolStripMenuItem(Languages.TranslateText("Status"));
            items[0].Click += new EventHandler(Status_Click);
            return items;
        }

        private void Status_Click(object sender, EventArgs e) {
            Form mainForm = (Form)FormMainUI.Win32Window;
            if (mainForm.InvokeRequired) {
                // A click arriving off the UI thread re-runs itself on the main form's thread.
                mainForm.Invoke(new EventHandler(Status_Click), sender, e);
                return;
            }
            // One status form at a time: a closed, disposed form is replaced, an open one is only
            // brought forward.
            if (m_formStatus == null || m_formStatus.IsDisposed) {
                m_formStatus = new FormStatus();
                m_formStatus.Show(mainForm);
            }
            m_formStatus.Activate();
        }

        private static Stream Connect() {
            if (Settings.Default.Mode == "TCP") {
                string[] hostPort = Settings.Default.TCPparams.Split(':');
                // "host:10110" splits into host and port; without a port part, hostPort[1] throws
                // IndexOutOfRangeException, which IsActive catches.
                return new TcpClient(hostPort[0], int.Parse(hostPort[1], CultureInfo.InvariantCulture)).GetStream();
            }
            string[] portBaud = Settings.Default.COMparams.Split(',');
            // "COM3,9600" opens COM3 at 9600 baud; "COM3" alone uses 4800 baud.
            SerialPort port = new SerialPort(portBaud[0], portBaud.Length > 1 ? int.Parse(portBaud[1], CultureInfo.InvariantCulture) : 4800);
            port.Open();
            return port.BaseStream;
        }

        private void ReadSentences(object stream) {
            try {
                using (StreamReader reader = new StreamReader((Stream)stream, System.Text.Encoding.ASCII)) {
                    string line;
                    while (m_isActive && (line = reader.ReadLine()) != null) {
                        // Copied to a local because the UI thread may replace the field between
                        // the null check and its use.
                        FormStatus formStatus = m_formStatus;
                        if (formStatus != null) {
                            formStatus.AddText(line);
                        }
                        string[] fields = Parse(line);
                        if (fields != null) {
                            Use(fields, formStatus);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) {
            }
            // The stream ended or failed while nobody deactivated, so the reader deactivates
            // itself, clearing the live position and raising ActiveChanged on this thread.
            if (m_isActive) {
                // the device went away
                IsActive = false;
            }
        }

        /// <summary>The fields of a sentence whose checksum is right, else null.</summary>
        private static string[] Parse(string line) {
            line = line.Trim();
            int star = line.LastIndexOf('*');
            // Requires "$" first and "*" followed by exactly two characters at the end.
            if (!line.StartsWith("$") || star < 0 || star + 3 != line.Length) {
                return null;
            }
            int checksum = 0;
            // XOR of every character between "$" and "*": a body "AB" gives 0x41 ^ 0x42 = 0x03,
            // matching "*03".
            for (int i = 1; i < star; i++) {
                checksum ^= line[i];
            }
            if (!int.TryParse(line.Substring(star + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int expected) || expected != checksum) {
                return null;
            }
            // The "$" and checksum are dropped; fields[0] is the address, like "GPGGA".
            return line.Substring(1, star - 1).Split(',');
        }

        private void Use(string[] fields, FormStatus formStatus) {
            // A five-character address like "GPGGA" loses its two-character talker, so GGA and RMC
            // from any talker match.
            string type = fields[0].Length == 5 ? fields[0].Substring(2) : fields[0];
            if (type == "GGA" && fields.Length > 8) {
                // Fix quality "0" or an empty latitude means no usable fix; nothing is reported.
                if (fields[6] == "0" || fields[2].Length == 0) {
                    return;
                }
                m_position = Position(fields[2], fields[3], fields[4], fields[5]);
                // On a failed parse TryParse writes 0 into the field.
                int.TryParse(fields[7], out m_satellites);
                float.TryParse(fields[8], NumberStyles.Float, CultureInfo.InvariantCulture, out m_precision);
            }
            else if (type == "RMC" && fields.Length > 9) {
                // Only status "A" is used; any other status is skipped.
                if (fields[2] != "A") {
                    return;
                }
                m_position = Position(fields[3], fields[4], fields[5], fields[6]);
                // Date ddmmyy plus time hhmmss with any fraction dropped, read as UTC; it goes to
                // the status form only.
                if (DateTime.TryParseExact(fields[9] + fields[1].Split('.')[0], "ddMMyyHHmmss", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime dateTime) && formStatus != null) {
                    formStatus.SetDateTime(dateTime);
                }
            }
            else {
                // Other sentence types change nothing and report nothing.
                return;
            }
            if (formStatus != null) {
                formStatus.SetPosition(m_position, m_precision, m_satellites);
            }
            FormMainUI.GpsLivePosition(LiveName, m_position, Settings.Default.Symbol);
        }

        /// <summary>ddmm.mmmm / dddmm.mmmm with their hemispheres to degrees.</summary>
        private static EarthPosition Position(string latitude, string north, string longitude, string east) {
            // The leading digits are whole degrees, the rest minutes: "4807.038" with 2 digits
            // gives 48 + 7.038 / 60 ≈ 48.1173.
            Func<string, int, double> degrees = (text, degreeDigits) =>
                int.Parse(text.Substring(0, degreeDigits), CultureInfo.InvariantCulture)
                + double.Parse(text.Substring(degreeDigits), CultureInfo.InvariantCulture) / 60;
            // "S" and "W" make the value negative; longitude uses three degree digits.
            return new EarthPosition(degrees(latitude, 2) * (north == "S" ? -1 : 1), degrees(longitude, 3) * (east == "W" ? -1 : 1));
        }
    }
}
