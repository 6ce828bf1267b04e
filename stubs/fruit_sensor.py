#!/usr/bin/env python3
"""Stand-in for the fruit-expansion displacement sensor behind its USB-to-485 adapter (a device these
machines lack): a Modbus-RTU slave on a pseudo-terminal, with PORT linked to it so that the program
lists and opens it as a serial port. Written from what the program and its help text say of the device.

    python3 stubs/fruit_sensor.py PORT [MM]

MM is the displacement it measures, in mm (default 0). A number on a line of its standard input sets a
new one while it runs. Factory address 1 at 9600 bps; it answers only its own address, with a good CRC,
at its own speed (read from the pseudo-terminal's settings that the program set), once request and reply
would have crossed the line at that speed. It prints its state.
"""
import os
import pty
import select
import signal
import sys
import termios
import time
import tty

BAUD_CODES = [2400, 4800, 9600]  # 42002 = 0 / 1 / 2
SPEEDS = {termios.B2400: 2400, termios.B4800: 4800, termios.B9600: 9600}
REG_DISP, REG_ZERO, REG_ADDR, REG_BAUD, ZERO_MAGIC = 0x0000, 0x0050, 0x07D0, 0x07D1, 0xA55A


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return bytes([crc & 0xFF, crc >> 8])


def say(text):
    print(text, flush=True)


class Sensor:
    def __init__(self, mm):
        self.mm, self.zero, self.addr, self.baud = mm, 0.0, 1, 9600

    def answer(self, frame, speed):
        """The reply to one request frame, or None where the device stays silent."""
        if speed != self.baud or len(frame) < 4 or crc16(frame[:-2]) != frame[-2:] or frame[0] != self.addr:
            return None
        fc = frame[1]
        if fc not in (0x03, 0x06):
            return self.reply(bytes([fc | 0x80, 0x01]))
        if len(frame) != 8:
            return None
        reg, value = int.from_bytes(frame[2:4], "big"), int.from_bytes(frame[4:6], "big")
        if fc == 0x03:
            if reg != REG_DISP or value != 1:
                return self.reply(bytes([0x83, 0x02]))
            raw = round((self.mm - self.zero) * 100) & 0xFFFF
            return self.reply(bytes([0x03, 2]) + raw.to_bytes(2, "big"))
        if reg not in (REG_ZERO, REG_ADDR, REG_BAUD):
            return self.reply(bytes([0x86, 0x02]))
        if (reg == REG_ZERO and value != ZERO_MAGIC) or (reg == REG_ADDR and not 1 <= value <= 254) \
                or (reg == REG_BAUD and value > 2):
            return self.reply(bytes([0x86, 0x03]))
        if reg == REG_ZERO:
            self.zero = self.mm
            say("zero %.2f" % self.zero)
        elif reg == REG_ADDR:
            self.addr = value
            say("address %d" % value)
        else:
            self.baud = BAUD_CODES[value]
            say("baud %d" % self.baud)
        return frame  # the echo, sent before a new address or speed takes effect

    def reply(self, pdu):
        body = bytes([self.addr]) + pdu
        return body + crc16(body)


def main():
    port = sys.argv[1]
    sensor = Sensor(float(sys.argv[2]) if len(sys.argv) > 2 else 0.0)
    master, slave = pty.openpty()  # the slave stays open here, so the program may close and reopen it
    tty.setraw(slave)
    attrs = termios.tcgetattr(slave)
    attrs[4] = attrs[5] = termios.B9600
    termios.tcsetattr(slave, termios.TCSANOW, attrs)
    if os.path.islink(port):  # a link left by an earlier run; a real device stays untouched
        os.remove(port)
    os.symlink(os.ttyname(slave), port)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    say("ready %s -> %s, address 1, 9600 bps, %.2f mm" % (port, os.ttyname(slave), sensor.mm))
    inputs, frame = [master, 0], b""
    try:
        while True:
            # A frame ends where the line goes quiet (Modbus-RTU's silent interval).
            ready, _, _ = select.select(inputs, [], [], 0.005 if frame else None)
            if 0 in ready:
                text = os.read(0, 1024).decode()
                if not text:
                    inputs.remove(0)
                for line in text.split():
                    try:
                        sensor.mm = float(line)
                        say("displacement %.2f" % sensor.mm)
                    except ValueError:
                        say("not a number of mm: " + line)
            if master in ready:
                frame += os.read(master, 1024)
            elif frame and not ready:
                speed = SPEEDS.get(termios.tcgetattr(slave)[5])
                out = sensor.answer(frame, speed)
                if out:
                    time.sleep((len(frame) + len(out)) * 10 / speed)  # 10 bits a byte on the line
                    os.write(master, out)
                frame = b""
    finally:
        os.remove(port)


if __name__ == "__main__":
    main()
