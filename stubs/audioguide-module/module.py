#!/usr/bin/env python3
# Stand-in for an Audioguide Kayak module (its firmware's USB serial protocol), as spoken by
# src/Helpers/AudioguideUploader.cs and src/Services/ModuleSerialDetector.cs.
# It serves one end of a socat pty pair; the SD card is FOLDER (remote "/audioguide/x" -> FOLDER/audioguide/x).
# Usage: module.py PTY FOLDER [IMEI] [FW] [MODEL] [BAT_mV] [BATPCT]   (SILENT=1: log commands, answer nothing)
import os, sys, time, tty, select, shutil

pty, root = sys.argv[1], os.path.abspath(sys.argv[2])
a = sys.argv[3:] + [None] * 5
info = {"IMEI": a[0] or "860000000000000", "FW": a[1] or "1.0.0-stub", "MODEL": a[2] or "AGN-STUB",
        "BAT": a[3] or "3950", "BATPCT": a[4] or "85"}
silent = os.environ.get("SILENT") == "1"
os.makedirs(root, exist_ok=True)
fd = os.open(pty, os.O_RDWR | os.O_NOCTTY)
tty.setraw(fd)
buf = b""


def log(msg):
    print(time.strftime("%H:%M:%S ") + msg, flush=True)


def send(*lines):
    for line in lines:  # the firmware prints with println: CR LF
        os.write(fd, line.encode("ascii", "replace") + b"\r\n")


def read_some(timeout):
    global buf
    r, _, _ = select.select([fd], [], [], timeout)
    if not r:
        return False
    try:
        data = os.read(fd, 65536)
    except OSError:  # EIO while nothing holds the other end open
        time.sleep(0.05)
        return False
    buf += data
    return bool(data)


def local(p):
    full = os.path.abspath(os.path.join(root, p.replace("\\", "/").lstrip("/")))
    if full != root and not full.startswith(root + os.sep):
        raise ValueError("BAD_PATH")
    return full


def handle(line):
    global buf
    cmd, _, arg = line.partition("|")
    cmd = cmd.strip().upper()
    if cmd == "INFO":
        send("BEGIN_MODULE_INFO", *[k + "=" + v for k, v in info.items()], "END_MODULE_INFO")
    elif cmd == "HELLO":
        send("OK AUDIOSD")
    elif cmd in ("RELOAD", "REBOOT", "EXIT"):
        send("OK")
    elif cmd == "MKDIR":
        try:
            os.makedirs(local(arg), exist_ok=True)
            send("OK")
        except (OSError, ValueError):
            send("ERR|MKDIR_FAIL")
    elif cmd == "DELETE":
        p = local(arg)
        if p == root or not os.path.lexists(p):
            return send("ERR|NOT_FOUND")
        shutil.rmtree(p) if os.path.isdir(p) else os.remove(p)
        send("OK")
    elif cmd == "LIST":
        p = local(arg)
        if not os.path.isdir(p):
            return send("ERR|NOT_FOUND")
        send("BEGIN_LIST")
        for n in sorted(os.listdir(p)):
            f = os.path.join(p, n)
            send("DIR|" + n if os.path.isdir(f) else "FILE|%s|%d" % (n, os.path.getsize(f)))
        send("END_LIST", "OK")
    elif cmd == "GET":
        p = local(arg)
        if not os.path.isfile(p):
            return send("ERR|NOT_FOUND")
        data = open(p, "rb").read()
        send("SIZE|%d" % len(data))
        time.sleep(0.02)
        os.write(fd, data)
        log("  sent %d bytes" % len(data))
    elif cmd == "PUT":
        path, _, size = arg.rpartition("|")
        if not path or not size.strip().isdigit():
            return send("ERR|BAD_ARGS")
        size, p = int(size), local(path)
        os.makedirs(os.path.dirname(p), exist_ok=True)
        send("READY")
        while len(buf) < size and read_some(5):  # gives up after 5 s without a byte
            pass
        if len(buf) < size:
            log("  PUT timeout after %d/%d bytes" % (len(buf), size))
            buf = b""
            return send("ERR|PUT_TIMEOUT")
        with open(p + ".part", "wb") as f:
            f.write(buf[:size])
        os.replace(p + ".part", p)
        buf = buf[size:]
        log("  stored %d bytes in %s" % (size, p))
        send("OK")
    else:
        send("ERR|UNKNOWN_CMD")


log("module %s on %s, folder %s%s" % (info["IMEI"], pty, root, " (SILENT)" if silent else ""))
while True:
    if not read_some(1) and buf:  # a partial line left idle for 1 s (e.g. after a broken transfer) is dropped
        log("  dropped %d stale bytes" % len(buf))
        buf = b""
    while b"\n" in buf:
        raw, buf = buf.split(b"\n", 1)
        line = raw.decode("ascii", "replace").strip()
        if not line:
            continue
        log("< " + line[:200])
        if silent:
            continue
        try:
            handle(line)
        except (OSError, ValueError) as e:
            log("  error: %s" % e)
            send("ERR|" + (str(e) if isinstance(e, ValueError) else "IO_FAIL"))
