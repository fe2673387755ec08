#!/usr/bin/env python3
"""Resolume stand-in (Resolume is a host program that can't run here).

Serves GET /api/v1/composition from the JSON file named on the command line, read anew on each
request, so editing the file connects or disconnects a clip; and prints every OSC message that
arrives on its OSC port, decoded (address, type tags, values).

    python3 stubs/resolume.py stubs/composition.json [--http-port 8080] [--osc-port 7000]
"""
import argparse
import http.server
import socket
import struct
import threading


def read_string(data, pos):
    end = data.index(b'\0', pos)
    text = data[pos:end].decode('ascii', 'replace')
    return text, (end + 4) & ~3


def decode_osc(data):
    address, pos = read_string(data, 0)
    tags, pos = read_string(data, pos) if pos < len(data) else (',', pos)
    values = []
    for tag in tags[1:]:
        if tag == 'i':
            values.append(struct.unpack('>i', data[pos:pos + 4])[0]); pos += 4
        elif tag == 'f':
            values.append(round(struct.unpack('>f', data[pos:pos + 4])[0], 6)); pos += 4
        elif tag == 's':
            value, pos = read_string(data, pos); values.append(value)
        else:
            values.append('?' + tag)
    return address, tags, values


def serve_osc(port):
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind(('127.0.0.1', port))
    print(f'OSC listening on udp {port}', flush=True)
    while True:
        data, sender = sock.recvfrom(65536)
        try:
            address, tags, values = decode_osc(data)
            print(f'OSC {address} {tags} {" ".join(map(str, values))}'.rstrip(), flush=True)
        except (ValueError, struct.error):
            print(f'OSC undecodable datagram from {sender}: {data!r}', flush=True)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('composition', help='JSON file served as /api/v1/composition')
    parser.add_argument('--http-port', type=int, default=8080)
    parser.add_argument('--osc-port', type=int, default=7000)
    args = parser.parse_args()

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            if self.path.split('?')[0] != '/api/v1/composition':
                self.send_error(404)
                return
            with open(args.composition, 'rb') as f:
                body = f.read()
            self.send_response(200)
            self.send_header('Content-Type', 'application/json')
            self.send_header('Content-Length', str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def log_message(self, *_):
            pass

    threading.Thread(target=serve_osc, args=(args.osc_port,), daemon=True).start()
    server = http.server.ThreadingHTTPServer(('127.0.0.1', args.http_port), Handler)
    print(f'web API on http://127.0.0.1:{args.http_port}/api/v1/composition from {args.composition}', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
