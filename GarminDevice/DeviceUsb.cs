/*
 * USB variant of DeviceLegacy. FindDevice tries each name from UsbLink.GetConnectedDeviceNames
 * with a GarminUsbProtocol and keeps the first device whose PresenceCheck succeeds. While a link
 * exists, later checks only re-probe that link.
 */
using System;
using System.Windows.Forms;
using SynoLix;

namespace GarminDevice
{
    public class DeviceUsb : DeviceLegacy, IDevicePlugin
    {
        /// <summary>
        /// Guards against overlapping searches; a second call returns false while a search is
        /// running.
        /// </summary>
        bool checkingDevice = false;
        #region IDevicePlugin Members

        public string Name
        {
            get { return String.IsNullOrEmpty(m_name) ? "Garmin legacy usb protocol" : m_name; }
        }

        protected override bool FindDevice()
        {
            if (checkingDevice)
                return false;
            checkingDevice = true;
            try
            {
                m_name = null;
                if (m_garmin == null)
                {
                    string[] devices = UsbLink.GetConnectedDeviceNames();
                    if (devices.Length == 0)
                        return false;
                    foreach (string name in devices)
                    {
                        m_garmin = new GarminUsbProtocol(name);
                        if (m_garmin.PresenceCheck(out m_name))
                        {
                            m_name = "Garmin " + m_name;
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
                // A failed re-probe drops the link, so the next search enumerates USB devices
                // again.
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
