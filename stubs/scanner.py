#!/usr/bin/env python3
"""Stand-in for the scanner device, not the real one: answers SyriLia's audio feeding protocol
(../shared/scanner-protocol.md) on a pseudo-terminal, serving the .wav files of a folder.

Usage: python3 stubs/scanner.py LINK FOLDER
LINK becomes a symlink to the pty's slave side; type it into SyriLia's port box."""
import os, sys, tty

BLOCK = 128


def checksum(text):
    return sum(map(ord, text)) & 0xFFFF


def packet(*tokens):
    text = "\t".join(("AUF",) + tokens) + "\t"
    return (text + str(checksum(text)) + "\n").encode("ascii")


def answer(tokens, state):
    """Returns the packet that answers one received line's tokens, or None for no answer."""
    command = tokens[1] if len(tokens) > 2 else "?"
    if tokens[0] != "AUF" or not tokens[-1].isdigit() or checksum("\t".join(tokens[:-1]) + "\t") != int(tokens[-1]):
        return packet(command, "ERR")
    files, arguments = state["files"], tokens[2:-1]
    if command == "STS" and arguments in (["ON"], ["OFF"]):
        state["current"] = 0
        return packet("STS", "OK")
    if command == "INFO" and not arguments:
        return packet("INFO", *files[state["current"]])
    if command == "INFO" and arguments == ["NAK"]:
        if state["current"] + 1 == len(files):
            return packet("INFO", "NG")
        state["current"] += 1
        return packet("INFO", "OK")
    if command == "INFO" and arguments == ["ACK"]:
        return None
    if command == "DATA" and not arguments:
        try:
            with open(os.path.join(state["folder"], files[state["current"]][0]), "rb") as f:
                data = f.read()
        except OSError:
            state["blocks"] = None
            return packet("DATA", "CAN")
        state["blocks"], state["sent"] = [data[i:i + BLOCK] for i in range(0, len(data), BLOCK)], 0
    elif command != "DATA" or arguments != ["ACK"]:
        return packet(command, "ERR")
    blocks = state["blocks"]
    if blocks is None:
        return None
    if state["sent"] == len(blocks):
        state["blocks"] = None
        return packet("DATA", "EOT")
    state["sent"] += 1
    return packet("DATA", str(state["sent"] & 0xFF), blocks[state["sent"] - 1].hex().upper())


def main():
    if len(sys.argv) != 3 or not os.path.isdir(sys.argv[2]):
        sys.exit(__doc__)
    link, folder = sys.argv[1:]
    names = sorted(n for n in os.listdir(folder) if n.endswith(".wav"))
    if not names:
        sys.exit("no .wav file in " + folder + "\n" + __doc__)
    files = [(n, str(os.path.getsize(os.path.join(folder, n)))) for n in names]
    state = {"folder": folder, "files": files, "current": 0, "blocks": None}
    master, slave = os.openpty()  # the slave stays open here, so the program can reconnect
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    pending = b""
    while True:
        pending += os.read(master, 4096)
        while b"\n" in pending:
            line, pending = pending.split(b"\n", 1)
            reply = answer(line.decode("ascii", "replace").rstrip("\r").split("\t"), state)
            if reply:
                os.write(master, reply)


if __name__ == "__main__":
    main()
