/*
 * Holds the web session token and display name in static fields and in a file under the data
 * directory. The file is encrypted with DPAPI for the current Windows user, with SAL as extra
 * entropy. Cargar fills the fields, Guardar replaces both, and Borrar clears them and deletes the
 * file. Permiso reads Token and calls Guardar and Borrar.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace DrateVio {
    // La sesion del jugador en la web, guardada cifrada para el usuario actual.
    // No es la licencia: esto solo guarda el token y el nombre.
    internal static class SesionWeb {
        static string Ruta {
            get { return Path.Combine(Programa.DirDatos, "sesion.dat"); }
        }

        public static string Token;
        public static string Nombre;

        public static void Cargar() {
            try {
                if (!File.Exists(Ruta)) return;
                byte[] cifrado = File.ReadAllBytes(Ruta);
                byte[] claro = ProtectedData.Unprotect(cifrado, SAL, DataProtectionScope.CurrentUser);
                string[] l = Encoding.UTF8.GetString(claro).Split('\n');
                // The format is token, newline, name. If the first line is not 64 lowercase hex
                // characters, the fields stay null but the file is kept.
                if (l.Length >= 2 && Regex.IsMatch(l[0], "^[a-f0-9]{64}$")) { Token = l[0]; Nombre = l[1]; }
            } catch (Exception ex) { Programa.Log("Sesion: " + ex.Message); Borrar(); }
        }

        public static void Guardar(string token, string nombre) {
            // The fields are set before writing, so the session is active in memory even if the
            // file write fails.
            Token = token; Nombre = nombre;
            try {
                Directory.CreateDirectory(Programa.DirDatos);
                byte[] claro = Encoding.UTF8.GetBytes(token + "\n" + nombre);
                byte[] cifrado = ProtectedData.Protect(claro, SAL, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(Ruta, cifrado);
            } catch (Exception ex) { Programa.Log("Sesion: " + ex.Message); }
        }

        public static void Borrar() {
            Token = null; Nombre = null;
            try { if (File.Exists(Ruta)) File.Delete(Ruta); } catch { }
        }

        /// <summary>
        /// Protect and Unprotect must use the same bytes, or older files stop decrypting.
        /// </summary>
        static readonly byte[] SAL = Encoding.UTF8.GetBytes("DrateVio-sesion-web");
    }
}
