#!/usr/bin/env python3
"""Stand-in for an NMEA 0183 GPS receiver (a device is not rebuilt here).

A TCP source on 127.0.0.1 that sends GGA and RMC sentences, with correct checksums, for a
position moving from a start point at a given speed and heading, once an interval, to each client
that connects; it stops by itself after --seconds. With --corrupt N, every Nth sentence has one
character of its position changed on the way (its checksum no longer matches), as a noisy line does.
"""
import argparse, datetime, math, socket, sys, threading, time


def checksum(body):
    value = 0
    for c in body:
        value ^= ord(c)
    return '%02X' % value


def angle(value, degree_digits, positive, negative):
    hemisphere = positive if value >= 0 else negative
    value = abs(value)
    degrees = int(value)
    return '%0*d%07.4f' % (degree_digits, degrees, (value - degrees) * 60), hemisphere


def sentences(lat, lon, when):
    la, ns = angle(lat, 2, 'N', 'S')
    lo, ew = angle(lon, 3, 'E', 'W')
    clock = when.strftime('%H%M%S') + '.00'
    gga = 'GPGGA,%s,%s,%s,%s,%s,1,08,0.9,120.0,M,46.9,M,,' % (clock, la, ns, lo, ew)
    rmc = 'GPRMC,%s,A,%s,%s,%s,%s,010.0,045.0,%s,,,A' % (clock, la, ns, lo, ew, when.strftime('%d%m%y'))
    return ['$%s*%s\r\n' % (body, checksum(body)) for body in (gga, rmc)]


def serve(client, args):
    start = time.time()
    count = 0
    try:
        while time.time() - start < args.seconds:
            distance = args.speed * (time.time() - start)
            lat = args.lat + distance * math.cos(math.radians(args.heading)) / 111320.0
            lon = args.lon + distance * math.sin(math.radians(args.heading)) / (111320.0 * math.cos(math.radians(args.lat)))
            for line in sentences(lat, lon, datetime.datetime.utcnow()):
                count += 1
                if args.corrupt and count % args.corrupt == 0:
                    comma = line.index(',', line.index(',') + 1)
                    line = line[:comma + 1] + '9' + line[comma + 2:]
                client.sendall(line.encode('ascii'))
            time.sleep(args.interval)
    except OSError:
        pass
    finally:
        client.close()


def main():
    parser = argparse.ArgumentParser(description=__doc__.split('\n')[0])
    parser.add_argument('--port', type=int, default=10110)
    parser.add_argument('--lat', type=float, default=48.8583)
    parser.add_argument('--lon', type=float, default=2.2945)
    parser.add_argument('--speed', type=float, default=10.0, help='metres a second')
    parser.add_argument('--heading', type=float, default=45.0, help='degrees from north')
    parser.add_argument('--interval', type=float, default=1.0, help='seconds between fixes')
    parser.add_argument('--seconds', type=float, default=600, help='stop after this many seconds')
    parser.add_argument('--corrupt', type=int, default=0, help='spoil every Nth sentence')
    args = parser.parse_args()
    listener = socket.socket()
    listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    listener.bind(('127.0.0.1', args.port))
    listener.listen(5)
    listener.settimeout(1)
    print('NMEA 0183 stand-in on 127.0.0.1:%d' % listener.getsockname()[1], flush=True)
    end = time.time() + args.seconds
    while time.time() < end:
        try:
            client, _ = listener.accept()
        except socket.timeout:
            continue
        threading.Thread(target=serve, args=(client, args), daemon=True).start()
    listener.close()


if __name__ == '__main__':
    main()
