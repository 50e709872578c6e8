#!/usr/bin/env python3
"""Stand-in for the monitoring software the receiver delivers its messages to.

Serial (the receiver's backup serial port): a Linux pty linked at --link (/tmp/ttyMONITOREO by default); each
message ends with the receiver's final character (--final, decimal, config.ini "Final de mensaje") and is
answered with ACK 0x06.
TCP (--tcp HOST:PORT, the receiver's StartListen port when config.ini has "Monitoreo IP" S): a client that
answers each "%NN#message*" with its index NN, or, with --mlr (config.ini "TCP mlr" S), each message ending in the
final character with ACK.
Every message is printed. SIGUSR1 toggles silence: a silent monitoring software answers nothing.
    python3 stubs/monitoring.py [--link /tmp/ttyMONITOREO] [--final 20] [--tcp 127.0.0.1:8008 [--mlr]]
"""
import argparse, os, pty, signal, socket, sys, time, tty

silent = False


def toggle(signum, frame):
    global silent
    silent = not silent
    print('%s silent: %s' % (time.strftime('%H:%M:%S'), silent), flush=True)


def show(message):
    print('%s %s %s' % (time.strftime('%H:%M:%S'), 'RX (silent)' if silent else 'RX', message), flush=True)


def serial(link, final):
    master, slave = pty.openpty()
    tty.setraw(master)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    print('monitoring stand-in on %s (%s)' % (link, os.ttyname(slave)), flush=True)
    buffer = b''
    while True:
        buffer += os.read(master, 1024)
        while final in buffer:
            message, buffer = buffer.split(final, 1)
            show(message.decode(errors='replace'))
            if not silent:
                os.write(master, b'\x06')


def tcp(address, final, mlr):
    host, port = address.split(':')
    connection = socket.create_connection((host, int(port)))
    print('monitoring stand-in connected to %s' % address, flush=True)
    buffer = b''
    while True:
        data = connection.recv(1024)
        if not data:
            sys.exit('connection closed by the receiver')
        buffer += data
        end = final if mlr else b'*'
        while end in buffer:
            message, buffer = buffer.split(end, 1)
            show(message.decode(errors='replace'))
            if silent:
                continue
            if mlr:
                connection.sendall(b'\x06')
            elif message.startswith(b'%') and b'#' in message:
                connection.sendall(message[1:message.index(b'#')])


def main():
    parser = argparse.ArgumentParser(description='monitoring software stand-in')
    parser.add_argument('--link', default='/tmp/ttyMONITOREO')
    parser.add_argument('--final', type=int, default=20)
    parser.add_argument('--tcp')
    parser.add_argument('--mlr', action='store_true')
    args = parser.parse_args()
    signal.signal(signal.SIGUSR1, toggle)
    final = bytes([args.final])
    if args.tcp:
        tcp(args.tcp, final, args.mlr)
    else:
        serial(args.link, final)


if __name__ == '__main__':
    main()
