#!/usr/bin/env python3
"""Touch Zone plugin stand-in (the real plugins run inside Resolume, which can't run here).

One instance per --zone, each with its own socket, sends "hb <zoneId> <width> <height>" four
times a second to TouchBridge's heartbeat port, and prints every "state"/"flags" message that
comes back.

    python3 stubs/touchzone.py --zone 1 --zone 2 [--width 1920] [--height 1080] [--port 7010]
"""
import argparse
import select
import socket
import time


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--zone', type=int, action='append', required=True)
    parser.add_argument('--width', type=int, default=1920)
    parser.add_argument('--height', type=int, default=1080)
    parser.add_argument('--host', default='127.0.0.1')
    parser.add_argument('--port', type=int, default=7010)
    args = parser.parse_args()

    instances = {}
    for zone in args.zone:
        sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        sock.bind(('127.0.0.1', 0))
        instances[sock] = zone
        print(f'zone {zone}: instance on udp {sock.getsockname()[1]}, {args.width}x{args.height}', flush=True)

    next_beat = 0.0
    while True:
        now = time.monotonic()
        if now >= next_beat:
            for sock, zone in instances.items():
                try:
                    sock.sendto(f'hb {zone} {args.width} {args.height}'.encode('ascii'), (args.host, args.port))
                except OSError as e:
                    print(f'zone {zone}: {e}', flush=True)
            next_beat = now + 0.25
        ready, _, _ = select.select(list(instances), [], [], max(0.0, next_beat - time.monotonic()))
        for sock in ready:
            try:
                data = sock.recv(65536)
            except OSError:
                continue  # nobody listening on the heartbeat port yet
            print(f'zone {instances[sock]}: {data.decode("ascii", "replace")}', flush=True)


if __name__ == '__main__':
    main()
