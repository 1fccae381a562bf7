/*
 * Keeps, for each game folder, a text file of SHA-256 hashes computed earlier, keyed by relative
 * path, so unchanged files need not be reread. The constructor loads that file. Hash returns a
 * stored value only when the file's current length and UTC write ticks match the stored ones,
 * Poner records a new entry, and Guardar writes the whole dictionary back. Hashes supplies the
 * file and string digests and the lowercase hex form used both for the cache file name and for the
 * stored values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DrateVio
{
    // Recordatorio de los hash ya calculados: sin esto, en cada arranque habria que
    // releer todo el juego para comprobar. Se invalida solo si cambia el tamano o la fecha.
    internal class Cache
    {
        private readonly string ruta;
        /// <summary>
        /// Each value is the whole stored line split on tabs: path, length, write ticks, hash. Keys
        /// compare ignoring case.
        /// </summary>
        private readonly Dictionary<string, string[]> datos =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        public Cache(string carpeta)
        {
            // The name takes the first 12 hex characters of the SHA-256 of the lower-cased folder
            // path, so different casings of one path share a cache file.
            ruta = Path.Combine(Programa.DirDatos,
                "cache-" + Hashes.Texto(carpeta.ToLowerInvariant()).Substring(0, 12) + ".txt");
            try
            {
                // A missing or unreadable file leaves the cache empty. Lines without exactly four
                // fields are skipped, and a later line for the same path overwrites an earlier
                // one.
                foreach (string linea in File.ReadAllLines(ruta))
                {
                    string[] t = linea.Split('\t');
                    if (t.Length == 4) datos[t[0]] = t;
                }
            }
            catch { }
        }

        public string Hash(string rel, FileInfo fi)
        {
            string[] t;
            if (datos.TryGetValue(rel, out t)
                && t[1] == fi.Length.ToString(CultureInfo.InvariantCulture)
                && t[2] == fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture))
                return t[3];
            return null;
        }

        public void Poner(string rel, FileInfo fi, string hash)
        {
            // Refresh rereads length and write time, because the FileInfo passed in may hold
            // values read before the file was hashed or written.
            fi.Refresh();
            datos[rel] = new[] { rel, fi.Length.ToString(CultureInfo.InvariantCulture),
                                 fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture), hash };
        }

        public void Guardar()
        {
            try
            {
                var sb = new StringBuilder();
                foreach (string[] t in datos.Values) sb.Append(string.Join("\t", t)).Append('\n');
                File.WriteAllText(ruta, sb.ToString());
            }
            catch (Exception ex) { Programa.Log("Cache: " + ex.Message); }
        }
    }

    internal static class Hashes
    {
        public static string Archivo(string p)
        {
            using (FileStream f = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20))
            using (System.Security.Cryptography.SHA256 sha = new System.Security.Cryptography.SHA256CryptoServiceProvider())
                return Hex(sha.ComputeHash(f));
        }

        public static string Texto(string s)
        {
            using (System.Security.Cryptography.SHA256 sha = new System.Security.Cryptography.SHA256CryptoServiceProvider())
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            // Two lowercase hex digits per byte, so a 32-byte SHA-256 gives 64 characters.
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}
