/*
 * Talks to the game server's launcher API for play permission, login, registration, code exchange,
 * password reset and logout, and turns each reply into a short status string. Most calls send the
 * same signed fields: whole Unix seconds, a machine hash, a network-card hash, the version, and an
 * HMAC-SHA256 of those four joined with "|". They go as JSON through PostIPv4, a hand-written
 * HTTP/1.0 POST over TLS 1.2 to the first IPv4 address of HOST. Login, register and exchange store
 * a returned token through SesionWeb.Guardar, and Pedir sends that token and clears it when the
 * server reports it expired. Metodos is the odd one out: an unsigned GET through Http.Texto that
 * returns a bool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DrateVio {
    // Habla con la API del servidor: permiso de juego, inicio de sesion, registro,
    // canje de codigo y recuperacion de clave. Cada peticion va firmada con HMAC.
    internal static class Permiso {
        /// <summary>
        /// Used for the DNS lookup, the TLS server name, the Host header and the Metodos URL.
        /// </summary>
        const string HOST = "juego.example";

        /// <summary>
        /// The HMAC key is the UTF-8 bytes of this string, used by every signed request.
        /// </summary>
        const string CLAVE = "<HMAC_KEY>";

        /// <summary>
        /// Only Huella calls this, to read the volume serial number; null buffers with size 0 skip
        /// the name and file system strings.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern bool GetVolumeInformation(string root, StringBuilder name, int nameSize,
            out uint serial, out uint maxComponent, out uint flags, StringBuilder fs, int fsSize);

        // Devuelve: "ok", "login", "sincuenta", "banned", "update" o "error: detalle".
        public static string Pedir() {
            // The reply is matched by substring in a fixed order, and the order decides the
            // result. A reply holding both "ok":true and update_required returns "ok". A reply
            // holding session_expired returns "login" before any other check.
            try {
                // Whole seconds since the Unix epoch in UTC; the cast truncates, so 100.9 seconds
                // becomes 100.
                long ts = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                string hw = Huella();
                string mac = HashMac();
                string version = Programa.VERSION;
                string sig;
                // Only these four values are signed, so the server can rebuild the string from the
                // posted ts, hw, mac and v fields. The result is 64 lowercase hex characters.
                using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(CLAVE)))
                    sig = Hex(h.ComputeHash(Encoding.UTF8.GetBytes(ts + "|" + hw + "|" + mac + "|" + version)));

                // Si hay sesión web, se adjunta su token.
                string extra = SesionWeb.Token != null ? ",\"token\":\"" + SesionWeb.Token + "\"" : "";
                // A result looks like {"ts":100,"hw":"…","mac":"","v":"…","sig":"…"} with no
                // token. The mac field is an empty string when HashMac finds no physical adapter.
                string json = "{\"ts\":" + ts + ",\"hw\":\"" + hw + "\",\"mac\":\"" + mac + "\",\"v\":\"" + version + "\",\"sig\":\"" + sig + "\"" + extra + "}";
                string resp = PostIPv4("/api/launcher/permit", json);

                // Clears both the in-memory session and the file, so the next request goes without
                // a token.
                if (resp.IndexOf("\"session_expired\"", StringComparison.Ordinal) >= 0) { SesionWeb.Borrar(); return "login"; }
                if (resp.IndexOf("\"login_required\"", StringComparison.Ordinal) >= 0) return "login";
                if (resp.IndexOf("\"no_game_account\"", StringComparison.Ordinal) >= 0) return "sincuenta";
                if (resp.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0) {
                    // Si llega un token de puente, se guarda.
                    Match bt = Regex.Match(resp, "\"bridge\":\"([a-f0-9]{64})\"");
                    // Only a 64-character lowercase hex value is stored; if none matches, the call
                    // still returns "ok".
                    if (bt.Success) Puente.GuardarToken(bt.Groups[1].Value);
                    return "ok";
                }
                if (resp.IndexOf("update_required", StringComparison.Ordinal) >= 0) return "update";
                if (resp.IndexOf("\"banned\"", StringComparison.Ordinal) >= 0) return "banned";
                // Unknown replies are cut to 120 characters, so a 300-character error page keeps
                // its first 120.
                return "error: " + (resp.Length > 120 ? resp.Substring(0, 120) : resp);
            } catch (Exception ex) {
                // DNS, connect timeout, TLS and I/O failures all end here, so callers get a string
                // and never an exception.
                return "error: " + ex.Message;
            }
        }

        // Inicia sesión con la web.
        // ok | code (piden el 2FA) | badcode | bad | locked | unconfirmed | throttled | error: ...
        public static string Entrar(string correo, string clave, string codigo) {
            // Sends the same signed fields as Pedir, but through JavaScriptSerializer, so the
            // email and password are escaped as JSON strings.
            try {
                long ts = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                string hw = Huella();
                string mac = HashMac();
                string version = Programa.VERSION;
                string sig;
                using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(CLAVE)))
                    sig = Hex(h.ComputeHash(Encoding.UTF8.GetBytes(ts + "|" + hw + "|" + mac + "|" + version)));

                JavaScriptSerializer ser = new JavaScriptSerializer();
                Dictionary<string, object> datos = new Dictionary<string, object>();
                datos["ts"] = ts; datos["hw"] = hw; datos["mac"] = mac; datos["v"] = version; datos["sig"] = sig;
                // A null code becomes "", so the key is always present; a first attempt without
                // 2FA sends it empty.
                datos["email"] = correo; datos["password"] = clave; datos["code"] = codigo ?? "";

                string resp = PostIPv4("/api/launcher/login", ser.Serialize(datos));
                // A body that is not JSON makes Deserialize throw, and the catch below reports it.
                Dictionary<string, object> r = ser.Deserialize<Dictionary<string, object>>(resp);
                // Success needs ok to be an actual true boolean and a token key; "ok":"true" as a
                // string does not count.
                if (r != null && r.ContainsKey("ok") && r["ok"] is bool && (bool)r["ok"] && r.ContainsKey("token")) {
                    // When the reply has no nombre, the email is stored as the display name.
                    object n; r.TryGetValue("nombre", out n);
                    SesionWeb.Guardar(Convert.ToString(r["token"]), Convert.ToString(n ?? correo));
                    return "ok";
                }
                // With no error key err is "", which matches no case and falls through to the
                // truncated error text.
                string err = r != null && r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
                switch (err) {
                    case "code_required": return "code";
                    case "bad_code":      return "badcode";
                    case "bad_credentials": return "bad";
                    case "locked":        return "locked";
                    case "unconfirmed":   return "unconfirmed";
                    case "throttled":     return "throttled";
                }
                return "error: " + (resp.Length > 120 ? resp.Substring(0, 120) : resp);
            } catch (Exception ex) {
                return "error: " + ex.Message;
            }
        }

        // Sobre serializado y firmado, que comparten registrar / canjear / forgot.
        static Dictionary<string, object> Firmado() {
            // Each call takes a fresh timestamp and signature; callers add their own fields to the
            // dictionary before serializing it.
            long ts = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            string hw = Huella();
            string mac = HashMac();
            string version = Programa.VERSION;
            string sig;
            using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(CLAVE)))
                sig = Hex(h.ComputeHash(Encoding.UTF8.GetBytes(ts + "|" + hw + "|" + mac + "|" + version)));

            Dictionary<string, object> d = new Dictionary<string, object>();
            d["ts"] = ts; d["hw"] = hw; d["mac"] = mac; d["v"] = version; d["sig"] = sig;
            return d;
        }

        // Da de alta una cuenta. Devuelve: ok | verify | invalid | disabled | throttled
        // | error: ... y, si fue "invalid", deja qué campo ha fallado y por qué.
        public static string Registrar(string nombre, string correo, string telefono, string cuenta,
                                       string clave, bool acepta, out string campo, out string mensaje) {
            // Both outs are set before the try, so they are null on every path except a reported
            // invalid field.
            campo = null; mensaje = null;
            try {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                Dictionary<string, object> d = Firmado();
                d["name"] = nombre; d["email"] = correo; d["phone"] = telefono;
                d["l2_account"] = cuenta; d["password"] = clave; d["agree_terms_and_policy"] = acepta;

                string resp = PostIPv4("/api/launcher/register", ser.Serialize(d));
                // Checked on the raw text before parsing, so a rate-limit reply is recognised even
                // when its body is not JSON.
                if (resp.IndexOf("Too Many Attempts", StringComparison.OrdinalIgnoreCase) >= 0) return "throttled";
                Dictionary<string, object> r = ser.Deserialize<Dictionary<string, object>>(resp);

                // When ok is true: verificar true gives "verify", otherwise a token logs in and
                // gives "ok", and with neither the result is still "verify".
                if (r != null && r.ContainsKey("ok") && r["ok"] is bool && (bool)r["ok"]) {
                    if (r.ContainsKey("verificar") && r["verificar"] is bool && (bool)r["verificar"]) return "verify";
                    if (r.ContainsKey("token")) {
                        object n; r.TryGetValue("nombre", out n);
                        SesionWeb.Guardar(Convert.ToString(r["token"]), Convert.ToString(n ?? nombre));
                        return "ok";
                    }
                    return "verify";
                }

                string err = r != null && r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
                // Only one failing field is reported, because the loop stops after the first
                // entry. When "invalid" arrives without a campos object, the code falls through to
                // the generic error.
                if (err == "invalid" && r.ContainsKey("campos") && r["campos"] is Dictionary<string, object>) {
                    foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)r["campos"]) {
                        campo = kv.Key;
                        mensaje = Convert.ToString(kv.Value);
                        break;
                    }
                    return "invalid";
                }
                if (err == "disabled") return "disabled";
                return "error: " + (resp.Length > 120 ? resp.Substring(0, 120) : resp);
            } catch (Exception ex) {
                return "error: " + ex.Message;
            }
        }

        // Canjea el código recibido por una sesión web. Devuelve: ok | error: ...
        public static string Canjear(string codigo, string verificador) {
            try {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                Dictionary<string, object> d = Firmado();
                // The code and verifier ride on the signed fields; a missing nombre stores an
                // empty display name.
                d["code"] = codigo; d["verifier"] = verificador;
                string resp = PostIPv4("/api/launcher/exchange", ser.Serialize(d));
                Dictionary<string, object> r = ser.Deserialize<Dictionary<string, object>>(resp);
                if (r != null && r.ContainsKey("ok") && r["ok"] is bool && (bool)r["ok"] && r.ContainsKey("token")) {
                    object n; r.TryGetValue("nombre", out n);
                    SesionWeb.Guardar(Convert.ToString(r["token"]), Convert.ToString(n ?? ""));
                    return "ok";
                }
                return "error: " + (resp.Length > 120 ? resp.Substring(0, 120) : resp);
            } catch (Exception ex) {
                return "error: " + ex.Message;
            }
        }

        // Qué inicios por red social hay activos. Si la comprobación falla devuelve false
        // y deja los tres en false.
        public static bool Metodos(out bool google, out bool facebook, out bool discord) {
            // Set first, so all three stay false when the request or parsing throws.
            google = facebook = discord = false;
            try {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                // A missing key or a non-bool value reads as false, so
                // {"google":true,"discord":"yes"} gives google true and discord false. A null
                // parse result throws inside the try and returns false.
                Dictionary<string, object> r = ser.Deserialize<Dictionary<string, object>>(Http.Texto("https://" + HOST + "/api/launcher/methods"));
                google   = r.ContainsKey("google")   && r["google"]   is bool && (bool)r["google"];
                facebook = r.ContainsKey("facebook") && r["facebook"] is bool && (bool)r["facebook"];
                discord  = r.ContainsKey("discord")  && r["discord"]  is bool && (bool)r["discord"];
                return true;
            } catch (Exception ex) {
                Programa.Log("Metodos: " + ex.Message);
                return false;
            }
        }

        // Manda el enlace de nueva clave. Devuelve: ok | throttled | error: ...
        public static string Olvido(string correo) {
            try {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                Dictionary<string, object> d = Firmado();
                d["email"] = correo;

                string resp = PostIPv4("/api/launcher/forgot", ser.Serialize(d));
                // Success is matched as text, and throttling is recognised either from a throttled
                // error code or from the rate-limit message.
                if (resp.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0) return "ok";
                if (resp.IndexOf("throttled", StringComparison.Ordinal) >= 0 ||
                    resp.IndexOf("Too Many Attempts", StringComparison.OrdinalIgnoreCase) >= 0) return "throttled";
                return "error: " + (resp.Length > 120 ? resp.Substring(0, 120) : resp);
            } catch (Exception ex) {
                return "error: " + ex.Message;
            }
        }

        // Cierra la sesión en la web. Los errores solo se registran.
        public static void Salir(string token) {
            // Without a token there is nothing to close, so no request is sent.
            if (token == null) return;
            try {
                long ts = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                string hw = Huella();
                string mac = HashMac();
                string version = Programa.VERSION;
                string sig;
                using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(CLAVE)))
                    sig = Hex(h.ComputeHash(Encoding.UTF8.GetBytes(ts + "|" + hw + "|" + mac + "|" + version)));
                string json = "{\"ts\":" + ts + ",\"hw\":\"" + hw + "\",\"mac\":\"" + mac + "\",\"v\":\"" + version + "\",\"sig\":\"" + sig + "\",\"token\":\"" + token + "\"}";
                // The reply is ignored; only exceptions are logged.
                PostIPv4("/api/launcher/logout", json);
            } catch (Exception ex) { Programa.Log("Salir: " + ex.Message); }
        }

        // Huella estable de la maquina: GUID de la instalacion de Windows + serie del volumen C: + CPU.
        static string Huella() {
            // Each source is read on its own, and a failure leaves "" or 0, so a hash is still
            // produced. The hashed text is "DrateVio-hw|guid|SERIAL|name|identifier".
            string guid = "";
            string cpu = "";
            try {
                // The 64-bit registry view makes a 32-bit process read the same keys as a 64-bit
                // one.
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    guid = k == null ? "" : Convert.ToString(k.GetValue("MachineGuid"));
            } catch { }
            try {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                    cpu = k == null ? "" : Convert.ToString(k.GetValue("ProcessorNameString")) + "|" + Convert.ToString(k.GetValue("Identifier"));
            } catch { }
            uint serie = 0;
            try {
                uint mc, fl;
                // The volume is the root of the drive holding the system directory, such as C:\.
                // The return value is not checked.
                GetVolumeInformation(Path.GetPathRoot(Environment.SystemDirectory), null, 0, out serie, out mc, out fl, null, 0);
            } catch { }
            // X8 gives eight uppercase hex digits, so 0x1A2B3C4D becomes "1A2B3C4D" and 0 becomes
            // "00000000".
            return Sha("DrateVio-hw|" + guid + "|" + serie.ToString("X8") + "|" + cpu);
        }

        // Huella de la tarjeta de red: hash de la menor direccion fisica entre las placas
        // reales (Ethernet o Wi-Fi, sin virtuales, VPN ni Bluetooth).
        // Si no hay ningun adaptador fisico devuelve cadena vacia.
        static string HashMac() {
            try {
                List<string> macs = new List<string>();
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                    // Wired and Wi-Fi adapters pass this type check; the name filter below then
                    // drops virtual and tunnel devices.
                    if (ni.NetworkInterfaceType != NetworkInterfaceType.Ethernet &&
                        ni.NetworkInterfaceType != NetworkInterfaceType.Wireless80211) continue;
                    string d = (ni.Description + " " + ni.Name).ToLowerInvariant();
                    if (d.Contains("virtual") || d.Contains("vpn") || d.Contains("hyper-v") ||
                        d.Contains("vmware") || d.Contains("tap") || d.Contains("loopback") ||
                        d.Contains("bluetooth")) continue;
                    string mac = ni.GetPhysicalAddress().ToString();
                    // For a 6-byte address PhysicalAddress.ToString gives 12 hex digits with no
                    // separators; other lengths and the all-zero address are skipped.
                    if (mac.Length == 12 && mac != "000000000000") macs.Add(mac);
                }
                if (macs.Count == 0) return "";
                // Ordinal sorting makes the result independent of adapter enumeration order:
                // "0A1B…" wins over "1C2D…".
                macs.Sort(StringComparer.Ordinal); // siempre la misma, de entre varias
                // The prefix keeps this hash separate from the Huella hash even for equal input
                // text.
                return Sha("DrateVio-mac|" + macs[0]);
            } catch {
                return "";
            }
        }

        // POST HTTPS por el puerto 443 a la primera IPv4 del host.
        static string PostIPv4(string ruta, string json) {
            IPAddress ip = null;
            foreach (IPAddress a in Dns.GetHostAddresses(HOST)) {
                // IPv6 addresses are skipped; the first IPv4 in DNS order is used and the rest are
                // never tried.
                if (a.AddressFamily == AddressFamily.InterNetwork) { ip = a; break; }
            }
            if (ip == null) throw new Exception("no IPv4 for " + HOST);

            using (TcpClient tcp = new TcpClient(AddressFamily.InterNetwork)) {
                IAsyncResult ar = tcp.BeginConnect(ip, 443, null, null);
                // Waits at most 10 seconds for the connect; EndConnect then rethrows any connect
                // error.
                if (!ar.AsyncWaitHandle.WaitOne(10000)) throw new Exception("timeout");
                tcp.EndConnect(ar);
                // Each later send or read may block up to 15 seconds.
                tcp.ReceiveTimeout = tcp.SendTimeout = 15000;
                using (SslStream ssl = new SslStream(tcp.GetStream(), false)) {
                    // Allows only TLS 1.2, checks the certificate against HOST and asks for a
                    // revocation check.
                    ssl.AuthenticateAsClient(HOST, null, SslProtocols.Tls12, true);
                    byte[] cuerpo = Encoding.UTF8.GetBytes(json);
                    // HTTP/1.0 makes the server close the connection after replying, which is what
                    // lets ReadToEnd finish. Content-Length counts UTF-8 bytes, so "ñ" counts as
                    // 2.
                    string req = "POST " + ruta + " HTTP/1.0\r\nHost: " + HOST + "\r\nUser-Agent: DrateVioLauncher/" + Programa.VERSION + "\r\nContent-Type: application/json\r\nAccept: application/json\r\nContent-Length: " + cuerpo.Length + "\r\n\r\n";
                    byte[] cab = Encoding.ASCII.GetBytes(req);
                    ssl.Write(cab, 0, cab.Length);
                    ssl.Write(cuerpo, 0, cuerpo.Length);
                    ssl.Flush();
                    using (StreamReader sr = new StreamReader(ssl, Encoding.UTF8)) {
                        string resp = sr.ReadToEnd();
                        int sep = resp.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                        // The status line and headers are dropped without checking the status
                        // code, so error bodies are parsed like success. With no blank line the
                        // whole text is returned.
                        return sep < 0 ? resp : resp.Substring(sep + 4);
                    }
                }
            }
        }

        static string Sha(string t) {
            // Lowercase hex SHA-256 of the UTF-8 text, always 64 characters.
            using (SHA256 s = SHA256.Create()) return Hex(s.ComputeHash(Encoding.UTF8.GetBytes(t)));
        }

        static string Hex(byte[] b) {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            // Two lowercase digits per byte, so 0x0F becomes "0f".
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}
