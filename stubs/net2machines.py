#!/usr/bin/env python3
"""Stand-in for the Net2 machines on IQS's serial bus (the devices themselves are not here).

Opens a pseudo-terminal in raw mode, links NAME in the current folder to it and answers as
machines 1..N, one version text per argument; the first letter selects IQS's flow (P, E, D
carrier machines; L, T lifts). Frame and CRC as in src/BRIVEREL/NET2.cs.

Usage: net2machines.py NAME VERSION [VERSION ...]     e.g. net2machines.py Com2 P1.00 L1.00
"""
import os
import select
import signal
import sys
import tty

SOH, EOT = 1, 4
ACK, OK, STATUS, ID = 0x06, 0x50, 0x58, 0x5F
CARPOS_CONFIRMED, LIFTPOS_CONFIRMED = 0x48, 0x4A
CARPOS_DONE, LIFTPOS_DONE = 0x68, 0x6F


def crc(payload):
    total, weight = 0, 6
    for b in payload:
        total = (total + b * weight) % 65536
        weight = (weight + 7) % 65536
    return total


def frame(sender, receiver, number, typ, payload=b""):
    c = crc(payload)
    return bytes([SOH, sender, receiver, number, typ, len(payload) & 0xFF, len(payload) >> 8]) \
        + bytes(payload) + bytes([c & 0xFF, c >> 8, EOT])


class Machine:
    def __init__(self, address, version):
        self.address = address
        self.version = version
        self.terminals = [0] * 9  # carrier at terminal 1..8
        self.number = 0

    def send(self, out, receiver, typ, payload=b""):
        self.number = (self.number + 1) % 256
        out.append(frame(self.address, receiver, self.number, typ, payload))

    def status(self):
        data = bytearray(64)
        kind = self.version[:1]
        for t in range(1, 9):
            offset = 5 + 2 * t if kind == "P" else 45 + 2 * t if kind == "L" else 2 * (t - 1)
            data[offset] = self.terminals[t] & 0xFF
            data[offset + 1] = self.terminals[t] >> 8
        return bytes(data)

    def answer(self, sender, number, typ, p):
        out = [frame(self.address, sender, number, ACK)]
        if typ == 0x5E:  # ReqID
            text = self.version.encode("ascii")
            self.send(out, sender, ID, bytes(5) + bytes([len(text)]) + text)
        elif typ == 0x67:  # CarPos
            self.terminals[p[8]] = p[4] + 256 * p[5]
            self.send(out, sender, OK)
            self.send(out, sender, CARPOS_DONE, b"\0")
        elif typ == 0x47:  # CarPosConfirm
            self.send(out, sender, CARPOS_CONFIRMED, b"\0")
        elif typ == 0x57:  # ReqStatus
            self.send(out, sender, STATUS, self.status())
        elif typ == 0x6E:  # LiftPos
            terminal, flags = p[13], p[15 + p[14]]
            if p[8] + 256 * p[9] == 65535 - terminal:
                self.terminals[terminal] = p[4] + 256 * p[5]
            else:
                self.terminals[terminal] = 0
            self.send(out, sender, OK)
            self.send(out, sender, LIFTPOS_DONE, b"\0")
            if not flags & 0x01:
                self.send(out, sender, LIFTPOS_CONFIRMED, b"\0")
        elif typ == 0x49:  # LiftPosConfirm
            self.send(out, sender, LIFTPOS_CONFIRMED, b"\0")
        return out


def frames(buf):
    """Takes whole frames off the front of buf; bytes that start no valid frame are dropped."""
    while buf:
        if buf[0] != SOH:
            del buf[0]
            continue
        if len(buf) < 7:
            return
        length = buf[5] + 256 * buf[6]
        if len(buf) < length + 10:
            return
        payload = bytes(buf[7:7 + length])
        if buf[length + 9] != EOT or buf[length + 7] + 256 * buf[length + 8] != crc(payload):
            del buf[0]
            continue
        yield buf[1], buf[2], buf[3], buf[4], payload
        del buf[:length + 10]


def main():
    if len(sys.argv) < 3:
        sys.exit(__doc__)
    name = sys.argv[1]
    machines = {i + 1: Machine(i + 1, v) for i, v in enumerate(sys.argv[2:])}
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(name):
        os.remove(name)
    os.symlink(os.ttyname(slave), name)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    buf = bytearray()
    try:
        while True:
            select.select([master], [], [])
            buf += os.read(master, 4096)
            for sender, receiver, number, typ, payload in frames(buf):
                if typ != ACK and receiver in machines:
                    for reply in machines[receiver].answer(sender, number, typ, payload):
                        os.write(master, reply)
    finally:
        os.remove(name)


if __name__ == "__main__":
    main()
