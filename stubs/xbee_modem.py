#!/usr/bin/env python3
"""Stand-in for the XBee radio modem (API mode) and the devices behind it, on a Linux pty.

The receiver opens the pty (a link to it is made at --link, /tmp/ttyXBEE by default) as its modem serial port.
Every frame the receiver writes is printed, and answered as an XBee would:
  0x08 local AT command   -> 0x88 with the modem's serial for SL (--sl), 0013A200 for SH
  0x10 transmit request   -> 0x8B transmit status (delivered; not delivered to a silent address)
  0x17 remote AT command  -> 0x97 from that address for that command (a query returns the last value set);
                             a silent address does not answer
Frames of the devices are given on the control port (127.0.0.1:--control, one command a line):
  event <MAC> <account> <q> <event> <partition> <zone>   a Contact-ID alarm (0x90) with its check digit
  rx <MAC> <hex>                                         a 0x90 frame from MAC with that RF data
  api <hex>                                              any API frame: its data from the frame type on
  silent <MAC> | answer <MAC>                            that address stops / starts answering
    python3 stubs/xbee_modem.py [--link /tmp/ttyXBEE] [--sl 40A1B2C3] [--control 9701]
"""
import argparse, os, pty, socketserver, sys, threading, time, tty

NAMES = {0x08: 'AT', 0x10: 'TX', 0x17: 'REMOTE AT', 0x88: 'AT RESPONSE', 0x8B: 'TX STATUS', 0x90: 'RX', 0x97: 'REMOTE AT RESPONSE'}


def frame(data):
    return bytes([0x7E, len(data) >> 8, len(data) & 0xFF]) + data + bytes([0xFF - (sum(data) & 0xFF)])


def contact_id(account, q, event, partition, zone):
    """The 9 bytes of a Contact-ID message: digits as nibbles (0 is A), message type 18, check digit, 0x20."""
    digits = account + '18' + q + event + partition + zone
    nibbles = [10 if d == '0' else int(d, 16) for d in digits]
    check = 15 - sum(nibbles) % 15
    nibbles.append(check)
    return bytes(nibbles[i] << 4 | nibbles[i + 1] for i in range(0, 16, 2)) + b'\x20'


class Modem:
    def __init__(self, serial):
        self.serial = bytes.fromhex(serial)
        self.silent = set()
        self.params = {}  # (mac, command) -> value set by a remote AT command
        self.master, slave = pty.openpty()
        tty.setraw(self.master)
        self.slave_name = os.ttyname(slave)
        self.lock = threading.Lock()

    def send(self, data, why):
        out = frame(data)
        print('%s -> %s %s: %s' % (time.strftime('%H:%M:%S'), NAMES.get(data[0], hex(data[0])), why, out.hex(' ').upper()), flush=True)
        with self.lock:
            os.write(self.master, out)

    def device_frame(self, mac, rf_data, options=0x01):
        self.send(bytes([0x90, 0x00, 0x13, 0xA2, 0x00]) + bytes.fromhex(mac) + bytes([0xFF, 0xFE, options]) + rf_data, 'from ' + mac)

    def received(self, data):
        kind, fid = data[0], data[1] if len(data) > 1 else 0
        if kind == 0x08:
            command = data[2:4]
            value = self.serial if command.upper() == b'SL' else bytes.fromhex('0013A200') if command.upper() == b'SH' else b''
            self.send(bytes([0x88, fid]) + command + b'\x00' + value, 'modem')
        elif kind == 0x10:
            mac = data[6:10].hex().upper()
            self.send(bytes([0x8B, fid, 0xFF, 0xFE, 0x00, 0x21 if mac in self.silent else 0x00, 0x00]), 'to ' + mac)
        elif kind == 0x17:
            mac = data[6:10].hex().upper()
            command, parameter = data[13:15], data[15:]
            if mac in self.silent:
                print('   (%s is silent)' % mac, flush=True)
                return
            if parameter:
                self.params[(mac, command)] = parameter
            value = b'' if parameter else self.params.get((mac, command), bytes.fromhex(mac) if command.upper() == b'SL' else b'\x00')
            self.send(bytes([0x97, fid]) + data[2:10] + bytes([0xFF, 0xFE]) + command + b'\x00' + value, 'from ' + mac)

    def read_loop(self):
        buffer = b''
        while True:
            buffer += os.read(self.master, 1024)
            while True:
                start = buffer.find(b'\x7E')
                if start < 0:
                    buffer = b''
                    break
                buffer = buffer[start:]
                if len(buffer) < 4 or len(buffer) < (buffer[1] << 8 | buffer[2]) + 4:
                    break
                size = (buffer[1] << 8 | buffer[2]) + 4
                data, checksum, raw = buffer[3:size - 1], buffer[size - 1], buffer[:size]
                buffer = buffer[size:]
                ok = (sum(data) + checksum) & 0xFF == 0xFF
                print('%s <- %s: %s%s' % (time.strftime('%H:%M:%S'), NAMES.get(data[0], hex(data[0])), raw.hex(' ').upper(), '' if ok else '  BAD CHECKSUM'), flush=True)
                if ok:
                    self.received(data)

    def command(self, line):
        words = line.split()
        if not words:
            return 'empty'
        if words[0] == 'event' and len(words) == 7:
            self.device_frame(words[1].upper(), contact_id(*words[2:]))
        elif words[0] == 'rx' and len(words) == 3:
            self.device_frame(words[1].upper(), bytes.fromhex(words[2]))
        elif words[0] == 'api' and len(words) == 2:
            self.send(bytes.fromhex(words[1]), 'given')
        elif words[0] in ('silent', 'answer') and len(words) == 2:
            (self.silent.add if words[0] == 'silent' else self.silent.discard)(words[1].upper())
        else:
            return 'unknown command: ' + line
        return 'ok'


def main():
    parser = argparse.ArgumentParser(description='XBee modem stand-in')
    parser.add_argument('--link', default='/tmp/ttyXBEE')
    parser.add_argument('--sl', default='40A1B2C3', help="the modem's serial (SL), 8 hex digits")
    parser.add_argument('--control', type=int, default=9701)
    args = parser.parse_args()
    modem = Modem(args.sl)
    if os.path.lexists(args.link):
        os.remove(args.link)
    os.symlink(modem.slave_name, args.link)
    print('XBee stand-in on %s (%s), control on 127.0.0.1:%d' % (args.link, modem.slave_name, args.control), flush=True)

    class Control(socketserver.StreamRequestHandler):
        def handle(self):
            for line in self.rfile:
                self.wfile.write((modem.command(line.decode().strip()) + '\n').encode())

    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', args.control), Control)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    try:
        modem.read_loop()
    except OSError as error:
        sys.exit('pty closed: %s' % error)


if __name__ == '__main__':
    main()
