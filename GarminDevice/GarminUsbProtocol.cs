using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace GarminDevice
{
    /// <summary>
    /// Finds and opens Garmin USB devices. On this platform a Garmin USB device is reached through
    /// a device file; the setting GARMIN_USB_DEVICE (an environment variable: paths separated by
    /// the path separator) names the device files to use.
    /// </summary>
    internal static class UsbLink
    {
        public static string[] GetConnectedDeviceNames()
        {
            // An unset variable yields no names. Empty entries from doubled separators are
            // dropped, as are paths that are not existing files.
            string setting = Environment.GetEnvironmentVariable("GARMIN_USB_DEVICE") ?? string.Empty;
            return setting.Split(new char[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries).Where(File.Exists).ToArray();
        }

        public static FileStream Open(string name)
        {
            // A buffer size of 1 turns off the stream's own buffering, so each Read goes straight
            // to the device file and what poll reports on the handle is what Read will get.
            return new FileStream(name, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, false);
        }
    }

    /// <summary>
    /// The Garmin USB link: packets of type (1 byte, 3 reserved), id (2 bytes, 2 reserved), data size
    /// (4 bytes) and data; the session is started with the USB protocol layer's Start Session.
    /// </summary>
    internal class GarminUsbProtocol : GarminProtocol
    {
        const byte UsbProtocolLayer = 0, ApplicationLayer = 20;
        const ushort Pid_Start_Session = 5, Pid_Session_Started = 6;
        const int Timeout = 1000;

        private readonly string m_name;
        private FileStream m_stream;

        public GarminUsbProtocol(string name) : base(name)
        {
            m_name = name;
        }

        protected override bool OpenLink()
        {
            try
            {
                m_stream = UsbLink.Open(m_name);
                // Start Session carries no data. Packets other than Session Started are skipped,
                // and a timed-out Read ends the wait.
                Write(UsbProtocolLayer, Pid_Start_Session, new byte[0]);
                byte type; ushort id; byte[] data;
                while (Read(out type, out id, out data))
                    if (type == UsbProtocolLayer && id == Pid_Session_Started)
                        return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
            // Reached on timeout, end of stream or an I/O or access error. Closing leaves m_stream
            // null, so later writes and reads return false.
            CloseLink();
            return false;
        }

        protected override void CloseLink()
        {
            if (m_stream != null)
                m_stream.Close();
            m_stream = null;
        }

        protected override bool WriteLinkCommand(UInt16 command)
        {
            // BitConverter uses host byte order: on a little-endian host command 1 is sent as 01
            // 00.
            return WriteLink(PacketID.Pid_Command_Data, BitConverter.GetBytes(command));
        }

        protected override bool WriteLink(byte packetID, byte[] data)
        {
            try
            {
                return m_stream != null && Write(ApplicationLayer, packetID, data ?? new byte[0]);
            }
            catch (IOException)
            {
                return false;
            }
        }

        protected override bool ReadLink(out byte packetID, out byte[] data)
        {
            packetID = 0;
            data = new byte[0];
            byte type; ushort id;
            // Packets of the USB protocol layer are skipped. Only application-layer packets are
            // returned, and their 16-bit id is cut to its low byte.
            while (m_stream != null && Read(out type, out id, out data))
            {
                if (type == ApplicationLayer)
                {
                    packetID = (byte)id;
                    return true;
                }
            }
            // Read can leave data null when a payload times out, so it is reset and callers always
            // get an array.
            data = new byte[0];
            return false;
        }

        private bool Write(byte type, ushort id, byte[] data)
        {
            // Header is 12 bytes and the reserved bytes stay zero. Example: Start Session has id 5
            // and no data, which gives 12 bytes with type 0 in byte 0, 05 00 in bytes 4–5 and a
            // size of 0 in bytes 8–11.
            byte[] packet = new byte[12 + data.Length];
            packet[0] = type;
            BitConverter.GetBytes(id).CopyTo(packet, 4);
            BitConverter.GetBytes((UInt32)data.Length).CopyTo(packet, 8);
            data.CopyTo(packet, 12);
            m_stream.Write(packet, 0, packet.Length);
            m_stream.Flush();
            return true;
        }

        /// <summary>Reads a packet; false when none comes in time (the link is closed then).</summary>
        private bool Read(out byte type, out ushort id, out byte[] data)
        {
            type = 0;
            id = 0;
            data = new byte[0];
            byte[] header = ReadExactly(12);
            if (header == null)
                return false;
            type = header[0];
            id = BitConverter.ToUInt16(header, 4);
            // The payload length comes from bytes 8–11 of the header. A length of 0 gives an empty
            // array without a further poll.
            data = ReadExactly((int)BitConverter.ToUInt32(header, 8));
            return data != null;
        }

        [DllImport("libc")] static extern int poll(int[] fds, uint count, int timeout);

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                // wait for data (POLLIN) on the device file, as long as the link allows
                int[] fds = { (int)m_stream.SafeFileHandle.DangerousGetHandle(), 1 };
                // poll returns 0 on timeout and -1 on error. Either way the read gives up with
                // null and the bytes already read are dropped. Timeout is 1000 ms for each wait,
                // not for the whole read.
                if (poll(fds, 1, Timeout) <= 0)
                    return null;
                int n = m_stream.Read(buffer, done, count - done);
                // Read returning 0 means end of stream, which is treated like a timeout.
                if (n <= 0)
                    return null;
                done += n;
            }
            return buffer;
        }
    }
}
