#!/usr/bin/env python3
"""Stand-in for the YL2200 chip on its USB-UART adapter, which these machines lack.

It opens a pseudo-terminal and links its device as /dev/ttyUSB0 (or --link), so that Mono's
SerialPort.GetPortNames lists it. Like the single wire, it echoes every byte it receives, then
answers the UART datagrams at one address (--address, 0 by default): a write stores the value
and counts IFCNT, a read replies with the value held. Frames with a bad CRC or another address
are ignored. It runs until it is stopped, then removes its link.
"""
import argparse
import os
import pty
import select
import signal
import sys
import time
import tty

SYNC = 0x05
MASTER_ADDRESS = 0xFF
GSTAT, IFCNT, IOIN, MSCNT = 0x01, 0x02, 0x06, 0x6A
# The non-zero defaults of RegisterDef.CreateAll(); IOIN holds the chip version in bits 31:24.
DEFAULTS = {0x00: 0x000000C0, 0x10: 0x00061F0A, 0x11: 0x00000014, 0x6C: 0x10000053,
            0x70: 0xC10D0024, IOIN: 0x21 << 24}
MICROSTEPS_PER_SECOND = 256


def crc8(data):
    crc = 0
    for byte in data:
        for _ in range(8):
            if ((crc >> 7) ^ (byte & 1)) != 0:
                crc = ((crc << 1) ^ 0x07) & 0xFF
            else:
                crc = (crc << 1) & 0xFF
            byte >>= 1
    return crc


class Device:
    def __init__(self, address):
        self.address = address
        self.registers = dict(DEFAULTS)
        self.started = time.monotonic()

    def read(self, register):
        if register == MSCNT:
            return int((time.monotonic() - self.started) * MICROSTEPS_PER_SECOND) % 1024
        return self.registers.get(register, 0)

    def write(self, register, value):
        if register == GSTAT:
            self.registers[GSTAT] = self.registers.get(GSTAT, 0) & ~value
        else:
            self.registers[register] = value
        self.registers[IFCNT] = (self.registers.get(IFCNT, 0) + 1) & 0xFF

    def take(self, buffer):
        """Handles the frames at the start of buffer; returns the reply bytes to send."""
        replies = bytearray()
        while buffer:
            if buffer[0] != SYNC:
                del buffer[0]
                continue
            if len(buffer) < 3:
                break
            length = 8 if buffer[2] & 0x80 else 4
            if len(buffer) < length:
                break
            frame = bytes(buffer[:length])
            if crc8(frame[:-1]) != frame[-1]:
                del buffer[0]
                continue
            del buffer[:length]
            if frame[1] != self.address:
                continue
            register = frame[2] & 0x7F
            if length == 8:
                self.write(register, int.from_bytes(frame[3:7], "big"))
            else:
                reply = bytes([SYNC, MASTER_ADDRESS, register]) + self.read(register).to_bytes(4, "big")
                replies += reply + bytes([crc8(reply)])
        return bytes(replies)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--link", default="/dev/ttyUSB0")
    parser.add_argument("--address", type=int, default=0)
    options = parser.parse_args()

    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.islink(options.link):
        os.remove(options.link)
    os.symlink(os.ttyname(slave), options.link)
    signal.signal(signal.SIGTERM, lambda number, frame: sys.exit(0))
    device = Device(options.address)
    buffer = bytearray()
    try:
        while True:
            readable, _, _ = select.select([master], [], [], 0.1)
            if not readable:
                # A pause ends any partial frame, as the chip's own time-out does.
                buffer.clear()
                continue
            data = os.read(master, 256)
            os.write(master, data)
            buffer += data
            replies = device.take(buffer)
            if replies:
                os.write(master, replies)
    finally:
        os.remove(options.link)


if __name__ == "__main__":
    main()
