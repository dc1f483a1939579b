#!/usr/bin/env python3
"""A stand-in for the management server's DNS echo, on UDP 127.0.0.1:53 (or the given port).

It answers an A query with the address that the query came from, which the device takes as its
public address; any other query gets a reply with no records. It prints its port once it listens.
"""
import socket
import struct
import sys

sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.bind(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 53))
print(sock.getsockname()[1], flush=True)
while True:
    query, client = sock.recvfrom(512)
    ident, flags = struct.unpack(">HH", query[:4])
    end = 12
    while query[end]:
        end += query[end] + 1
    question = query[12:end + 5]
    qtype = struct.unpack(">H", query[end + 1:end + 3])[0]
    answer = b""
    if qtype == 1:
        answer = b"\xc0\x0c" + struct.pack(">HHIH", 1, 1, 0, 4) + socket.inet_aton(client[0])
    header = struct.pack(">HHHHHH", ident, 0x8080 | (flags & 0x0100), 1, 1 if answer else 0, 0, 0)
    sock.sendto(header + question + answer, client)
