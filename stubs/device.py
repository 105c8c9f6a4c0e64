#!/usr/bin/env python3
"""Stand-in for the countdown display on its serial line, for tests and tries without hardware.

It opens a pseudo-terminal and links its slave end as a serial port name (/dev/ttyUSB0 unless
--port says otherwise), so that the configurator lists it and opens it like an adapter (Mono needs
stubs/ptyserial.so preloaded for that). Like the device it holds two configuration bytes; bits 7..5
of the second are the protocol code, and it listens only at that protocol's speed and parity.
Every frame it receives is printed as one line, and written to --log too. It answers "svc ..."
commands from its configuration, decodes the test frames of the three protocols and checks their
checksums, and after "svc reset" takes a firmware image through its bootloader into --image.
Run as root; the link is removed on exit.
"""
import argparse
import os
import select
import signal
import sys
import termios
import tty

# Link settings of each protocol code: speed, odd parity. A code without a protocol has no link, so
# such a device answers nothing.
LINKS = {0: (termios.B115200, False), 1: (termios.B9600, True), 2: (termios.B19200, False), 7: (termios.B9600, True)}
BOOT_LINK = (termios.B19200, False)
SPEEDS = {termios.B9600: 9600, termios.B19200: 19200, termios.B115200: 115200}
RIPAS_COMMANDS = {'w': 'red', 'g': 'green', 'x': 'off', 'h': 'manual', 'v': 'adaptive', 'd': 'dispatcher',
                  'a': 'group', 'A': 'number'}
KBM_COMMANDS = {0: 'off', 1: 'green', 2: 'red', 12: 'address'}


def negated_sum(data):
    """Two's complement of the byte sum: data plus it add to 0 modulo 256."""
    return -sum(data) & 0xFF


def ripas_crc(data):
    crc = 0
    for b in data:
        crc += b
        crc <<= 1
        crc += crc >> 8
        crc &= 0xFF
    return crc


def verdict(good):
    return 'crc ok' if good else 'crc BAD'


class Device:
    def __init__(self, args, master):
        self.args = args
        self.master = master
        self.cfg = {1: args.cfg1, 2: args.cfg2}
        self.buf = bytearray()
        self.boot = False
        self.image = bytearray()
        self.boot_addr = 0
        self.log_file = open(args.log, 'a', buffering=1) if args.log else None

    def log(self, text):
        print(text, flush=True)
        if self.log_file:
            self.log_file.write(text + '\n')

    def link(self):
        return BOOT_LINK if self.boot else LINKS.get(self.cfg[2] >> 5)

    def send(self, data):
        os.write(self.master, bytes(data))

    def receive(self, data):
        # Linux keeps PARENB clear on a pty, but the PARODD bit the program set stays.
        attrs = termios.tcgetattr(self.master)
        current = (attrs[5], bool(attrs[2] & termios.PARODD))
        if current != self.link():
            self.log('ignored %d bytes at %s %s parity' % (len(data), SPEEDS.get(current[0], current[0]),
                                                          'odd' if current[1] else 'no'))
            return
        self.buf += data
        while self.buf and (self.bootloader() if self.boot else self.frame()):
            pass

    def idle(self):
        if self.buf:
            self.log('%s, not answered: %s' % ('svc command with a bad checksum' if self.buf[:3] == b'svc'
                                               else 'incomplete frame', self.buf.hex(' ')))
            self.buf.clear()
        if self.boot:
            self.boot = False
            self.log('bootloader left after %g s of silence' % self.args.boot_timeout)

    def frame(self):
        """Takes one whole frame from the buffer; False while the frame is still incomplete."""
        b = self.buf
        if b[:3] == b'svc'[:len(b)]:
            return self.svc()
        if b[0] == ord('#'):
            end = b.find(b'\r')
            if end < 0:
                return False
            self.ripas(bytes(b[:end]))
            del b[:end + 1]
            return True
        if b[:4] == bytes([0x00, 14, 10, 29])[:len(b)]:
            if len(b) < 29:
                return False
            self.elsistar(bytes(b[:29]))
            del b[:29]
            return True
        if b[0] == 0x6E:
            if len(b) < 5:
                return False
            self.kbm(bytes(b[:5]))
            del b[:5]
            return True
        self.log('unknown byte %02x' % b[0])
        del b[:1]
        return True

    def svc(self):
        # Text, its checksum byte, CR. The checksum may itself be 13, so every CR is tried.
        b = self.buf
        for end in range(1, len(b)):
            if b[end] == 13 and b[end - 1] == negated_sum(b[:end - 1]):
                if end + 1 < len(b) and b[end + 1] == 13 and b[end] == negated_sum(b[:end]):
                    end += 1
                text = b[:end - 1].decode('ascii', 'replace')
                del b[:end + 1]
                self.command(text)
                return True
        return False

    def command(self, text):
        words = text.split()
        self.log('svc %s crc ok' % ' '.join(words[1:]))
        if len(words) >= 2 and words[1] in ('cfg1', 'cfg2'):
            n = int(words[1][3])
            if len(words) == 2:
                data = (words[1] + ' ').encode() + bytes([self.cfg[n]])
            else:
                self.cfg[n] = int(words[2]) & 0xFF
                data = bytes([self.cfg[n]])
                self.log('cfg%d = %d, protocol code %d' % (n, self.cfg[n], self.cfg[2] >> 5))
            self.send(data + bytes([negated_sum(data), 13]))
        elif words[1:] == ['reset']:
            self.boot = True
            self.boot_addr = 0
            self.log('bootloader started at 19200 no parity')

    def ripas(self, frame):
        text = frame.decode('ascii', 'replace')
        body, _, crc = text.partition('$')
        words = body[1:].split()
        good = len(crc) == 2 and all(c in '0123456789ABCDEF' for c in crc) and ripas_crc(body.encode()) == int(crc, 16)
        name = RIPAS_COMMANDS.get(words[0] if words else '', '?')
        self.log('RIPAS #%s %s group=%s number=%s values=%s %s' % (
            words[0] if words else '', name, words[1] if len(words) > 1 else '-',
            words[2] if len(words) > 2 else '-', ','.join(words[3:]) or '-', verdict(good)))

    def elsistar(self, frame):
        half = {0xA0: 0, 0xA8: 8}.get(frame[4])
        values = []
        for slot in range(8, 24):
            if frame[slot] != 255:
                colour = 'red' if slot < 16 else 'green'
                values.append('%s direction=%s seconds=%d' % (
                    colour, '?' if half is None else slot - (7 if slot < 16 else 15) + half, frame[slot]))
        self.log('ELSISTAR half=%s %s %s' % ('1-8' if half == 0 else '9-16' if half == 8 else '?',
                                             '; '.join(values) or 'no values', verdict(sum(frame[:27]) & 0xFF == frame[28])))

    def kbm(self, frame):
        cmd = frame[2] & 0x3F
        param = frame[3] << 2 | frame[2] >> 6
        self.log('KBM address=%d cmd=%d %s param=%d %s' % (frame[1], cmd, KBM_COMMANDS.get(cmd, '?'), param,
                                                           verdict(sum(frame) & 0xFF == 0)))

    def bootloader(self):
        """Takes one bootloader command from the buffer; False while it is still incomplete."""
        b = self.buf
        c = chr(b[0])
        need = {'S': 1, 'T': 2, 'e': 1, 'A': 3, 'b': 1}.get(c)
        if c == 'B':
            if len(b) < 4:
                return False
            size = b[1] << 8 | b[2]
            if len(b) < 4 + size:
                return False
            page = b[4:4 + size]
            if len(self.image) < self.boot_addr + size:
                self.image.extend(b'\xFF' * (self.boot_addr + size - len(self.image)))
            self.image[self.boot_addr:self.boot_addr + size] = page
            self.log('boot page of %d bytes at %d, type %s' % (size, self.boot_addr, chr(b[3])))
            self.boot_addr += size
            if self.args.image:
                with open(self.args.image, 'wb') as f:
                    f.write(self.image)
            del b[:4 + size]
            self.send(b'\x50')
            return True
        if need is None:
            self.log('boot: unknown byte %02x' % b[0])
            del b[:1]
            return True
        if len(b) < need:
            return False
        self.log('boot %s %s' % (c, b[1:need].hex(' ')))
        if c == 'S':
            self.send(b'BOOTLD\x50')
        elif c == 'b':
            self.send(b'Y' + self.args.page_size.to_bytes(2, 'big'))
        else:
            if c == 'e':
                self.image.clear()
            self.send(b'\x50')        # the bootloader's confirmation byte
        del b[:need]
        return True


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--port', default='/dev/ttyUSB0', help='name to link the pty slave as')
    parser.add_argument('--cfg1', type=int, default=3, help='first configuration byte')
    parser.add_argument('--cfg2', type=int, default=1, help='second configuration byte; bits 7..5 are the protocol')
    parser.add_argument('--log', help='file to append the received frames to')
    parser.add_argument('--image', help='file to save the firmware image to')
    parser.add_argument('--page-size', type=int, default=128, help='bootloader page size')
    parser.add_argument('--boot-timeout', type=float, default=3, help='seconds of silence that end the bootloader')
    args = parser.parse_args()

    master, slave = os.openpty()
    tty.setraw(slave)       # held open, so that the master never reads EIO between two programs
    if os.path.lexists(args.port):
        os.unlink(args.port)
    os.symlink(os.ttyname(slave), args.port)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    device = Device(args, master)
    device.log('device on %s (%s), cfg1=%d cfg2=%d' % (args.port, os.ttyname(slave), args.cfg1, args.cfg2))
    try:
        while True:
            ready, _, _ = select.select([master], [], [], args.boot_timeout if device.boot else 0.2)
            if ready:
                device.receive(os.read(master, 4096))
            elif device.buf or device.boot:
                device.idle()
    except KeyboardInterrupt:
        pass
    finally:
        os.unlink(args.port)


if __name__ == '__main__':
    main()
