using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace GarminDevice
{
    /// <summary>
    /// The Garmin serial link: 9600 8N1, packets framed by DLE and DLE ETX with their DLE bytes
    /// doubled, a checksum, and an ACK or NAK for each packet (a NAK'd packet is sent again).
    /// </summary>
    internal class GarminSerialProtocol : GarminProtocol
    {
        /// <summary>
        /// These are the P000 values cast to bytes. DLE opens and closes every frame and is doubled
        /// inside the size, data and checksum.
        /// </summary>
        const byte DLE = (byte)P000.DLE, ETX = (byte)P000.ETX, ACK = (byte)P000.ACK, NAK = (byte)P000.NAK;
        /// <summary>
        /// Attempts caps both the resends in WriteLink and the NAK rounds in ReadLink.
        /// </summary>
        const int NormalBaudRate = 9600, HighBaudRate = 115200, Attempts = 3;

        private readonly string m_portName;
        private TtyPort m_port;
        private bool m_highSpeed;

        /// <summary>Tracks go at a higher baud rate where this is set.</summary>
        public bool HighSpeedEnabled;

        public GarminSerialProtocol(string portName) : base(portName)
        {
            m_portName = portName;
        }

        protected override bool OpenLink()
        {
            // Every session starts at 9600. A failed open leaves m_port null, so every later link
            // call returns false without touching the port.
            try
            {
                m_port = new TtyPort(m_portName, NormalBaudRate);
                return true;
            }
            catch (IOException)
            {
                m_port = null;
                return false;
            }
        }

        protected override void CloseLink()
        {
            if (m_port == null)
                return;
            // This runs before Close so the device is asked back to the normal rate while the port
            // can still carry the request.
            HighSpeed(false);
            m_port.Close();
            m_port = null;
        }

        /// <summary>Switches the link to the high baud rate and back, as the device agrees.</summary>
        protected override void HighSpeed(bool enable)
        {
            if (m_port == null || enable == m_highSpeed || (enable && !HighSpeedEnabled))
                return;
            // The port keeps its current rate until the device answers with the rate it took.
            if (!WriteLink(PacketID.Pid_Change_Baudrate, BitConverter.GetBytes((UInt32)(enable ? HighBaudRate : NormalBaudRate))))
                return;
            byte pid; byte[] data;
            if (!ReadLink(out pid, out data) || pid != PacketID.Pid_Baudrate_Changed || data.Length < 4)
                return;
            int baudRate = (int)BitConverter.ToUInt32(data, 0);
            // the device answers the rate that its clock makes: near the high rate (within 5 %) is the high rate, anything else the normal one
            baudRate = Math.Abs(baudRate - HighBaudRate) <= HighBaudRate / 20 ? HighBaudRate : NormalBaudRate;
            // HighBaudRate / 20 is 5760, so an answer from 109440 to 120960 selects 115200. Any
            // other answer, 9600 included, selects 9600.
            m_port.SetBaudRate(baudRate);
            m_highSpeed = baudRate != NormalBaudRate;
        }

        protected override bool WriteLinkCommand(UInt16 command)
        {
            // The command goes out as two bytes in host byte order.
            return WriteLink(PacketID.Pid_Command_Data, BitConverter.GetBytes(command));
        }

        /// <summary>Sends the packet until the device acknowledges it.</summary>
        protected override bool WriteLink(byte packetID, byte[] data)
        {
            if (m_port == null)
                return false;
            // Null data is sent as an empty packet with size 0.
            byte[] frame = Frame(packetID, data ?? new byte[0]);
            for (int attempt = 0; attempt < Attempts; attempt++)
            {
                try
                {
                    m_port.Write(frame, 0, frame.Length);
                    // the answer, after any data packet the device was sending meanwhile (acknowledged and dropped)
                    byte pid; byte[] answer;
                    bool good;
                    // Data packets that arrive while waiting are ACK'd but never reach the caller.
                    // A timeout here ends this attempt and resends the frame.
                    while ((good = ReadFrame(out pid, out answer)) && pid != ACK && pid != NAK)
                        Acknowledge(pid);
                    // Only an ACK whose first data byte names this packet's id counts. A NAK, a
                    // broken frame, or an ACK for another id falls through to a resend.
                    if (good && pid == ACK && answer.Length > 0 && answer[0] == packetID)
                        return true;
                }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException)
                {
                }
            }
            return false;
        }

        /// <summary>Reads the next packet; a broken one is NAK'd and read again, a good one ACK'd.</summary>
        protected override bool ReadLink(out byte packetID, out byte[] data)
        {
            packetID = 0;
            data = new byte[0];
            if (m_port == null)
                return false;
            for (int attempt = 0; attempt < Attempts; attempt++)
            {
                byte pid; byte[] received;
                try
                {
                    if (!ReadFrame(out pid, out received))
                    {
                        // ReadFrame sets pid before it can fail on the body, so the NAK names the
                        // packet to be sent again.
                        byte[] nak = Frame(NAK, new byte[] { pid, 0 });
                        m_port.Write(nak, 0, nak.Length);
                        continue;
                    }
                    Acknowledge(pid);
                }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException)
                {
                    // A timeout or I/O error gives up at once, with no NAK round.
                    return false;
                }
                packetID = pid;
                data = received;
                return true;
            }
            // Reached only after three broken frames in a row.
            return false;
        }

        private void Acknowledge(byte packetID)
        {
            byte[] ack = Frame(ACK, new byte[] { packetID, 0 });
            m_port.Write(ack, 0, ack.Length);
        }

        /// <summary>DLE, id, size, data, checksum (size, data and checksum DLE-stuffed), DLE, ETX.</summary>
        internal static byte[] Frame(byte packetID, byte[] data)
        {
            List<byte> frame = new List<byte> { DLE, packetID };
            // For id 0x0A and data {0x02, 0x00}, the sum is 0x0A + 2 + 2 + 0 = 0x0E, so the
            // checksum is 0xF2.
            byte sum = (byte)(packetID + data.Length);
            // The size is a single byte, so data must be at most 255 bytes long.
            List<byte> body = new List<byte> { (byte)data.Length };
            body.AddRange(data);
            foreach (byte b in data)
                sum += b;
            // The negated sum makes id + size + data + checksum add up to 0 mod 256, which is what
            // ReadFrame checks.
            body.Add((byte)-sum);
            // Only the body is stuffed. An id of DLE or ETX would not be found by ReadFrame's
            // start search.
            foreach (byte b in body)
            {
                frame.Add(b);
                if (b == DLE)
                    frame.Add(DLE);
            }
            frame.Add(DLE);
            frame.Add(ETX);
            return frame.ToArray();
        }

        /// <summary>Reads one frame; false when its size or checksum is wrong.</summary>
        private bool ReadFrame(out byte packetID, out byte[] data)
        {
            data = new byte[0];
            // a frame starts with DLE followed by an id that is neither DLE nor ETX
            int previous = -1, current;
            while (true)
            {
                current = m_port.ReadByte();
                if (previous == DLE && current != DLE && current != ETX)
                    break;
                previous = current;
            }
            packetID = (byte)current;
            List<byte> body = new List<byte>();
            while (true)
            {
                int b = m_port.ReadByte();
                if (b == DLE)
                {
                    int next = m_port.ReadByte();
                    if (next == ETX)
                        break;
                    // A DLE followed by anything but DLE or ETX breaks the frame. The rest of it
                    // is skipped by the next start search.
                    if (next != DLE)
                        return false;
                }
                body.Add((byte)b);
            }
            // The body is size, data and checksum, so the size byte must equal the body count less
            // 2.
            if (body.Count < 2 || body[0] != body.Count - 2)
                return false;
            byte sum = packetID;
            foreach (byte b in body)
                sum += b;
            if (sum != 0)
                return false;
            data = body.GetRange(1, body.Count - 2).ToArray();
            return true;
        }

        /// <summary>
        /// A serial port through the C library's termios (raw, 8N1), with a read timeout. Mono's
        /// SerialPort can't open a port whose modem lines can't be set, as a pseudo-terminal's.
        /// </summary>
        private class TtyPort
        {
            /// <summary>
            /// These are the Linux values of the C library flags.
            /// </summary>
            const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0, TCIFLUSH = 0, POLLIN = 1, CREAD = 0x80, CLOCAL = 0x800, CSTOPB = 0x40;
            const int ReadTimeout = 1000;

            [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
            [DllImport("libc")] static extern int close(int fd);
            [DllImport("libc", SetLastError = true)] static extern int read(int fd, byte[] buffer, IntPtr count);
            [DllImport("libc", SetLastError = true)] static extern int write(int fd, byte[] buffer, IntPtr count);
            [DllImport("libc")] static extern int poll(int[] fds, uint count, int timeout);
            [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
            [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] termios);
            [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
            [DllImport("libc")] static extern int cfsetspeed(byte[] termios, uint speed);
            [DllImport("libc")] static extern int tcflush(int fd, int queue);

            private readonly int m_fd;

            public TtyPort(string path, int baudRate)
            {
                // O_NOCTTY keeps the port from becoming the process's controlling terminal.
                m_fd = open(path, O_RDWR | O_NOCTTY);
                if (m_fd < 0)
                    throw new IOException("cannot open " + path + ": error " + Marshal.GetLastWin32Error());
                try
                {
                    SetBaudRate(baudRate);
                }
                catch (IOException)
                {
                    // The constructor throws, so nothing else will ever close this descriptor.
                    close(m_fd);
                    throw;
                }
                // This discards input received before the port was set up.
                tcflush(m_fd, TCIFLUSH);
            }

            public void SetBaudRate(int baudRate)
            {
                // termios speed codes: B9600 is 13, B115200 is 4098
                uint speed = baudRate == 115200 ? 4098u : 13u;
                // The buffer must be at least as large as the C library's termios struct, since
                // tcgetattr fills it in place.
                byte[] termios = new byte[64];
                if (tcgetattr(m_fd, termios) != 0)
                    throw new IOException("not a serial port");
                // cfmakeraw gives 8 data bits, no parity, and no echo or line editing.
                cfmakeraw(termios);
                int cflag = BitConverter.ToInt32(termios, 8);
                // CREAD enables receiving, and CLOCAL makes the port ignore the modem lines.
                // Clearing CSTOPB leaves one stop bit.
                BitConverter.GetBytes((cflag | CREAD | CLOCAL) & ~CSTOPB).CopyTo(termios, 8);
                cfsetspeed(termios, speed);
                if (tcsetattr(m_fd, TCSANOW, termios) != 0)
                    throw new IOException("cannot set the serial port");
            }

            public int ReadByte()
            {
                // The two ints stand for one pollfd: the fd, then the events with revents zero, as
                // laid out on a little-endian host.
                int[] fds = { m_fd, POLLIN };
                byte[] b = new byte[1];
                // Both 0 (timeout) and -1 (error) count as a timeout, after at most 1000 ms.
                if (poll(fds, 1, ReadTimeout) <= 0)
                    throw new TimeoutException();
                if (read(m_fd, b, (IntPtr)1) != 1)
                    throw new IOException("read failed");
                return b[0];
            }

            public void Write(byte[] data, int offset, int count)
            {
                // write always starts at index 0 of its array, so the slice is copied out first.
                byte[] part = new byte[count];
                Array.Copy(data, offset, part, 0, count);
                // A short write is an error, and the remainder is not retried.
                if (write(m_fd, part, (IntPtr)count) != count)
                    throw new IOException("write failed");
            }

            public void Close()
            {
                close(m_fd);
            }
        }
    }
}
