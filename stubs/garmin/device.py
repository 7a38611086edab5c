#!/usr/bin/env python3
"""Stand-in for a Garmin GPS (a device is not rebuilt here).

A simulated device speaking the Garmin link and application protocols (L001, A010, A100/D108,
A301/D310+D301, A800/D800; it also reports the waypoint category protocol A101/D120, never asked
for): it answers the product request with its product data and protocol array, sends the
waypoints and tracks it holds, keeps those it is sent, streams PVT records for a position moving
from a start point, and turns off on command.
- Serial: a pseudo-terminal linked as a serial port name Mono lists (--serial, /dev/ttyUSB9 by
  default, made and removed here; needs root), with DLE framing, checksums and ACK/NAK.
- USB: the same device behind the Garmin USB packet framing, on a pseudo-terminal linked at --usb;
  point the UsbLink setting at it: GARMIN_USB_DEVICE=<that path>.
- Mass storage (--storage DIR): DIR/Garmin/GarminDevice.xml and DIR/Garmin/GPX/, bind-mounted on
  itself (root) so that it is listed as a drive.
With --noise N, every Nth serial packet is NAK'd as if the line had garbled it.
It stops by itself after --seconds.
"""
import argparse, math, os, pty, signal, struct, subprocess, sys, termios, threading, time, tty, queue

DLE, ETX, ACK, NAK = 0x10, 0x03, 0x06, 0x15
PID_COMMAND, PID_XFER_CMPLT, PID_RECORDS, PID_TRK_DATA, PID_WPT_DATA, PID_PVT, PID_TRK_HDR = 10, 12, 27, 34, 35, 51, 99
PID_CHANGE_BAUD, PID_BAUD_CHANGED, PID_PROTOCOLS, PID_PRODUCT_RQST, PID_PRODUCT_DATA = 48, 49, 253, 254, 255
CMD_ABORT, CMD_TRK, CMD_WPT, CMD_OFF, CMD_START_PVT, CMD_STOP_PVT = 0, 6, 7, 8, 49, 50
UART_CLOCK = 1841712  # Hz: its baud rates are this / 16 / a whole divider (115107 for 115200, 9592 for 9600)
GARMIN_EPOCH = 631065600  # 1989-12-31 00:00 UTC
SEMI = 2 ** 31 / 180.0


def semicircles(degrees):
    return int(round(degrees * SEMI))


class Device:
    def __init__(self, args):
        self.args = args
        self.lock = threading.Lock()
        start = int(time.time()) - GARMIN_EPOCH - 3600
        self.waypoints = [dict(ident='HOME', comment='start', lat=semicircles(args.lat), lon=semicircles(args.lon), alt=35.0, smbl=10, color=0xFF),
                          dict(ident='PEAK', comment='', lat=semicircles(args.lat + 0.01), lon=semicircles(args.lon + 0.02), alt=412.5, smbl=18, color=0xFF)]
        points = [dict(lat=semicircles(args.lat + i * 0.001), lon=semicircles(args.lon + i * 0.001), time=start + 60 * i, alt=100.0 + i, new=i == 3) for i in range(5)]  # the log's first point comes without the new-segment flag
        self.tracks = [dict(ident='ACTIVE LOG', color=9, dspl=True, points=points)]
        self.upload = None
        self.pvt = False
        self.off = False
        self.started = time.time()

    def product(self):
        data = struct.pack('<Hh', 421, 310) + (self.args.model + ' Software Version 3.10\x00').encode()
        protocols = [('P', 0), ('L', 1), ('A', 10), ('A', 100), ('D', 108), ('A', 101), ('D', 120), ('A', 301), ('D', 310), ('D', 301), ('A', 800), ('D', 800)]
        return [(PID_PRODUCT_DATA, data), (PID_PROTOCOLS, b''.join(struct.pack('<cH', t.encode(), n) for t, n in protocols))]

    @staticmethod
    def d108(w):
        strings = w['ident'].encode() + b'\x00' + w['comment'].encode() + b'\x00' * 5
        return struct.pack('<BBBBH18siifff2s2s', 0, w['color'], 0, 0x60, w['smbl'], bytes(6) + b'\xff' * 12, w['lat'], w['lon'],
                           w['alt'], 1e25, 1e25, b'  ', b'  ') + strings

    @staticmethod
    def from_d108(data):
        color, smbl = data[1], struct.unpack_from('<H', data, 4)[0]
        lat, lon, alt = struct.unpack_from('<iif', data, 24)
        strings = data[48:].split(b'\x00')
        return dict(ident=strings[0].decode(), comment=strings[1].decode() if len(strings) > 1 else '', lat=lat, lon=lon, alt=alt, smbl=smbl, color=color)

    def handle(self, pid, data):
        """The packets the device sends for one packet it got."""
        with self.lock:
            if pid == PID_PRODUCT_RQST:
                return self.product()
            if pid == PID_CHANGE_BAUD:
                divider = max(1, round(UART_CLOCK / 16 / struct.unpack_from('<I', data)[0]))
                return [(PID_BAUD_CHANGED, struct.pack('<I', round(UART_CLOCK / 16 / divider)))]
            if pid == PID_COMMAND:
                command = struct.unpack_from('<H', data)[0]
                if command == CMD_WPT:
                    return [(PID_RECORDS, struct.pack('<H', len(self.waypoints)))] + [(PID_WPT_DATA, self.d108(w)) for w in self.waypoints] \
                        + [(PID_XFER_CMPLT, struct.pack('<H', CMD_WPT))]
                if command == CMD_TRK:
                    packets = []
                    for t in self.tracks:
                        packets.append((PID_TRK_HDR, struct.pack('<?B', t['dspl'], t['color']) + t['ident'].encode() + b'\x00'))
                        packets += [(PID_TRK_DATA, struct.pack('<iiIff?', p['lat'], p['lon'], p['time'], p['alt'], 1e25, p['new'])) for p in t['points']]
                    return [(PID_RECORDS, struct.pack('<H', len(packets)))] + packets + [(PID_XFER_CMPLT, struct.pack('<H', CMD_TRK))]
                if command == CMD_START_PVT:
                    self.pvt = True
                    return [(PID_PVT, self.pvt_record())]
                if command == CMD_STOP_PVT:
                    self.pvt = False
                if command == CMD_OFF:
                    print('turned off', flush=True)
                    self.off = True
                return []
            # uploads from the host
            if pid == PID_RECORDS:
                self.upload = []
            elif pid in (PID_WPT_DATA, PID_TRK_HDR, PID_TRK_DATA) and self.upload is not None:
                self.upload.append((pid, data))
            elif pid == PID_XFER_CMPLT and self.upload is not None:
                self.store(self.upload)
                self.upload = None
            return []

    def store(self, packets):
        for pid, data in packets:
            if pid == PID_WPT_DATA:
                w = self.from_d108(data)
                self.waypoints = [x for x in self.waypoints if x['ident'] != w['ident']] + [w]
            elif pid == PID_TRK_HDR:
                self.tracks.append(dict(dspl=bool(data[0]), color=data[1], ident=data[2:].split(b'\x00')[0].decode(), points=[]))
            elif pid == PID_TRK_DATA and self.tracks:
                lat, lon, t, alt, depth, new = struct.unpack_from('<iiIff?', data)
                self.tracks[-1]['points'].append(dict(lat=lat, lon=lon, time=t, alt=alt, new=new))
        print('holds %d waypoints, %d tracks' % (len(self.waypoints), len(self.tracks)), flush=True)

    def pvt_record(self):
        distance = self.args.speed * (time.time() - self.started)
        lat = self.args.lat + distance / 111320.0
        lon = self.args.lon + distance / (111320.0 * math.cos(math.radians(self.args.lat)))
        return struct.pack('<ffffHdddffffhI', 120.0, 5.0, 3.0, 4.0, 3, (time.time() - GARMIN_EPOCH) % 604800,
                           math.radians(lat), math.radians(lon), 1.0, 1.0, 0.0, 47.0, 18, int((time.time() - GARMIN_EPOCH) // 86400))


class Link:
    """A pseudo-terminal linked at a path, kept raw; the device's half is the master."""
    def __init__(self, device, path):
        self.device = device
        self.master, slave = pty.openpty()
        tty.setraw(slave)
        self.slave = slave  # kept open: reads of the master don't fail while the host has the port closed
        self.path = path
        if os.path.lexists(path):
            os.remove(path)
        os.symlink(os.ttyname(slave), path)
        self.write_lock = threading.Lock()
        self.work = queue.Queue()
        threading.Thread(target=self.worker, daemon=True).start()
        threading.Thread(target=self.reader, daemon=True).start()
        threading.Thread(target=self.pvt_loop, daemon=True).start()

    def remove(self):
        if os.path.islink(self.path):
            os.remove(self.path)

    def worker(self):
        while True:
            pid, data = self.work.get()
            for answer in self.device.handle(pid, data):
                self.send(*answer)

    def pvt_loop(self):
        while True:
            time.sleep(self.device.args.interval)
            if self.device.pvt and not self.device.off:
                self.send(PID_PVT, self.device.pvt_record(), wait=False)


class SerialLink(Link):
    def __init__(self, device, path):
        self.acks = queue.Queue()
        self.received = 0
        Link.__init__(self, device, path)

    def noisy(self):
        """With --noise N, every Nth packet is taken as garbled by the line."""
        self.received += 1
        return self.device.args.noise and self.received % self.device.args.noise == 0

    @staticmethod
    def frame(pid, data):
        body = bytes([len(data)]) + data
        body += bytes([(-(pid + sum(body))) & 0xFF])
        return bytes([DLE, pid]) + body.replace(bytes([DLE]), bytes([DLE, DLE])) + bytes([DLE, ETX])

    def send(self, pid, data, wait=True):
        if self.device.off:
            return
        with self.write_lock:
            while not self.acks.empty():
                self.acks.get()
            for attempt in range(3):
                os.write(self.master, self.frame(pid, data))
                if not wait:
                    return
                try:
                    if self.acks.get(timeout=1.5) == ACK:
                        return
                except queue.Empty:
                    pass

    def reader(self):
        buffer = b''
        while True:
            buffer += os.read(self.master, 4096)
            while True:
                start = buffer.find(bytes([DLE]))
                if start < 0 or len(buffer) < start + 2:
                    break
                if buffer[start + 1] in (DLE, ETX):
                    buffer = buffer[start + 1:]
                    continue
                pid, i, body, complete = buffer[start + 1], start + 2, bytearray(), False
                while i < len(buffer):
                    if buffer[i] == DLE:
                        if i + 1 >= len(buffer):
                            break
                        if buffer[i + 1] == ETX:
                            complete = True
                            i += 2
                            break
                        i += 1
                    body.append(buffer[i])
                    i += 1
                if not complete:
                    break
                buffer = buffer[i:]
                if self.device.off:
                    continue
                good = len(body) >= 2 and body[0] == len(body) - 2 and (pid + sum(body)) & 0xFF == 0
                if pid in (ACK, NAK):
                    self.acks.put(pid if good else NAK)
                elif not good or self.noisy():
                    os.write(self.master, self.frame(NAK, bytes([pid, 0])))
                else:
                    os.write(self.master, self.frame(ACK, bytes([pid, 0])))
                    self.work.put((pid, bytes(body[1:-1])))


class UsbLink(Link):
    def send(self, pid, data, wait=True):
        if not self.device.off:
            with self.write_lock:
                os.write(self.master, struct.pack('<B3xH2xI', 20, pid, len(data)) + data)

    def reader(self):
        buffer = b''
        while True:
            buffer += os.read(self.master, 4096)
            while len(buffer) >= 12:
                kind, pid, size = struct.unpack_from('<B3xH2xI', buffer)
                if len(buffer) < 12 + size:
                    break
                data, buffer = buffer[12:12 + size], buffer[12 + size:]
                if self.device.off:
                    continue
                if kind == 0 and pid == 5:  # Start Session: drop what the last session left unread, then answer
                    termios.tcflush(self.slave, termios.TCIFLUSH)
                    with self.write_lock:
                        os.write(self.master, struct.pack('<B3xH2xII', 0, 6, 4, 0x12345678))
                elif kind == 20:
                    self.work.put((pid, data))


def storage(folder):
    os.makedirs(os.path.join(folder, 'Garmin', 'GPX'), exist_ok=True)
    with open(os.path.join(folder, 'Garmin', 'GarminDevice.xml'), 'w') as f:
        f.write('<?xml version="1.0" encoding="UTF-8"?>\n<Device xmlns="http://www.garmin.com/xmlschemas/GarminDevice/v2">'
                '<Model><PartNumber>006-B0000-00</PartNumber><SoftwareVersion>310</SoftwareVersion><Description>eTrex Stand-in</Description></Model></Device>\n')
    with open(os.path.join(folder, 'Garmin', 'GPX', 'Current.gpx'), 'w') as f:
        f.write('<?xml version="1.0"?>\n<gpx version="1.1" creator="eTrex Stand-in" xmlns="http://www.topografix.com/GPX/1/1">'
                '<wpt lat="50.1" lon="14.4"><ele>230</ele><name>CAMP</name><sym>Campground</sym></wpt>'
                '<trk><name>Walk</name><trkseg><trkpt lat="50.1" lon="14.4"><time>2024-05-01T08:00:00Z</time></trkpt>'
                '<trkpt lat="50.11" lon="14.41"><time>2024-05-01T08:10:00Z</time></trkpt></trkseg></trk></gpx>\n')
    subprocess.run(['mount', '--bind', folder, folder], check=True)


def main():
    parser = argparse.ArgumentParser(description=__doc__.split('\n')[0])
    parser.add_argument('--serial', default='/dev/ttyUSB9', help="path of the serial port link ('' for none)")
    parser.add_argument('--usb', default='', help='path of the USB device link')
    parser.add_argument('--storage', default='', help='folder to make and bind-mount as a mass storage device')
    parser.add_argument('--model', default='eTrex Stand-in', help='the model name the device reports')
    parser.add_argument('--lat', type=float, default=50.0)
    parser.add_argument('--lon', type=float, default=14.0)
    parser.add_argument('--speed', type=float, default=20.0, help='metres a second, for PVT')
    parser.add_argument('--interval', type=float, default=1.0, help='seconds between PVT records')
    parser.add_argument('--seconds', type=float, default=600, help='stop after this many seconds')
    parser.add_argument('--noise', type=int, default=0, help='NAK every Nth serial packet, as if the line garbled it')
    args = parser.parse_args()
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    device = Device(args)
    links = []
    try:
        if args.serial:
            links.append(SerialLink(device, args.serial))
        if args.usb:
            links.append(UsbLink(device, args.usb))
        if args.storage:
            storage(os.path.abspath(args.storage))
        print('Garmin stand-in: serial %s, usb %s, storage %s' % (args.serial or '-', args.usb or '-', args.storage or '-'), flush=True)
        time.sleep(args.seconds)
    finally:
        for link in links:
            link.remove()
        if args.storage:
            subprocess.run(['umount', os.path.abspath(args.storage)])


if __name__ == '__main__':
    main()
