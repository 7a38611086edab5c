/*
 * Serial-port variant of DeviceLegacy. FindDevice tries each serial port name in turn with a
 * GarminSerialProtocol and keeps the first port whose PresenceCheck answers, switching that link
 * to high speed. Once a link exists, later checks only re-probe it and drop it if it stops
 * answering.
 */
using System;
using System.IO.Ports;
using SynoLix;

namespace GarminDevice
{
    public class DeviceSerial : DeviceLegacy, IDevicePlugin
    {
        /// <summary>
        /// Set while FindDevice runs, so a second call returns false instead of probing ports at
        /// the same time.
        /// </summary>
        bool checkingDevice = false;
        public override bool IsEnabled
        {
            get
            {
                // Enabled only when at least one serial port exists and no search is running.
                return SerialPort.GetPortNames().Length > 0 && base.IsEnabled;
            }
        }

        #region IDevicePlugin Members

        public string Name
        {
            get { return String.IsNullOrEmpty(m_name) ? "Garmin legacy serial protocol" : m_name; }
        }

        protected override bool FindDevice()
        {
            if (checkingDevice)
                return false;
            checkingDevice = true;
            try
            {
                // Cleared first so Name shows the fixed label during the probe and after a
                // failure.
                m_name = null;
                if (m_garmin == null)
                {
                    string[] portList = SerialPort.GetPortNames();
                    for (int index = 0; index < portList.Length; index++)
                    {
                        string name = portList[index];
                        // Trailing non-digit characters are stripped from each port name; for
                        // example, "COM3x" becomes "COM3".
                        while (!Char.IsNumber(name[name.Length - 1]))
                            name = name.Substring(0, name.Length - 1);
                        portList[index] = name;
                    }
                    if (portList.Length == 0)
                        return false;

                    foreach (string name in portList)
                    {
                        m_garmin = new GarminSerialProtocol(name);
                        if (m_garmin.PresenceCheck(out m_name))
                        {
                            m_name = "Garmin " + m_name;
                            ((GarminSerialProtocol)m_garmin).HighSpeedEnabled = true;
                            return true;
                        }
                        m_garmin = null;
                    }
                }
                else if (m_garmin.PresenceCheck(out m_name))
                {
                    m_name = "Garmin " + m_name;
                    return true;
                }
                // Reached when the existing link stops answering or no port responds. Clearing the
                // link makes the next check rescan every port.
                m_garmin = null;
                return false;
            }
            finally
            {
                checkingDevice = false;
            }
        }
        #endregion
    }
}
