/*
 * Starts the launcher: it handles protocol links, sets up the per-user data folder and session,
 * then runs one of several single-purpose modes chosen by flags or the main window. Before the
 * window opens, a named mutex keeps one instance per session, with a wait when the process
 * relaunches itself. Log writes timestamped lines to a size-capped file in that folder and never
 * throws.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace DrateVio
{
    static class Programa
    {
        public const string VERSION = "1.5.8";
        public const string MANIFIESTO = "https://game.example/updater/manifest.json";
        public const string WEB = "https://game.example/";
        public const string EXE_JUEGO = @"system\L2.exe";

        public static string[] Args;
        public static string DirDatos;

        [STAThread]
        static void Main(string[] args)
        {
            // Un enlace dratevio:// llega como argumento, a veces con comillas y espacios:
            // '"dratevio://crear?codigo=ABC"'. En ese caso no se usa ningun otro argumento.
            foreach (string x in args)
                if (x != null && x.TrimStart('"', ' ').StartsWith("dratevio:", StringComparison.OrdinalIgnoreCase))
                {
                    // Dropping every argument keeps link text from ever being read as a flag.
                    args = new string[0];
                    break;
                }
            Args = args;
            DirDatos = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrateVio");
            // Errors are ignored; Log swallows its own write failures later.
            try { Directory.CreateDirectory(DirDatos); } catch { }
            SesionWeb.Cargar();

            if (Array.IndexOf(args, "--permiso") >= 0)
            {
                Log("Permiso (prueba): " + Permiso.Pedir());
                return;
            }
            // Forces TLS 1.2 for the https manifest and downloads; a failure to set it is ignored.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            ServicePointManager.DefaultConnectionLimit = 8;
            ServicePointManager.Expect100Continue = false;

            if (TieneArg("--presencia")) { Presencia.Correr(); return; }

            string colocar = ValorArg("--colocar-launcher");
            if (colocar != null)
            {
                // Se reintenta varias veces: mejor insistir que dejar al usuario sin launcher.
                for (int i = 0; i < 40; i++)
                    try { Motor.Colocar(Application.ExecutablePath, colocar); Log("Launcher colocado con permisos en " + colocar); Environment.Exit(0); }
                    catch (Exception e) { if (i == 39) Log("No se pudo colocar el launcher: " + e.Message); Thread.Sleep(250); }
                Environment.Exit(1);
            }

            // Si quedo el ejecutable anterior de una actualizacion, se borra.
            try { File.Delete(Application.ExecutablePath + ".old"); } catch { }

            bool primera;
            // The "Local\" prefix scopes the mutex to the current user session.
            var mutex = new Mutex(true, "Local\\DrateVioLauncher", out primera);
            // Al relanzarse a si mismo el mutex lo tiene el proceso anterior hasta que sale,
            // asi que en esos casos se espera a que se libere.
            if (!primera)
                try { primera = mutex.WaitOne(TieneArg("--elevado") || TieneArg("--sinauto") || TieneArg("--relanzar") ? 8000 : 0); }
                catch (AbandonedMutexException) { primera = true; }
            if (!primera) return;

            Protocolo.Registrar();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Ventana());
            // Released after the window closes so a later launch can take it.
            try { mutex.ReleaseMutex(); } catch { }
        }

        public static bool TieneArg(string a)
        {
            foreach (string x in Args)
                if (string.Equals(x, a, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static string ValorArg(string a)
        {
            // The loop stops one short so a flag with no following value returns null;
            // {"--colocar-launcher", "C:\x"} returns "C:\x".
            for (int i = 0; i < Args.Length - 1; i++)
                if (string.Equals(Args[i], a, StringComparison.OrdinalIgnoreCase)) return Args[i + 1];
            return null;
        }

        public static void Log(string texto)
        {
            try
            {
                string f = Path.Combine(DirDatos, "launcher.log");
                // Past 1 MiB (1048576 bytes) the log is deleted and restarted instead of growing.
                if (File.Exists(f) && new FileInfo(f).Length > 1048576) File.Delete(f);
                File.AppendAllText(f, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + texto + Environment.NewLine);
            }
            catch { }
        }
    }
}
