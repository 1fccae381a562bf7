#!/usr/bin/env python3
# Stand-in for the Discord client's local IPC, which the launcher's companion (Presencia) uses
# to show the player's Rich Presence. It is NOT Discord: it only speaks the frame protocol.
# On Windows that is the named pipe \\.\pipe\discord-ipc-0; Mono maps that pipe name to the
# Unix socket /tmp/CoreFxPipe_discord-ipc-0, so this listens there.
# Frames: int32 LE opcode + int32 LE length + JSON (0 HANDSHAKE, 1 FRAME, 2 CLOSE, 3 PING, 4 PONG).
# The handshake gets a READY dispatch (opcode 1); each SET_ACTIVITY gets an opcode-1 reply that
# echoes cmd and nonce, and what it was shown is printed to stdout.
# Usage: python3 stubs/discord.py [--socket PATH]      (prints "listo" once listening)

import argparse, json, os, socket, struct, sys, threading


def leer_exacto(con, n):
    datos = b""
    while len(datos) < n:
        trozo = con.recv(n - len(datos))
        if not trozo:
            raise EOFError
        datos += trozo
    return datos


def enviar(con, codigo, obj):
    cuerpo = json.dumps(obj, separators=(",", ":")).encode("utf-8")
    con.sendall(struct.pack("<ii", codigo, len(cuerpo)) + cuerpo)


def decir(texto):
    print(texto, flush=True)


def atender(con, numero):
    try:
        while True:
            codigo, largo = struct.unpack("<ii", leer_exacto(con, 8))
            if largo < 0 or largo > 1 << 20:
                break
            try:
                msg = json.loads(leer_exacto(con, largo).decode("utf-8") or "{}")
            except ValueError:
                msg = {}
            if codigo == 0:
                decir("[%d] handshake v=%s client_id=%s" % (numero, msg.get("v"), msg.get("client_id")))
                enviar(con, 1, {"cmd": "DISPATCH", "evt": "READY", "nonce": None, "data": {
                    "v": 1, "config": {"cdn_host": "cdn.discordapp.com", "api_endpoint": "//discord.com/api",
                                       "environment": "production"},
                    "user": {"id": "1", "username": "stand-in", "discriminator": "0", "avatar": None}}})
            elif codigo == 1:
                args = msg.get("args") or {}
                act = args.get("activity") or {}
                decir("[%d] %s: details=%r state=%r" % (numero, msg.get("cmd"), act.get("details"),
                                                         act.get("state")))
                enviar(con, 1, {"cmd": msg.get("cmd"), "data": act, "evt": None, "nonce": msg.get("nonce")})
            elif codigo == 3:
                enviar(con, 4, msg)
            else:
                break                  # CLOSE or anything unknown
    except (EOFError, OSError):
        pass
    finally:
        con.close()
        decir("[%d] closed" % numero)


def main():
    p = argparse.ArgumentParser(description="Stand-in for Discord's local IPC socket.")
    p.add_argument("--socket", default="/tmp/CoreFxPipe_discord-ipc-0")
    ruta = p.parse_args().socket
    if os.path.exists(ruta):
        os.unlink(ruta)                # a stale socket from an earlier run
    srv = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    srv.bind(ruta)
    os.chmod(ruta, 0o777)
    srv.listen(8)
    decir("listo")
    numero = 0
    try:
        while True:
            con, _ = srv.accept()
            numero += 1
            threading.Thread(target=atender, args=(con, numero), daemon=True).start()
    except KeyboardInterrupt:
        pass
    finally:
        srv.close()
        try:
            os.unlink(ruta)
        except OSError:
            pass


if __name__ == "__main__":
    import signal
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    main()
