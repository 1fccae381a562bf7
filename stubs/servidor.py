#!/usr/bin/env python3
# Stand-in for the servers the DrateVio launcher talks to. It is NOT the real servers: it only
# answers the way the launcher's code expects, so the launcher and its tests can run on one
# machine. One HTTPS process on 127.0.0.1:443 serves four host names (all pointed at 127.0.0.1
# through /etc/hosts, one certificate names them all):
#   launcher.example  the update server: signed manifest built from a game folder, and its blobs
#   juego.example     the account API (a sign-in service): permit, login, register, exchange,
#                     forgot, logout, methods, and the email confirm link
#   dratevio.us       the game's website: server status, the companion's bridge, the manifest
#   game.example      the web sign-in page for the social logins
# State lives as plain JSON files in the --datos folder; they are read again on every request,
# so a test may edit them while this runs. Notes go to servidor.log in the same folder.
# Python 3 standard library only, plus the `openssl` command to sign the manifest.

import argparse, base64, gzip, hashlib, hmac, json, os, re, secrets, ssl, subprocess
import sys, threading, time, urllib.parse
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

# Must be the very string the launcher holds in Permiso.CLAVE (src/Permiso.cs).
CLAVE_HMAC = "<HMAC_KEY>"
BASE = "https://launcher.example/updater/blobs/"
METODOS = ("google", "facebook", "discord")

OPC = None                      # command-line options
candado = threading.Lock()      # guards the state files
candado_log = threading.Lock()
candado_man = threading.Lock()  # guards the manifest build

# ---- small helpers ---------------------------------------------------------------------------

def compacto(obj): return json.dumps(obj, separators=(",", ":"))
def ahora(): return int(time.time())
def error(codigo): return {"ok": False, "error": codigo}
def dir_blobs(): return os.path.join(OPC.datos, "blobs")

def anotar(texto):
    linea = time.strftime("%Y-%m-%d %H:%M:%S") + "  " + texto + "\n"
    with candado_log:
        with open(os.path.join(OPC.datos, "servidor.log"), "a", encoding="utf-8") as f:
            f.write(linea)

def leer(nombre, defecto):
    ruta = os.path.join(OPC.datos, nombre)
    for intento in range(20):
        try:
            with open(ruta, encoding="utf-8") as f:
                return json.load(f)
        except FileNotFoundError:
            return defecto
        except ValueError:
            # Someone may be writing it right now: wait a little rather than lose their data.
            if intento == 19:
                raise
            time.sleep(0.05)

def escribir(nombre, obj):
    ruta = os.path.join(OPC.datos, nombre)
    with open(ruta + ".tmp", "w", encoding="utf-8") as f:
        json.dump(obj, f, indent=2)
    os.replace(ruta + ".tmp", ruta)

def version_tupla(v):
    """"1.5.8" -> (1, 5, 8, 0): dotted versions compared as numbers."""
    partes = [int(x) if x.isdigit() else 0 for x in re.split(r"[.\-+]", str(v))]
    return tuple(partes + [0] * (4 - len(partes)))

def estado_por_defecto():
    hoy = datetime.now(timezone.utc).replace(hour=18, minute=0, second=0, microsecond=0)
    asedio = hoy + timedelta(days=(6 - hoy.weekday()) % 7 or 7)   # next Sunday, 18:00 UTC
    return {"online": True, "open": True, "opening": None, "discord": "https://discord.gg/example",
            "epics": {"alive": 3, "total": 5, "names": "Antharas, Valakas, Baium"},
            "siege": {"castle": "Aden", "owner": "DrateVio", "date": asedio.strftime("%Y-%m-%dT%H:%M:%SZ")}}

ORDENES = {"quedate": False, "orders": []}    # the default orders file

# ---- update server: blobs and the signed manifest ----------------------------------------------

def guardar_bytes(ruta, datos):
    with open(ruta + ".tmp", "wb") as f:
        f.write(datos)
    os.replace(ruta + ".tmp", ruta)

def publicar(ruta, hash_, comprimir):
    """Makes sure the blob of this file exists (blobs/ab/abcd….gz or .bin) and returns its tamz:
    the .gz size when gzip makes the file smaller, else 0 for a plain .bin blob."""
    carpeta = os.path.join(dir_blobs(), hash_[:2])
    gz, binario = os.path.join(carpeta, hash_ + ".gz"), os.path.join(carpeta, hash_ + ".bin")
    if comprimir and os.path.exists(gz):
        return os.path.getsize(gz)
    if os.path.exists(binario):
        return 0
    os.makedirs(carpeta, exist_ok=True)
    with open(ruta, "rb") as f:
        datos = f.read()
    z = gzip.compress(datos, 6, mtime=0) if comprimir else datos
    if len(z) < len(datos):
        guardar_bytes(gz, z)
        return len(z)
    guardar_bytes(binario, datos)
    return 0


MAN = {"huella": None, "bytes": b"", "sig": b"", "hashes": {}, "imagenes": [], "construidos": 0}

def marca(ruta):
    try:
        st = os.stat(ruta)
        return (ruta, st.st_size, st.st_mtime_ns)
    except OSError:
        return (ruta, None)

def archivos_juego():
    """(relative path with '/', absolute path) of every file in the game folder, sorted."""
    lista = []
    if OPC.juego:
        for raiz, dirs, nombres in os.walk(OPC.juego):
            dirs.sort()
            for n in sorted(nombres):
                ruta = os.path.join(raiz, n)
                if os.path.isfile(ruta):
                    lista.append((os.path.relpath(ruta, OPC.juego).replace(os.sep, "/"), ruta))
    return lista

def huella_actual(lista):
    return ([marca(r) for _, r in lista] + [marca(OPC.extra or ""), marca(OPC.launcher or "")]
            + [marca(r) for r in MAN["imagenes"]])

def hash_con_cache(ruta):
    m = marca(ruta)
    guardado = MAN["hashes"].get(ruta)
    if guardado and guardado[0] == m:
        return guardado[1]
    with open(ruta, "rb") as f:
        h = hashlib.sha256(f.read()).hexdigest()
    MAN["hashes"][ruta] = (m, h)
    return h

def imagen_blob(valor, carpeta_extra):
    """A file path in the extra file becomes {"sha256","blob"}; anything else is left as it is."""
    if not isinstance(valor, str):
        return valor
    ruta = valor if os.path.isabs(valor) else os.path.join(carpeta_extra, valor)
    MAN["imagenes"].append(ruta)
    h = hash_con_cache(ruta)
    publicar(ruta, h, False)
    return {"sha256": h, "blob": h[:2] + "/" + h + ".bin"}

def construir(lista):
    extra = {}
    if OPC.extra:
        with open(OPC.extra, encoding="utf-8") as f:
            extra = json.load(f)
    solo_si_falta = set(extra.get("solo_si_falta", []))
    MAN["construidos"] += 1
    man = {"version": extra.get("version", MAN["construidos"]), "base": BASE,
           "ejecutable": extra.get("ejecutable", "system/L2.exe"), "total": 0, "archivos": []}
    for rel, ruta in lista:
        h = hash_con_cache(ruta)
        tam = os.path.getsize(ruta)
        fila = [rel, tam, h, publicar(ruta, h, True)]
        if rel in solo_si_falta:
            fila.append(1)
        man["archivos"].append(fila)
        man["total"] += tam
    if OPC.launcher:
        h = hash_con_cache(OPC.launcher)
        publicar(OPC.launcher, h, False)
        man["launcher"] = {"sha256": h, "url": BASE + h[:2] + "/" + h + ".bin"}
    for clave in ("borrar", "notas", "changelog"):
        if clave in extra:
            man[clave] = extra[clave]
    MAN["imagenes"] = []
    if "escaparate" in extra:
        esc = json.loads(json.dumps(extra["escaparate"]))
        carpeta_extra = os.path.dirname(os.path.abspath(OPC.extra))
        for parte in ("destacado", "fondo"):
            if isinstance(esc.get(parte), dict) and "imagen" in esc[parte]:
                esc[parte]["imagen"] = imagen_blob(esc[parte]["imagen"], carpeta_extra)
        man["escaparate"] = esc
    datos = compacto(man).encode("utf-8")
    firma = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(OPC.pki, "firma.key")],
                           input=datos, stdout=subprocess.PIPE, check=True).stdout
    MAN["bytes"], MAN["sig"] = datos, base64.b64encode(firma)
    anotar("manifest built: version %s, %d files, %d bytes" % (man["version"], len(lista), len(datos)))

def manifiesto():
    with candado_man:
        lista = archivos_juego()
        huella = huella_actual(lista)
        if huella != MAN["huella"]:
            construir(lista)
            MAN["huella"] = huella_actual(lista)
        return MAN["bytes"], MAN["sig"]

# ---- account API (juego.example) ----------------------------------------------------------------

def firma_valida(d):
    try:
        ts, hw, mac, v, sig = d["ts"], d["hw"], d["mac"], d["v"], d["sig"]
        if not isinstance(ts, int) or not all(isinstance(x, str) for x in (hw, mac, v, sig)):
            return False
        mensaje = "%d|%s|%s|%s" % (ts, hw, mac, v)
        esperada = hmac.new(CLAVE_HMAC.encode("utf-8"), mensaje.encode("utf-8"), hashlib.sha256).hexdigest()
        return hmac.compare_digest(esperada, sig.lower()) and abs(time.time() - ts) <= 300
    except (KeyError, TypeError):
        return False

def nueva_sesion(correo):
    token = secrets.token_hex(32)
    sesiones = leer("sesiones.json", {})
    sesiones[token] = correo
    escribir("sesiones.json", sesiones)
    return token

def api_permit(d):
    if version_tupla(d.get("v")) < version_tupla(OPC.version_minima):
        return error("update_required")
    token = d.get("token")
    if not token:
        return error("login_required")
    correo = leer("sesiones.json", {}).get(str(token))
    cuenta = leer("cuentas.json", {}).get(correo) if correo else None
    if cuenta is None:
        return error("session_expired")
    if cuenta.get("baneada"):
        return error("banned")
    if not cuenta.get("cuenta"):
        return error("no_game_account")
    puente = secrets.token_hex(32)
    puentes = leer("puentes.json", {})
    puentes[puente] = 0          # not heard from yet
    escribir("puentes.json", puentes)
    return {"ok": True, "bridge": puente}

def api_login(d):
    correo = str(d.get("email", "")).strip().lower()
    cuentas = leer("cuentas.json", {})
    c = cuentas.get(correo)
    if c is None:
        return error("bad_credentials")
    if c.get("fallos", 0) >= 5:
        return error("locked")
    if not c.get("clave") or d.get("password") != c.get("clave"):
        c["fallos"] = c.get("fallos", 0) + 1
        escribir("cuentas.json", cuentas)
        return error("locked" if c["fallos"] >= 5 else "bad_credentials")
    if c.get("fallos"):
        c["fallos"] = 0
        escribir("cuentas.json", cuentas)
    if c.get("codigo2fa"):
        codigo = str(d.get("code") or "").strip()
        if not codigo:
            return error("code_required")
        if codigo != str(c["codigo2fa"]):
            return error("bad_code")
    if not c.get("confirmada", True):
        return error("unconfirmed")
    return {"ok": True, "token": nueva_sesion(correo), "nombre": c.get("nombre", correo)}

def api_register(d):
    cuentas = leer("cuentas.json", {})
    nombre = str(d.get("name") or "").strip()
    correo = str(d.get("email") or "").strip().lower()
    telefono = str(d.get("phone") or "").strip()
    juego = str(d.get("l2_account") or "").strip()
    clave = str(d.get("password") or "")
    campos = {}
    if not 2 <= len(nombre) <= 40:
        campos["name"] = "Enter your name (2 to 40 characters)."
    elif not re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", correo):
        campos["email"] = "Enter a valid email address."
    elif correo in cuentas:
        campos["email"] = "This email is already registered."
    elif not re.fullmatch(r"\+?[0-9][0-9 ()\-]{5,19}", telefono):
        campos["phone"] = "Enter a valid phone number."
    elif not re.fullmatch(r"[A-Za-z0-9]{4,14}", juego):
        campos["l2_account"] = "The game account needs 4 to 14 letters or digits."
    elif any(str(c.get("cuenta", "")).lower() == juego.lower() for c in cuentas.values()):
        campos["l2_account"] = "This game account name is taken."
    elif len(clave) < 8:
        campos["password"] = "The password needs at least 8 characters."
    elif d.get("agree_terms_and_policy") is not True:
        campos["agree_terms_and_policy"] = "You must accept the terms and the privacy policy."
    if campos:
        return {"ok": False, "error": "invalid", "campos": campos}
    c = {"nombre": nombre, "clave": clave, "telefono": telefono, "cuenta": juego, "codigo2fa": "",
         "baneada": False, "confirmada": not OPC.verificar, "fallos": 0}
    if OPC.verificar:
        c["confirmar"] = secrets.token_hex(32)
        anotar("confirm %s: https://juego.example/confirm?token=%s" % (correo, c["confirmar"]))
    cuentas[correo] = c
    escribir("cuentas.json", cuentas)
    if OPC.verificar:
        return {"ok": True, "verificar": True}
    return {"ok": True, "token": nueva_sesion(correo), "nombre": nombre}

def api_exchange(d):
    codigos = leer("codigos.json", {})
    entrada = codigos.pop(str(d.get("code") or ""), None)
    if entrada is None:
        return error("bad_code")
    escribir("codigos.json", codigos)     # used once, whatever the outcome
    reto = hashlib.sha256(str(d.get("verifier") or "").encode("utf-8")).hexdigest()
    if reto != entrada["reto"].lower() or ahora() - entrada["t"] > 600:
        return error("bad_code")
    c = leer("cuentas.json", {}).get(entrada["correo"])
    if c is None:
        return error("bad_code")
    return {"ok": True, "token": nueva_sesion(entrada["correo"]), "nombre": c.get("nombre", "")}

def api_forgot(d):
    correo = str(d.get("email") or "").strip().lower()
    olvidos = leer("olvidos.json", {})
    recientes = [t for t in olvidos.get(correo, []) if ahora() - t < 3600]
    if len(recientes) >= 3:
        return error("throttled")
    olvidos[correo] = recientes + [ahora()]
    escribir("olvidos.json", olvidos)
    if correo in leer("cuentas.json", {}):
        anotar("reset %s: https://game.example/reset?token=%s" % (correo, secrets.token_hex(32)))
    else:
        anotar("reset %s: no such account, nothing sent" % correo)
    return {"ok": True}

def api_logout(d):
    sesiones = leer("sesiones.json", {})
    if sesiones.pop(str(d.get("token") or ""), None) is not None:
        escribir("sesiones.json", sesiones)
    return {"ok": True}


API = {"permit": api_permit, "login": api_login, "register": api_register,
       "exchange": api_exchange, "forgot": api_forgot, "logout": api_logout}

def social_codigo(metodo, reto):
    """The real site signs the user in with the provider; here the code is simply for <metodo>-user."""
    correo = metodo + "-user@game.example"
    cuentas = leer("cuentas.json", {})
    if correo not in cuentas:
        cuentas[correo] = {"nombre": metodo + "-user", "clave": "", "telefono": "",
                           "cuenta": metodo + "user", "codigo2fa": "", "baneada": False,
                           "confirmada": True, "fallos": 0}
        escribir("cuentas.json", cuentas)
    codigo = secrets.token_hex(16)
    codigos = leer("codigos.json", {})
    codigos[codigo] = {"reto": reto, "correo": correo, "t": ahora()}
    escribir("codigos.json", codigos)
    anotar("social %s: code %s for %s" % (metodo, codigo, correo))
    return codigo

# ---- website (dratevio.us) --------------------------------------------------------------------

def estado_servidor():
    estado = leer("estado.json", None)
    if estado is None:
        estado = estado_por_defecto()
        escribir("estado.json", estado)
    vivos = sum(1 for t in leer("puentes.json", {}).values() if ahora() - t <= 120)
    claves = ("online", "open", "players", "opening", "discord", "epics", "siege")
    estado = dict(estado, players=vivos)
    return {k: estado.get(k) for k in claves}

def latido(token, d):
    puentes = leer("puentes.json", {})
    if token not in puentes:
        return None
    puentes[token] = ahora()
    escribir("puentes.json", puentes)
    anotar("puente %s: integ=%s mal=%s procs=%s" % (token[:8], d.get("integ", ""), d.get("mal", ""),
                                                   d.get("procs", "")))
    ordenes = leer("ordenes.json", None) or dict(ORDENES)
    respuesta = {"quedate": bool(ordenes.get("quedate")), "orders": ordenes.get("orders", [])}
    ordenes["orders"] = []      # each order is sent once
    escribir("ordenes.json", ordenes)
    return respuesta

# ---- HTTP --------------------------------------------------------------------------------------

class Manejador(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.0"      # every connection closes after its reply
    server_version = "DrateVioStandIn/1.0"
    timeout = 30

    def setup(self):
        # The TLS handshake runs here, on this request's own thread.
        self.request.settimeout(self.timeout)
        self.request = self.server.contexto.wrap_socket(self.request, server_side=True)
        super().setup()

    def finish(self):
        try:
            super().finish()
        finally:
            try:
                self.request.setblocking(False)
                self.request.unwrap()      # sends close_notify, so "read to end" ends cleanly
            except (OSError, ValueError):
                pass
            self.request.close()

    def log_message(self, formato, *args):
        host = self.headers.get("Host", "-") if getattr(self, "headers", None) else "-"
        anotar("%s %s" % (host, formato % args))

    # -- answers --
    def responder(self, codigo, cuerpo, tipo="application/json", extra=None):
        if isinstance(cuerpo, (dict, list)):
            cuerpo = compacto(cuerpo)
        if isinstance(cuerpo, str):
            cuerpo = cuerpo.encode("utf-8")
        self.send_response(codigo)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(cuerpo)))
        self.send_header("Cache-Control", "no-store")
        for k, v in (extra or {}).items():
            self.send_header(k, v)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(cuerpo)

    def pagina(self, codigo, texto):
        self.responder(codigo, "<!doctype html><title>DrateVio</title><p>%s</p>\n" % texto,
                       "text/html; charset=utf-8")

    def no_hay(self):
        self.responder(404, error("not_found"))

    def partes(self):
        host = self.headers.get("Host", "").split(":")[0].strip().lower()
        u = urllib.parse.urlsplit(self.path)
        return host, u.path, urllib.parse.parse_qs(u.query)

    def cuerpo_json(self):
        largo = int(self.headers.get("Content-Length") or 0)
        datos = self.rfile.read(min(largo, 1 << 20)) if largo > 0 else b""
        try:
            d = json.loads(datos.decode("utf-8") or "{}")
            return d if isinstance(d, dict) else {}
        except ValueError:
            return {}

    # -- GET --
    def do_GET(self):
        host, ruta, q = self.partes()
        if ruta in ("/updater/manifest.json", "/updater/manifest.json.sig") \
                and host in ("launcher.example", "dratevio.us"):
            try:
                datos, firma = manifiesto()
            except Exception as e:
                anotar("manifest build failed: %r" % e)
                return self.responder(500, error("manifest_failed"))
            if ruta.endswith(".sig"):
                self.responder(200, firma, "text/plain")
            else:
                self.responder(200, datos)
        elif host == "launcher.example" and ruta.startswith("/updater/blobs/"):
            self.blob(ruta)
        elif host == "juego.example" and ruta == "/api/launcher/methods":
            activos = [m.strip() for m in OPC.metodos.split(",")]
            self.responder(200, {m: m in activos for m in METODOS})
        elif host == "juego.example" and ruta == "/confirm":
            self.confirmar(q.get("token", [""])[0])
        elif host == "game.example" and ruta.startswith("/launcher/social/"):
            self.social(ruta.rsplit("/", 1)[1], q.get("challenge", [""])[0], q.get("redirect", [""])[0])
        elif host == "dratevio.us" and ruta == "/api/server-status":
            with candado:
                self.responder(200, estado_servidor())
        else:
            self.no_hay()

    def blob(self, ruta):
        m = re.fullmatch(r"/updater/blobs/([0-9a-f]{2})/([0-9a-f]{64})\.(gz|bin)", ruta)
        archivo = m and m.group(2).startswith(m.group(1)) and \
            os.path.join(dir_blobs(), m.group(1), m.group(2) + "." + m.group(3))
        if not archivo or not os.path.isfile(archivo):
            return self.no_hay()
        tam = os.path.getsize(archivo)
        desde, rango = 0, re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", "").strip())
        hasta = tam - 1
        if rango:
            desde = int(rango.group(1))
            if rango.group(2):
                hasta = min(int(rango.group(2)), tam - 1)
            if desde >= tam or desde > hasta:
                return self.responder(416, b"", "application/octet-stream",
                                      {"Content-Range": "bytes */%d" % tam})
        self.send_response(206 if rango else 200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(hasta - desde + 1))
        self.send_header("Accept-Ranges", "bytes")
        if rango:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (desde, hasta, tam))
        self.end_headers()
        try:
            with open(archivo, "rb") as f:
                f.seek(desde)
                falta = hasta - desde + 1
                while falta > 0:
                    trozo = f.read(min(65536, falta))
                    if not trozo:
                        break
                    self.wfile.write(trozo)
                    falta -= len(trozo)
        except (OSError, ssl.SSLError):
            pass      # the launcher paused or dropped the download

    def confirmar(self, token):
        with candado:
            cuentas = leer("cuentas.json", {})
            for correo, c in cuentas.items():
                if token and c.get("confirmar") == token:
                    c["confirmada"] = True
                    del c["confirmar"]
                    escribir("cuentas.json", cuentas)
                    anotar("confirmed %s" % correo)
                    return self.pagina(200, "Your email is confirmed. You can log in from the launcher.")
        self.pagina(404, "This link is not valid any more.")

    def social(self, metodo, reto, destino):
        activos = [m.strip() for m in OPC.metodos.split(",")]
        if metodo not in METODOS:
            return self.no_hay()
        if metodo not in activos:
            return self.pagina(403, "This sign-in method is off.")
        if not re.fullmatch(r"[0-9a-fA-F]{64}", reto) or \
                not re.match(r"http://127\.0\.0\.1:\d{1,5}/", destino):
            return self.pagina(400, "Bad sign-in request.")
        with candado:
            codigo = social_codigo(metodo, reto.lower())
        destino += ("&" if "?" in destino else "?") + "code=" + codigo
        self.responder(302, "<!doctype html><a href=\"%s\">Continue</a>\n" % destino,
                       "text/html; charset=utf-8", {"Location": destino})

    # -- POST --
    def do_POST(self):
        host, ruta, _ = self.partes()
        d = self.cuerpo_json()
        nombre = ruta.rsplit("/", 1)[1]
        if host == "juego.example" and ruta == "/api/launcher/" + nombre and nombre in API:
            if not firma_valida(d):
                return self.responder(200, error("bad_signature"))
            with candado:
                try:
                    respuesta = API[nombre](d)
                except Exception as e:      # e.g. a state file edited into an odd shape
                    anotar("%s failed: %r" % (nombre, e))
                    return self.responder(500, error("server_error"))
            self.responder(200, respuesta)
        elif host == "dratevio.us" and ruta == "/api/launcher/puente":
            with candado:
                r = latido(self.headers.get("X-L2-Bridge", "").strip(), d)
            self.responder(401, error("unauthorized")) if r is None else self.responder(200, r)
        else:
            self.no_hay()

class Servidor(ThreadingHTTPServer):
    def handle_error(self, request, client_address):
        anotar("connection error from %s: %s" % (client_address[0], sys.exc_info()[1]))

def main():
    global OPC
    aqui = os.path.dirname(os.path.abspath(__file__))
    p = argparse.ArgumentParser(description="Stand-in for the DrateVio servers (not the real ones).")
    p.add_argument("--datos", required=True, help="folder for the state files, blobs and servidor.log")
    p.add_argument("--juego", help="game folder the manifest is built from")
    p.add_argument("--extra", help="JSON file: version, borrar, notas, changelog, escaparate, solo_si_falta")
    p.add_argument("--launcher", help="launcher file named in the manifest")
    p.add_argument("--metodos", default="", help="social sign-ins that are on, e.g. google,facebook,discord")
    p.add_argument("--version-minima", default="1.0.0")
    p.add_argument("--verificar", action="store_true", help="new accounts must confirm their email")
    p.add_argument("--pki", default=os.path.join(aqui, "pki"))
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--puerto", type=int, default=443)
    OPC = p.parse_args()
    OPC.datos = os.path.abspath(OPC.datos)
    os.makedirs(OPC.datos, exist_ok=True)
    if leer("estado.json", None) is None:
        escribir("estado.json", estado_por_defecto())
    if leer("ordenes.json", None) is None:
        escribir("ordenes.json", dict(ORDENES))

    contexto = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    contexto.load_cert_chain(os.path.join(OPC.pki, "servidor.crt"), os.path.join(OPC.pki, "servidor.key"))
    manifiesto()                       # first build before anyone asks
    servidor = Servidor((OPC.host, OPC.puerto), Manejador)
    servidor.contexto = contexto
    anotar("listening on %s:%d" % (OPC.host, OPC.puerto))
    print("listo", flush=True)
    try:
        servidor.serve_forever()
    except KeyboardInterrupt:
        pass

if __name__ == "__main__":
    main()
