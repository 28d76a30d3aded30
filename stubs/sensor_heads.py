#!/usr/bin/env python3
"""Stand-in for the four alignment sensor heads and the Arduino bridge, for
machines that have neither. It plays the bridge's line protocol (as
src/BridgeClient.cs uses it) on a pseudo-terminal, and computes every head
frame from a simulated vehicle, so that AlignmentResult and CasterProcedure
give back the vehicle's values.

Start:
    gcc -shared -fPIC -O2 -o stubs/ptyioctl.so stubs/ptyioctl.c -ldl
    python3 stubs/sensor_heads.py [--port /dev/ttyUSB0]
then start the program with
    LD_PRELOAD=$PWD/stubs/ptyioctl.so mono ...
(Mono's SerialPort.Open sets DTR/RTS with ioctls that a pseudo-terminal
refuses; ptyioctl.so makes them succeed.) Pick the port in the program's
settings (115200 baud). Creating a link under /dev needs root.

Options: --port PATH, --addresses 0,1,2,3 (LF,RF,LR,RR; "-" = no head),
-v (log traffic), and --NAME VALUE for any vehicle value below.
Commands on standard input (end of input only stops reading them):
    steer DEG          steering angle, negative = steer left
    set NAME VALUE     change a vehicle value (names as in VEHICLE)
    show               print the vehicle values
Runs until Ctrl+C / SIGTERM / SIGHUP, then removes the link.
Python 3 standard library only.
"""
import argparse
import errno
import math
import os
import select
import signal
import sys
import threading
import time
import tty

# Simulated vehicle, degrees. Toe-in positive; s = steering angle.
VEHICLE = {
    "tLF": 0.10, "tRF": 0.05, "tLR": 0.12, "tRR": 0.08,          # toe
    "camLF": -0.50, "camRF": -0.30, "camLR": -1.00, "camRR": -0.80,  # camber
    "sb": 0.15,                                                 # setback
    "cL": 5.00, "cR": 4.50,                                     # caster
    "saiL": 12.50, "saiR": 12.80,                               # SAI
    "s": 0.0,                                                   # steering
}
NAMES = ("LF", "RF", "LR", "RR")
TYPE_LINE = "Type: MivoVio sensor stand-in (4 heads)"
ID_BYTES = [0x4D, 0x56, 0x01]          # "MV", version 1; address goes first
START = time.monotonic()
lock = threading.Lock()
args = None


def crc_x25(data):
    """CRC-X.25 as Protocol.CrcX25: reflected, poly 0x8408, init/xorout 0xFFFF."""
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0x8408 if crc & 1 else crc >> 1
    return crc ^ 0xFFFF


def words_line(data):
    """Bytes -> "1xx yy zz ... lo hi": CRC appended low byte first; the first
    word carries the 9th bit."""
    crc = crc_x25(data)
    data = list(data) + [crc & 0xFF, crc >> 8]
    return " ".join("%03X" % (b | (0x100 if i == 0 else 0)) for i, b in enumerate(data))


def sensor_values(pos, v):
    """Long toe, cross toe, camber, pitch (degrees) of the head at position
    pos (0 LF, 1 RF, 2 LR, 3 RR) for vehicle v. AlignmentResult.Compute then
    gives toe t*, camber cam*, setback sb, thrust (tLR - tRR) / 2; the front
    camber and pitch move with the wheel's long-toe change d (rad) so that
    CasterProcedure's (k2 - k1) / delta and (p2 - p1) / delta give c* and sai*."""
    s, sb = v["s"], v["sb"]
    if pos < 2:
        side = "L" if pos == 0 else "R"
        toe0 = v["t%sF" % side]
        turn = s if pos == 0 else -s            # long-toe change of this wheel
        long_toe = toe0 + turn
        cross = long_toe - sb if pos == 0 else long_toe + sb
        d = math.radians(turn)
        camber = v["cam%sF" % side] - v["c" + side] * d
        pitch = -v["sai" + side] * d
        return long_toe, cross, camber, pitch
    long_toe = v["tLR"] if pos == 2 else v["tRR"]
    return long_toe, (v["tLR"] + v["tRR"]) / 2, v["cam%sR" % NAMES[pos][0]], 0.0


def mdeg(x):
    return max(-32768, min(32767, int(round(x * 1000)))) & 0xFFFF


class Head:
    def __init__(self, pos, address):
        self.pos, self.address = pos, address
        self.status = 0x8001 | 0x10        # bit 0 set = button up

    def frame(self):
        with lock:
            v = dict(VEHICLE)
        lt, ct, cam, pitch = sensor_values(self.pos, v)
        rot = (int(time.monotonic() - START) + 90 * self.pos) % 1440   # 0.25 deg/s
        fields = [self.status, 0, mdeg(lt), 0, mdeg(ct), 0, mdeg(cam), 0, mdeg(pitch), 0, 0, rot]
        data = []
        for f in fields:
            data += [f >> 8, f & 0xFF]
        return words_line(data)                 # 24 bytes + CRC = 26

    def identify(self):
        return words_line([self.address] + ID_BYTES)

    def write(self, cmd, data):
        if cmd == 6 and data:                   # compensation type
            b = data[0]
            self.status = (self.status & ~0x38) | (((b >> 4) & 3) << 4) | (0x08 if b & 2 else 0)
        elif cmd == 7 and data:                 # options
            self.status = (self.status & ~0xD000) | ((data[0] << 8) & 0xD000)
        # cmd 5 (setup) and anything else: accepted, ignored


def parse_words(line):
    words = []
    for tok in line.split():
        if len(tok) < 3 or tok[3:].strip("POF"):
            return None
        try:
            value = int(tok[:3], 16)
        except ValueError:
            return None
        if value > 0x1FF:
            return None
        words.append(value)
    return words or None


def handle(line, heads):
    """One request line -> one reply line (None = no reply)."""
    words = parse_words(line)
    if words is None:
        return None
    addr, cmd = (words[0] >> 4) & 0xF, words[0] & 0xF
    head = heads.get(addr)
    if len(words) == 1:                          # read
        if head is None or cmd not in (0, 1):
            return "RX (none)"
        return head.frame() if cmd == 1 else head.identify()
    data = [w & 0xFF for w in words[1:]]
    if len(data) >= 3:                           # strip a valid trailing CRC
        if crc_x25([words[0] & 0xFF] + data[:-2]) == data[-2] | (data[-1] << 8):
            data = data[:-2]
    if addr == 0xF:
        for h in heads.values():
            h.write(cmd, data)
    elif head is None:
        return "RX (none)"
    else:
        head.write(cmd, data)
    return line                                  # echo exactly as sent


def set_value(name, text):
    if name not in VEHICLE:
        print("unknown name %r; names: %s" % (name, " ".join(VEHICLE)), file=sys.stderr)
        return
    try:
        value = float(text)
    except ValueError:
        print("not a number: %r" % text, file=sys.stderr)
        return
    with lock:
        VEHICLE[name] = value


def show():
    with lock:
        v = dict(VEHICLE)
    print(" ".join("%s=%g" % kv for kv in v.items()), flush=True)


def command(line):
    parts = line.split()
    if not parts:
        return
    if parts[0] == "steer" and len(parts) == 2:
        set_value("s", parts[1])
    elif parts[0] == "set" and len(parts) == 3:
        set_value(parts[1], parts[2])
    elif parts[0] == "show":
        show()
    else:
        print("commands: steer DEG | set NAME VALUE | show", file=sys.stderr)


def stdin_loop():
    """Reads commands until end of input. A background job reading the
    terminal gets EIO (SIGTTIN is ignored): wait and try again."""
    buf = b""
    while True:
        try:
            chunk = os.read(0, 1024)
        except OSError as e:
            if e.errno in (errno.EIO, errno.EAGAIN, errno.EINTR):
                time.sleep(1)
                continue
            return
        if not chunk:
            return
        buf += chunk
        while b"\n" in buf:
            line, buf = buf.split(b"\n", 1)
            command(line.decode("ascii", "replace"))


def log(msg):
    if args.verbose:
        print(msg, file=sys.stderr, flush=True)


def serve(master, heads):
    """Waits for the port to be opened, greets, answers lines until closed."""
    poller = select.poll()
    poller.register(master, select.POLLIN)
    while True:
        # While no one has the slave open the master reports POLLHUP.
        if any(ev & select.POLLHUP for _, ev in poller.poll(100)):
            time.sleep(0.1)
            continue
        log("-- port opened")
        time.sleep(0.3)                        # let the opener set its modes
        os.write(master, (TYPE_LINE + "\n").encode())
        buf = b""
        while True:
            ev = poller.poll(100)
            if not ev:
                continue
            try:
                chunk = os.read(master, 4096)
            except OSError as e:
                if e.errno != errno.EIO:
                    raise
                chunk = b""
            if not chunk:
                break
            buf += chunk
            while b"\n" in buf:
                raw, buf = buf.split(b"\n", 1)
                line = raw.decode("ascii", "replace").strip()
                reply = handle(line, heads)
                log("> %s\n< %s" % (line, reply))
                if reply is not None:
                    os.write(master, (reply + "\n").encode())
        log("-- port closed")


def main():
    global args
    p = argparse.ArgumentParser(description="Stand-in for the four alignment "
                                "sensor heads and the Arduino bridge.")
    p.add_argument("--port", default="/dev/ttyUSB0", help="link to create (default /dev/ttyUSB0)")
    p.add_argument("--addresses", default="0,1,2,3",
                   help="head addresses LF,RF,LR,RR in hex, '-' = none (default 0,1,2,3)")
    p.add_argument("-v", "--verbose", action="store_true", help="log traffic to stderr")
    for name, value in VEHICLE.items():
        p.add_argument("--" + name, type=float, default=value, metavar="DEG",
                       help="default %g" % value)
    args = p.parse_args()
    for name in VEHICLE:
        VEHICLE[name] = getattr(args, name)
    heads = {}
    for pos, a in enumerate(args.addresses.split(",")[:4]):
        if a.strip() not in ("", "-"):
            heads[int(a, 16) & 0xF] = Head(pos, int(a, 16) & 0xF)

    port = args.port
    if os.path.lexists(port) and not os.path.islink(port):
        sys.exit("%s exists and is not a symlink; not replacing it" % port)
    try:                                       # checked before openpty can reuse fd 0
        stdin_open = os.fstat(0) is not None
    except OSError:
        stdin_open = False
    master, slave = os.openpty()
    tty.setraw(slave)
    slave_path = os.ttyname(slave)
    os.close(slave)
    if os.path.islink(port):
        os.unlink(port)
    os.symlink(slave_path, port)

    def stop(signum, frame):
        raise KeyboardInterrupt
    for sig in (signal.SIGINT, signal.SIGTERM, signal.SIGHUP):
        signal.signal(sig, stop)
    signal.signal(signal.SIGTTIN, signal.SIG_IGN)
    print("%s -> %s, heads %s" % (port, slave_path, ", ".join(
        "%s=%X" % (NAMES[h.pos], a) for a, h in heads.items())), file=sys.stderr, flush=True)
    if stdin_open:
        threading.Thread(target=stdin_loop, daemon=True).start()
    try:
        serve(master, heads)
    except KeyboardInterrupt:
        pass
    finally:
        if os.path.islink(port) and os.readlink(port) == slave_path:
            os.unlink(port)
        os.close(master)


if __name__ == "__main__":
    main()
