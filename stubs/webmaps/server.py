#!/usr/bin/env python3
"""Stand-in for the web map servers, which can't be reached from here.

A local HTTP proxy on 127.0.0.1 (HTTPS through CONNECT, with certificates signed by a CA that it
makes with openssl). Every tile URL gets a real PNG drawn from the request: its colour comes from
the host, path and query, so two tiles differ; WMS requests get the width and height they ask for.
It answers the start pages that the map sources parse (Bing tile generations, Strava version,
Geoportail layer list, Ktimatologio capabilities, the hiking.sk cookie, Google's pages).
On start it prints the environment for a run: http_proxy, https_proxy and an XDG_CONFIG_HOME
whose Mono trust store holds the CA (cert-sync --user). It stops by itself after --seconds.
Other paths are not found (404). With --captcha, Google tile requests are sent to Google's
"sorry" page, which answers 503.
"""
import argparse, hashlib, http.server, json, os, socketserver, ssl, struct, subprocess, sys, tempfile, threading, zlib
from urllib.parse import urlsplit, parse_qs

CA_NAME = 'SynoLix web map stand-in CA'
# Geoportail layers served
GEOPORTAIL_LAYERS = ['ORTHOIMAGERY.ORTHOPHOTOS', 'GEOGRAPHICALGRIDSYSTEMS.MAPS.SCAN-EXPRESS.STANDARD', 'CADASTRALPARCELS.PARCELS',
                     'GEOGRAPHICALGRIDSYSTEMS.PLANIGN', 'GEOGRAPHICALGRIDSYSTEMS.MAPS.SCAN25TOUR', 'GEOGRAPHICALGRIDSYSTEMS.MAPS.SCAN-EXPRESS.NIVEAUXGRIS',
                     'GEOGRAPHICALGRIDSYSTEMS.FRANCERASTER', 'ELEVATION.SLOPES', 'GEOGRAPHICALGRIDSYSTEMS.MAPS.SCAN50.1950',
                     'ORTHOIMAGERY.ORTHOPHOTOS.1950-1965', 'GEOGRAPHICALGRIDSYSTEMS.CASSINI', 'GEOGRAPHICALGRIDSYSTEMS.ETATMAJOR40',
                     'GEOGRAPHICALGRIDSYSTEMS.MAPS', 'World_Topo_Map', 'OPEN_STREET_MAP']
# servers whose tiles are not 256 x 256
TILE_SIZES = {'www.turistautak.hu': (410, 300)}


def png(width, height, seed, labels=False):
    """A tile: a colour from the seed, a darker frame and a diagonal, so it is a real picture of its address.
    A label tile (for drawing on another map) is transparent but for its frame and diagonal."""
    h = hashlib.sha1(seed.encode()).digest()
    fill, dark = bytes(h[0:3]) + b'\xff', bytes(c // 2 for c in h[0:3]) + b'\xff'
    if labels:
        fill = b'\x00\x00\x00\x00'
    rows = []
    for y in range(height):
        row = bytearray(fill * width)
        for x in range(width):
            if x < 2 or y < 2 or x >= width - 2 or y >= height - 2 or x == y:
                row[4 * x:4 * x + 4] = dark
        rows.append(b'\x00' + bytes(row))
    chunk = lambda t, d: struct.pack('>I', len(d)) + t + d + struct.pack('>I', zlib.crc32(t + d) & 0xffffffff)
    return (b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', width, height, 8, 6, 0, 0, 0))
            + chunk(b'IDAT', zlib.compress(b''.join(rows))) + chunk(b'IEND', b''))


class Certificates:
    def __init__(self, folder):
        self.folder = folder
        self.contexts = {}
        self.lock = threading.Lock()
        self.ca = os.path.join(folder, 'ca.crt')
        if not os.path.exists(self.ca):
            self.openssl('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', 'ca.key', '-out', 'ca.crt', '-days', '30',
                         '-subj', '/CN=' + CA_NAME, '-addext', 'basicConstraints=critical,CA:TRUE', '-addext', 'keyUsage=critical,keyCertSign,cRLSign')
            self.openssl('genrsa', '-out', 'leaf.key', '2048')

    def openssl(self, *args):
        subprocess.run(('openssl',) + args, cwd=self.folder, check=True, capture_output=True)

    def context(self, host):
        with self.lock:
            if host not in self.contexts:
                with open(os.path.join(self.folder, host + '.ext'), 'w') as ext:
                    ext.write('subjectAltName=DNS:%s\nextendedKeyUsage=serverAuth\n' % host)
                self.openssl('req', '-new', '-key', 'leaf.key', '-subj', '/CN=' + host, '-out', host + '.csr')
                self.openssl('x509', '-req', '-in', host + '.csr', '-CA', 'ca.crt', '-CAkey', 'ca.key', '-CAcreateserial',
                             '-days', '30', '-extfile', host + '.ext', '-out', host + '.crt')
                context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
                context.load_cert_chain(os.path.join(self.folder, host + '.crt'), os.path.join(self.folder, 'leaf.key'))
                self.contexts[host] = context
            return self.contexts[host]


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    tunnel_host = None

    def log_message(self, format, *args):
        if self.server.verbose:
            message = format % args
            if self.tunnel_host:
                message = message.replace(' /', ' https://%s/' % self.tunnel_host, 1)
            sys.stderr.write(message + '\n')

    def do_CONNECT(self):
        host = self.path.split(':')[0]
        self.send_response(200, 'Connection established')
        self.end_headers()
        self.wfile.flush()
        try:
            self.connection = self.server.certificates.context(host).wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError):
            self.close_connection = True
            return
        self.rfile = self.connection.makefile('rb')
        self.wfile = self.connection.makefile('wb')
        self.tunnel_host = host
        self.close_connection = False
        while not self.close_connection:
            self.handle_one_request()

    def answer(self, status, body, content_type, headers=()):
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)
        self.wfile.flush()

    def do_POST(self):
        self.rfile.read(int(self.headers.get('Content-Length', 0)))
        self.do_GET()

    def do_GET(self):
        url = urlsplit(self.path)
        host = (self.tunnel_host or url.hostname or self.headers.get('Host', '')).split(':')[0]
        path, query = url.path or '/', parse_qs(url.query)
        html = lambda text, headers=(): self.answer(200, text.encode(), 'text/html; charset=utf-8', headers)
        if host == 'www.bing.com' and path.startswith('/maps'):
            return html('<script>var config = {odmtilegeneration:567,tilegeneration:1234,};</script>')
        if host == 'www.strava.com' and path.startswith('/heatmap'):
            return html('<script>new Strava.Initializer();\nvar version = 7;\n</script>')
        if host == 'www.geoportail.gouv.fr' and path.startswith('/wp-json/'):
            layers = [{'custom_meta': {'name': name, 'protocol': 'WMTS', 'tile_matrix_set': 'PM', 'url_layer': 'https://wxs.ign.fr/stand-in/geoportail/wmts',
                                       'styles': [['normal']], 'format': 'image/png' if 'ORTHO' not in name else 'image/jpeg'}} for name in GEOPORTAIL_LAYERS]
            layers.insert(0, {'custom_meta': {'name': 'ORTHOIMAGERY.ORTHOPHOTOS', 'protocol': 'WMS'}})
            return self.answer(200, json.dumps(layers).encode(), 'application/json')
        if host == 'www.geoportail.gouv.fr':
            return html('<html><body>Geoportail</body></html>')
        if host == 'gis.ktimanet.gr' and query.get('REQUEST') == ['GetCapabilities']:
            return self.answer(200, b'<?xml version="1.0"?><WMT_MS_Capabilities version="1.1.1"><Capability><Layer><Name>KTBASEMAP</Name>'
                               b'<SRS>EPSG:4326</SRS></Layer></Capability></WMT_MS_Capabilities>', 'application/vnd.ogc.wms_xml')
        if host == 'mapy.hiking.sk' and path == '/':
            return html('<html><body>mapy.hiking.sk</body></html>', [('Set-Cookie', 'auth_new=stand-in-session; Path=/')])
        if host == 'mapy.hiking.sk' and 'auth_new=stand-in-session' not in self.headers.get('Cookie', ''):
            return self.answer(403, b'no session', 'text/plain')
        if host == 'www.google.com' and path.startswith('/sorry'):
            return self.answer(503, b'<html><body>Our systems have detected unusual traffic. <form>captcha</form></body></html>', 'text/html')
        if host == 'maps.google.com' or (host.endswith('google.com') and path in ('/', '/lochp')):
            return html('<html><head><title>Google Maps</title></head><body>Map data \u00a92024 Google</body></html>')
        google_tile = host.endswith(('google.com', 'googleapis.com')) and path.startswith(('/vt', '/kh'))
        if self.server.captcha and google_tile:
            return self.answer(302, b'', 'text/html', [('Location', 'https://www.google.com/sorry/index?continue=' + host)])
        wms = url.query.lower()
        if not (google_tile or host.endswith('.tiles.virtualearth.net') or path.lower().endswith(('.png', '.jpg', '.jpeg', '.gif', '.img')) or 'request=getmap' in wms or 'request=gettile' in wms):
            return self.answer(404, b'<html><body>Not found</body></html>', 'text/html')
        width, height = TILE_SIZES.get(host, (256, 256))
        size = lambda name, default: int(query.get(name, query.get(name.upper(), [default]))[0])
        labels = 'lyrs=h' in self.path or '12m1!1e4' in self.path
        self.answer(200, png(size('width', width), size('height', height), host + path + '?' + url.query, labels), 'image/png')


class Server(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description=__doc__.split('\n')[0])
    parser.add_argument('--port', type=int, default=0)
    parser.add_argument('--state', help='folder for the CA and the trust store (default: a new temporary folder)')
    parser.add_argument('--seconds', type=float, default=1800, help='stop after this many seconds')
    parser.add_argument('--captcha', action='store_true', help="answer Google's tile requests with its 503 'sorry' page")
    parser.add_argument('--verbose', action='store_true')
    args = parser.parse_args()
    state = args.state or tempfile.mkdtemp(prefix='synolix-webmaps-')
    os.makedirs(state, exist_ok=True)
    server = Server(('127.0.0.1', args.port), Handler)
    server.certificates = Certificates(state)
    server.captcha, server.verbose = args.captcha, args.verbose
    config = os.path.join(state, 'config')
    subprocess.run(['cert-sync', '--user', server.certificates.ca], env=dict(os.environ, XDG_CONFIG_HOME=config), capture_output=True)
    proxy = 'http://127.0.0.1:%d' % server.server_address[1]
    print('export http_proxy=%s https_proxy=%s XDG_CONFIG_HOME=%s  # CA: %s' % (proxy, proxy, config, server.certificates.ca), flush=True)
    threading.Timer(args.seconds, server.shutdown).start()
    server.serve_forever()


if __name__ == '__main__':
    main()
