#!/usr/bin/env python3
"""Stand-in for the board on the test jig. Its USB serial port (VID 310A, PID 1001) is a pseudo-terminal
linked into SERIAL_PORTS_DIR, the folder that stands for WMI's serial ports. Once the program has opened
it at 115200 the board sends the self-test lines given on its command line; the 1200-baud touch resets it
into its bootloader, a new port with PID 1000. A line ending in \\c is sent without its line end, as echo
does it (a board unplugged in the middle of a line). Ctrl-C or SIGTERM unplugs it.
Usage: python3 stubs/board.py "LED OK" "Self test PASSED" """
import os, signal, sys, termios, time

folder = os.environ.get("SERIAL_PORTS_DIR", "/tmp/serialports")
entries = []


def plug(pid):
    master, slave = os.openpty()
    entries.append(os.path.join(folder, "USB\\VID_310A&PID_%s\\%d" % (pid, os.getpid())))
    os.symlink(os.ttyname(slave), entries[-1])
    print("plugged in as", os.path.basename(entries[-1]), "on", os.ttyname(slave), flush=True)
    return master, slave


def wait_for_speed(slave, speed):
    while termios.tcgetattr(slave)[5] != speed:
        time.sleep(0.05)


signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
try:
    master, slave = plug("1001")
    wait_for_speed(slave, termios.B115200)
    print("opened at 115200, sending the self-test", flush=True)
    time.sleep(0.5)
    for line in sys.argv[1:]:
        os.write(master, (line[:-2] if line.endswith("\\c") else line + "\r\n").encode())
    wait_for_speed(slave, termios.B1200)
    print("1200-baud touch, resetting into the bootloader", flush=True)
    os.remove(entries.pop())
    os.close(master)
    os.close(slave)
    plug("1000")
    signal.pause()
except KeyboardInterrupt:
    pass
finally:
    for entry in entries:
        os.remove(entry)
    print("unplugged", flush=True)
