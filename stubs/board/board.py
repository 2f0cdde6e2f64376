#!/usr/bin/env python3
"""Stand-in for an Arduino Uno/Nano on USB serial, for machines without a board.

Usage: python3 stubs/board/board.py /dev/ttyUSB0 [flash-file]
Opens a pseudo-terminal and links it at the given name, where Mono's SerialPort.GetPortNames finds
it. Like a powered board it starts running: each line it receives is echoed back and printed here.
A pty has no DTR line to reset the board, so a sync request at the start of a line stands for the
reset into the bootloader. The bootloader answers the STK500v1 commands the client's uploader
sends, keeps the flash it was sent and, on leave-programming, writes it to flash-file and runs. Mono needs stubs/board/ptyserial.so
(LD_PRELOAD) to open the pty.
"""
import os
import signal
import sys
import tty

OK = b"\x14\x10"
FLASH_SIZE = 32 * 1024


class Board:
    def __init__(self, fd, flash_file):
        self.fd = fd
        self.flash_file = flash_file
        self.flash = bytearray(b"\xff" * FLASH_SIZE)
        self.written = 0
        self.address = 0
        self.running = True
        self.buffer = bytearray()

    def feed(self, data):
        self.buffer += data
        while self.buffer:
            used = self.run_line() if self.running else self.bootloader_command()
            if not used:
                return
            del self.buffer[:used]

    def bootloader_command(self):
        data = self.buffer
        command = data[0]
        size = {0x30: 2, 0x50: 2, 0x51: 2, 0x55: 4}.get(command)
        if command == 0x64:
            if len(data) < 4:
                return 0
            size = 5 + (data[1] << 8 | data[2])
        if size is None:
            return 1  # not a command: skipped, as a bootloader drops noise
        if len(data) < size:
            return 0
        if data[size - 1] != 0x20:
            return 1
        if command == 0x55:
            self.address = (data[1] | data[2] << 8) * 2
        elif command == 0x64:
            page = data[4:size - 1]
            self.flash[self.address:self.address + len(page)] = page
            self.written = max(self.written, self.address + len(page))
        elif command == 0x51:
            self.running = True
            if self.flash_file:
                with open(self.flash_file, "wb") as f:
                    f.write(self.flash[:self.written])
            print(f"flash written: {self.written} bytes", flush=True)
        os.write(self.fd, OK)
        return size

    def run_line(self):
        if self.buffer[:2] == b"\x30\x20":
            self.running = False
            self.flash = bytearray(b"\xff" * FLASH_SIZE)
            self.written = 0
            return self.bootloader_command()
        end = self.buffer.find(b"\n")
        if end < 0:
            return 0
        line = bytes(self.buffer[:end + 1])
        os.write(self.fd, line)
        print("received: " + line.decode("utf-8", "replace").rstrip(), flush=True)
        return end + 1


def main():
    link = sys.argv[1]
    master, slave = os.openpty()
    tty.setraw(slave)
    # The board keeps its own end open, so the port stays usable between the client's opens.
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    board = Board(master, sys.argv[2] if len(sys.argv) > 2 else None)
    print(f"board stand-in on {link}", flush=True)
    try:
        while True:
            board.feed(os.read(master, 4096))
    finally:
        os.remove(link)


if __name__ == "__main__":
    main()
