#!/usr/bin/env python3
"""Writes the sample AVIMark files CLIENT.V2$ and PHRASE.V2$ in the layout the README gives:
300 clients; every third one has a cell number and every fifth a spouse's cell in PHRASE.V2$."""
import struct

FIRST = ["JOHN", "MARY", "ALEX", "SARA", "PAUL", "LINDA"]
LAST = ["SMITH", "JONES", "BROWN", "TAYLOR", "WILSON"]

phrase = bytearray(b"\0")  # offset 1 is a header byte, so no text starts there


def text(value):
    phrase.append(len(value))
    phrase.extend(value.encode("ascii"))
    return len(phrase) - len(value)  # 1-based offset of the length byte


with open("CLIENT.V2$", "wb") as clients:
    for i in range(1, 301):
        cell = text(f"404-555-{i:04d}") if i % 3 == 1 else 0
        spouse = text(f"678-555-{i:04d}") if i % 5 == 1 else 0
        clients.write(struct.pack("<20s30s3s8s12s12sii",
                                  FIRST[i % 6].encode(), f"{LAST[i % 5]} {i}".encode(),
                                  b"770", f"263-{i:04d}".encode(), f"770-263-{9000 + i}".encode(),
                                  b"" if i % 2 else f"770-263-{8000 + i}".encode(), cell, spouse))

with open("PHRASE.V2$", "wb") as phrases:
    phrases.write(phrase)
