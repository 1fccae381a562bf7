using System;
using System.IO;
using System.Linq;

namespace DrateVio {
    // Preferencias del jugador entre ejecuciones, en un .ini plano de clave=valor.
    internal static class Ajustes {
        const string Archivo = "launcher.ini";

        static string Ruta { get { return Path.Combine(Programa.DirDatos, Archivo); } }

        public static string Leer(string clave) {
            try {
                foreach (string l in File.ReadAllLines(Ruta)) {
                    int eq = l.IndexOf('=');
                    // The key is the text before the first '=' and the value is everything after
                    // it, so "ruta=a=b" gives "a=b". Lines starting with '=' or with no '=' are
                    // skipped.
                    if (eq > 0 && l.Substring(0, eq) == clave) return l.Substring(eq + 1);
                }
            } catch {}
            // Returns null both when the key is absent and when the file is missing or unreadable.
            return null;
        }

        public static void Guardar(string clave, string valor) {
            try {
                // Only this key's line is replaced; the other keys in the file are kept.
                string[] viejas = File.Exists(Ruta) ? File.ReadAllLines(Ruta) : new string[0];
                File.WriteAllLines(Ruta, viejas.Where(l => !l.StartsWith(clave + "=", StringComparison.Ordinal))
                                               .Concat(new[] { clave + "=" + valor }));
            } catch {}
        }
    }
}
