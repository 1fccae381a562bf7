/*
 * Turns the update manifest JSON into a Manifiesto holding the files to download, the paths to
 * delete, release notes, a changelog and an optional showcase. Leer is the only entry point and
 * fills every list in one pass, running each file, delete and image path through RutaSegura.
 * Missing required keys or wrong shapes throw out of Leer, except in the showcase section, where
 * LeerEscaparate's failures are caught and logged through Programa.Log so the rest of the manifest
 * still loads.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace DrateVio
{
    class Entrada { public string Ruta; public long Tam; public string Hash; public long TamZ; public bool SoloSiFalta;
        /// <summary>
        /// TamZ wins only when it is positive: TamZ 0 and Tam 500 give 500, while TamZ 200 and Tam
        /// 500 give 200.
        /// </summary>
        public long TamDescarga { get { return TamZ > 0 ? TamZ : Tam; } } }

    class Nota { public int Version; public string Fecha; public string Texto; }

    class Registro
    {
        public int Cliente;
        public string Launcher;     // null: el launcher no se toco esa version
        public bool Servidor;
        public string Fecha;
        public int Archivos;
        /// <summary>
        /// Leer only keeps entries that arrive as arrays of exactly three values.
        /// </summary>
        public List<string[]> Cambios = new List<string[]>(); // {tipo, ambito, texto}
    }

    class Escaparate
    {
        public string Etiqueta, Titulo, Texto, Url;
        public string ImgHash, ImgUrl;
        public string FondoHash, FondoUrl;
        /// <summary>
        /// Missing hashes become "-", so an image with only a background gives "-|&lt;hash&gt;",
        /// and the key changes whenever either image changes.
        /// </summary>
        public string Clave { get { return (ImgHash ?? "-") + "|" + (FondoHash ?? "-"); } }
    }

    class Manifiesto
    {
        public static Manifiesto Leer(string json)
        {
            // Raising MaxJsonLength lets large manifests parse instead of failing at the
            // serializer's default limit.
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // A top-level value that is not an object fails this cast, and a missing "version",
            // "base" or "archivos" throws, rejecting the whole manifest.
            var m = (System.Collections.Generic.Dictionary<string, object>)js.DeserializeObject(json);
            var r = new Manifiesto();
            r.Version = Convert.ToInt32(m["version"]);
            r.Base = (string)m["base"];
            r.Ejecutable = m.ContainsKey("ejecutable") ? (string)m["ejecutable"] : @"system/L2.exe";
            r.Total = m.ContainsKey("total") ? Convert.ToInt64(m["total"]) : 0;
            // Every showcase image URL is built from Base, so this check also keeps those
            // downloads on https.
            if (!r.Base.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Bad manifest");
            var l = m.ContainsKey("launcher") ? m["launcher"] as System.Collections.Generic.Dictionary<string, object> : null;
            // When present, the launcher object must carry both "sha256" and "url" keys.
            if (l != null) { r.LauncherHash = ((string)l["sha256"]).ToLowerInvariant(); r.LauncherUrl = (string)l["url"]; }
            // Each file entry is a positional array: path, size, hash, second size, optional flag;
            // one with fewer than four items throws.
            foreach (object o in (object[])m["archivos"])
            {
                var a = (object[])o;
                var e = new Entrada();
                e.Ruta = (string)a[0]; e.Tam = Convert.ToInt64(a[1]); e.Hash = ((string)a[2]).ToLowerInvariant();
                // SoloSiFalta is true only when a fifth value exists and equals 1.
                e.TamZ = Convert.ToInt64(a[3]); e.SoloSiFalta = a.Length > 4 && Convert.ToInt32(a[4]) == 1;
                // Entries with an unsafe path or a hash that is not 64 characters are dropped
                // silently.
                if (RutaSegura(e.Ruta) && e.Hash.Length == 64) r.Archivos.Add(e);
            }
            if (m.ContainsKey("borrar"))
                foreach (object o in (object[])m["borrar"])
                    if (o is string p && RutaSegura(p)) r.Borrar.Add(p);
            if (m.ContainsKey("notas"))
                foreach (object o in (object[])m["notas"])
                {
                    var d = (System.Collections.Generic.Dictionary<string, object>)o;
                    var n = new Nota();
                    n.Version = Convert.ToInt32(d["version"]);
                    n.Fecha = d.ContainsKey("fecha") ? (string)d["fecha"] : "";
                    n.Texto = d.ContainsKey("texto") ? (string)d["texto"] : "";
                    r.Notas.Add(n);
                }

            // Historial estructurado. Los manifiestos viejos no lo traen: entonces se arma
            // desde las notas, con un cambio sin detalle por cada una.
            if (m.ContainsKey("changelog") && m["changelog"] is object[])
            {
                foreach (object o in (object[])m["changelog"])
                {
                    // Changelog items that are not objects are skipped.
                    var d = o as System.Collections.Generic.Dictionary<string, object>;
                    if (d == null) continue;
                    var e = new Registro();
                    e.Cliente = d.ContainsKey("cliente") ? Convert.ToInt32(d["cliente"]) : 0;
                    // Stays null when absent, which the Registro field treats as "launcher
                    // untouched".
                    e.Launcher = d.ContainsKey("launcher") ? Convert.ToString(d["launcher"]) : null;
                    e.Servidor = d.ContainsKey("servidor") && Convert.ToBoolean(d["servidor"]);
                    e.Fecha = d.ContainsKey("fecha") ? Convert.ToString(d["fecha"]) : "";
                    e.Archivos = d.ContainsKey("archivos") ? Convert.ToInt32(d["archivos"]) : 0;
                    if (d.ContainsKey("cambios") && d["cambios"] is object[])
                        foreach (object c in (object[])d["cambios"])
                        {
                            var a = c as object[];
                            if (a != null && a.Length == 3)
                                e.Cambios.Add(new string[] { Convert.ToString(a[0]), Convert.ToString(a[1]), Convert.ToString(a[2]) });
                        }
                    r.Registro.Add(e);
                }
            }
            else
            {
                // Un registro por cada nota.
                foreach (Nota n in r.Notas)
                {
                    var e = new Registro();
                    e.Cliente = n.Version; e.Fecha = n.Fecha;
                    // Fallback records get type "chore" and an empty scope, with the note text as
                    // the single change.
                    e.Cambios.Add(new string[] { "chore", "", n.Texto });
                    r.Registro.Add(e);
                }
            }

            // Escaparate. Se lee aparte: un manifiesto viejo o a medias jamas puede
            // tirar abajo el launcher por algo que es secundario.
            try { r.Escaparate = LeerEscaparate(m, r.Base); }
            catch (Exception e) { Programa.Log("Escaparate: " + e.Message); }
            return r;
        }

        // Cualquier dato que no cuadre deja el escaparate apagado. Nunca el launcher.
        static Escaparate LeerEscaparate(System.Collections.Generic.Dictionary<string, object> m, string urlBase)
        {
            var esc = m.ContainsKey("escaparate")
                ? m["escaparate"] as System.Collections.Generic.Dictionary<string, object> : null;
            // No "escaparate" object means no showcase.
            if (esc == null) return null;
            var o = new Escaparate();
            var d = esc.ContainsKey("destacado")
                ? esc["destacado"] as System.Collections.Generic.Dictionary<string, object> : null;
            if (d != null && d.ContainsKey("titulo"))
            {
                o.Titulo = Convert.ToString(d["titulo"]);
                o.Texto = d.ContainsKey("texto") ? Convert.ToString(d["texto"]) : "";
                o.Etiqueta = d.ContainsKey("etiqueta") ? Convert.ToString(d["etiqueta"]) : "FEATURED";
                // Solo enlaces https: el resto se tira.
                string u = d.ContainsKey("url") ? Convert.ToString(d["url"]) : null;
                if (u != null && u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) o.Url = u;
                // The featured image is read only when there is a title.
                Imagen(d, urlBase, out o.ImgHash, out o.ImgUrl);
            }
            var fon = esc.ContainsKey("fondo")
                ? esc["fondo"] as System.Collections.Generic.Dictionary<string, object> : null;
            if (fon != null) Imagen(fon, urlBase, out o.FondoHash, out o.FondoUrl);
            // Sin nada usable no hay escaparate.
            if (o.Titulo == null && o.FondoHash == null) return null;
            return o;
        }

        // La imagen se pide por el hash: una ruta rara del manifiesto no puede escaparse.
        static void Imagen(System.Collections.Generic.Dictionary<string, object> d,
            string urlBase, out string hash, out string url)
        {
            // Both outputs start null so every early return leaves the image unset.
            hash = url = null;
            var i = d.ContainsKey("imagen")
                ? d["imagen"] as System.Collections.Generic.Dictionary<string, object> : null;
            if (i == null) return;
            // A missing "sha256" or "blob" key throws here, which Leer's try around LeerEscaparate
            // catches.
            string h = Convert.ToString(i["sha256"]).ToLowerInvariant();
            string b = Convert.ToString(i["blob"]);
            if (h.Length != 64 || !RutaSegura(b) || b.IndexOfAny(new char[] { '?', '#', '%' }) >= 0) return;
            hash = h; url = urlBase + b;
        }

        /// <summary>
        /// Accepts only relative paths with no colon, no leading slash or backslash, no "." or ".."
        /// segment and no invalid path characters: "data/x.dat" passes, while "a/../b" and "C:\x"
        /// fail.
        /// </summary>
        public static bool RutaSegura(string r)
        {
            if (string.IsNullOrEmpty(r) || r.IndexOf(':') >= 0 || r.StartsWith("/") || r.StartsWith("\\")) return false;
            foreach (string p in r.Split('/', '\\'))
                if (p == ".." || p == ".") return false;
            return r.IndexOfAny(System.IO.Path.GetInvalidPathChars()) < 0;
        }

        public List<Entrada> Archivos = new List<Entrada>();
        public List<string> Borrar = new List<string>();
        public List<Nota> Notas = new List<Nota>();
        public List<Registro> Registro = new List<Registro>();
        public Escaparate Escaparate;
        public int Version;
        public string Base, Ejecutable;
        public long Total;
        public string LauncherHash, LauncherUrl;
    }
}
