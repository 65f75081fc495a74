# Stand-in for the launcher's update server: serves updater.php (the JSON list of
# files under FOLDER with their CRC32) and the files themselves, on 127.0.0.1 only.
# Usage: python3 stubs/update_server.py FOLDER PORT
import functools, http.server, json, os, sys, zlib


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path != '/updater.php':
            return super().do_GET()
        files = {}
        for root, _, names in os.walk(self.directory):
            for name in names:
                path = os.path.join(root, name)
                with open(path, 'rb') as f:
                    crc = zlib.crc32(f.read())
                files[os.path.relpath(path, self.directory).replace(os.sep, '/')] = '%08x' % crc
        port = self.server.server_address[1]
        body = json.dumps({'url': 'http://127.0.0.1:%d/' % port, 'files': files}).encode()
        self.send_response(200)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == '__main__':
    folder, port = sys.argv[1], int(sys.argv[2])
    http.server.ThreadingHTTPServer(('127.0.0.1', port), functools.partial(Handler, directory=folder)).serve_forever()
