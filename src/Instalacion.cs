using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace DrateVio {
    // Lo que pasa al final de una instalacion: dejar el launcher en su carpeta y
    // poner el acceso directo en el escritorio.
    internal static class Instalacion {
        // Copia el ejecutable actual a la carpeta indicada (si no esta ya alli) y crea
        // el acceso directo apuntando a esa copia. Si la copia falla, apunta al actual.
        public static void Rematar(string carpeta) {
            string actual = Application.ExecutablePath;
            string destino = Path.Combine(carpeta, "DrateVio.exe");

            try {
                // Paths are compared case-insensitively after normalising, because copying the
                // running file onto itself would fail.
                if (!string.Equals(Path.GetFullPath(actual), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase)) {
                    File.Copy(actual, destino, true);
                }
            } catch (Exception ex) {
                Programa.Log("Copiar launcher: " + ex.Message);
                // If the copy fails, the shortcut points at the running executable, so it always
                // targets a file that exists.
                destino = actual;
            }

            try {
                string sc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DrateVio.lnk");
                // The shell object is reached through its COM ProgID and late-bound calls, so no
                // interop assembly is referenced.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object ws = Activator.CreateInstance(t);
                object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, ws, new object[] { sc });
                Type lt = link.GetType();
                lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { destino });
                lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { carpeta });
                // ",0" picks the first icon embedded in the executable.
                lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { destino + ",0" });
                lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "DrateVio" });
                lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            } catch (Exception ex) {
                Programa.Log("Acceso directo: " + ex.Message);
            }
        }

        // Reconstruye los argumentos actuales (sin --sinauto ni --elevado, que son
        // internos) y les añade extra.
        public static string ArgsConExtra(string extra) {
            StringBuilder sb = new StringBuilder();
            foreach (string a in Programa.Args) {
                if (a == "--sinauto" || a == "--elevado") continue;
                // Arguments containing a space are wrapped in quotes so they stay one argument
                // when the string is parsed again.
                sb.Append(a.IndexOf(' ') >= 0 ? "\"" + a + "\"" : a).Append(' ');
            }
            // Example: args {"-x", "--sinauto", "C:\a b"} with extra "--elevado" give -x "C:\a b"
            // --elevado.
            return sb.Append(extra).ToString();
        }
    }
}
