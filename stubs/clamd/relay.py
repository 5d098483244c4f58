#!/usr/bin/env python3
"""Stand-in for the Windows clamd's TCP endpoint (127.0.0.1:3310), in front of Debian's clamd.

The product runs under Wine and names files by their Windows paths (Z:\\tmp\\x, C:\\users\\...).
This relay accepts clamd's protocol on 127.0.0.1:3310 and passes every connection to the real
clamd on its local socket. For the commands that name a path (SCAN, CONTSCAN, MULTISCAN,
ALLMATCHSCAN, in their z/n/plain forms) it maps the Wine path to the Linux file it is
(through $WINEPREFIX/dosdevices, so Z:\\tmp\\x is /tmp/x and C:\\ is the prefix's drive_c), and
writes the Windows path back into clamd's reply. Everything else (PING, VERSION, INSTREAM, ...)
passes through unchanged.
Usage: relay.py CLAMD_SOCKET [PORT]
"""
import asyncio
import os
import re
import sys

SOCKET = sys.argv[1]
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 3310
PREFIX = os.environ.get("WINEPREFIX", "")
PATH_COMMANDS = {"SCAN", "CONTSCAN", "MULTISCAN", "ALLMATCHSCAN"}


def to_linux(path):
    m = re.match(r"^([A-Za-z]):[\\/]?(.*)$", path, re.S)
    if not m:
        return path
    drive, rest = m.group(1).lower(), m.group(2).replace("\\", "/")
    root = os.path.join(PREFIX, "dosdevices", drive + ":") if PREFIX else ""
    if not (root and os.path.exists(root)):
        if drive != "z":
            return path
        root = "/"
    return os.path.realpath(os.path.join(root, rest))


async def pipe(reader, writer):
    try:
        while data := await reader.read(65536):
            writer.write(data)
            await writer.drain()
        if writer.can_write_eof():
            writer.write_eof()
    except (ConnectionError, OSError):
        pass


async def handle(reader, writer):
    upstream = None
    try:
        head = await reader.read(1)
        if not head:
            return
        term = b"\0" if head == b"z" else b"\n"
        line = head + await reader.readuntil(term)
        prefixed = head in (b"z", b"n")
        text = line[1 if prefixed else 0:-1].decode("utf-8", "surrogateescape")
        word, _, arg = text.partition(" ")
        mapped = None
        if word in PATH_COMMANDS and arg:
            mapped = to_linux(arg)
            line = (head if prefixed else b"") + f"{word} {mapped}".encode("utf-8", "surrogateescape") + term
            print(f"{word} {arg} -> {mapped}", file=sys.stderr, flush=True)
        up_reader, upstream = await asyncio.open_unix_connection(SOCKET)
        upstream.write(line)
        await upstream.drain()
        if mapped is None:
            await asyncio.gather(pipe(reader, upstream), pipe(up_reader, writer))
        else:
            reply = await up_reader.read()
            writer.write(reply.replace(mapped.encode("utf-8", "surrogateescape"),
                                       arg.encode("utf-8", "surrogateescape")))
            await writer.drain()
    except (ConnectionError, OSError, asyncio.IncompleteReadError, asyncio.LimitOverrunError) as e:
        print(f"connection ended: {e!r}", file=sys.stderr, flush=True)
    finally:
        for w in (upstream, writer):
            if w is not None:
                w.close()


async def main():
    server = await asyncio.start_server(handle, "127.0.0.1", PORT)
    print(f"relay listening on 127.0.0.1:{PORT} for clamd at {SOCKET}", file=sys.stderr, flush=True)
    async with server:
        await server.serve_forever()


asyncio.run(main())
