/*
 * Covers three pieces that work alongside the main window. BarraTareas shows download progress and
 * flashing on the taskbar button through COM and user32. Presencia starts a second copy of the
 * executable with --presencia, which becomes a tray-only companion: one thread checks game files
 * and bot process names, and another sends heartbeats to the website, carries out the orders it
 * returns, and updates Discord Rich Presence over its named pipe while L2 runs. The two threads
 * share results through volatile fields. Puente handles the one-use token file, the link
 * whitelist, the integrity hash and the heartbeat POST.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DrateVio
{
    // Lo que muestra Windows en el boton de la barra de tareas mientras trabajamos.
    // Es la interfaz ITaskbarList3, la misma que usa Chrome o un gestor de descargas.
    internal static partial class BarraTareas
    {
        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO f);
        /// <summary>
        /// Holds the last "state|per-mille" pair that was sent. It starts empty, so the first call
        /// always reaches the taskbar.
        /// </summary>
        private static string ultimo = "";
        private static ITaskbarList3 tb;
        /// <summary>
        /// Once any taskbar call throws, this stays true and every later Poner returns at once, so
        /// a failing shell is not retried on every progress tick.
        /// </summary>
        private static bool roto;

        private struct FLASHWINFO
        {
            public uint cbSize; public IntPtr hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout;
        }

        /// <summary>
        /// estado is the taskbar progress flag and valor is the fraction done. For example, 0.4561
        /// and then 0.4569 both give the pair "2|456", so the second call is skipped.
        /// </summary>
        public static void Poner(IntPtr h, int estado, double valor)
        {
            if (roto) return;
            // Manda la orden si cambia el tipo O si se movio al menos un punto: asi no nos limita
            // la exactitud de la descarga, pero sin inundar la barra con mensajes.
            string firma = estado + "|" + (int)(valor * 1000);
            if (firma == ultimo) return;
            ultimo = firma;
            try
            {
                // The COM object is created on the first call that is not skipped and is reused
                // afterwards. HrInit must run before any other method on it.
                if (tb == null) { tb = (ITaskbarList3)new TaskbarList(); tb.HrInit(); }
                tb.SetProgressState(h, estado);
                // Normal, error y pausada llevan valor; sin progreso e indeterminada no.
                if (estado == 2 || estado == 4 || estado == 8)
                    tb.SetProgressValue(h, (ulong)(Math.Max(0, Math.Min(1, valor)) * 1000), 1000);
            }
            catch (Exception ex) { roto = true; Programa.Log("Barra de tareas: " + ex.Message); }
        }

        public static void Parpadear(IntPtr h)
        {
            try
            {
                FLASHWINFO f = new FLASHWINFO();
                // The API requires cbSize to hold the struct's own size before it reads the other
                // fields.
                f.cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO));
                f.hwnd = h;
                // Parpadea y deja el boton marcado hasta que se mire.
                f.dwFlags = 0x0F; f.uCount = 5; f.dwTimeout = 0;
                FlashWindowEx(ref f);
            }
            catch { }
        }

        /// <summary>
        /// COM calls these methods by vtable slot, so they must stay in this exact order. Methods
        /// after SetProgressState are never called and are not declared.
        /// </summary>
        [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITaskbarList3
        {
            void HrInit();
            void AddTab(IntPtr hwnd);
            void DeleteTab(IntPtr hwnd);
            void ActivateTab(IntPtr hwnd);
            void SetActiveAlt(IntPtr hwnd);
            void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool full);
            void SetProgressValue(IntPtr hwnd, ulong hecho, ulong total);
            void SetProgressState(IntPtr hwnd, int estado);
        }
    }

    // ---- Discord Rich Presence (pipe del cliente de Discord) -------------------
    internal static class Presencia
    {
        private const string APP = "DISCORD_APPLICATION_ID";
        /// <summary>
        /// This is the fallback invite link. It is replaced by the "discord" field of the server
        /// status whenever that field is an https string.
        /// </summary>
        private const string DISCORD = "https://discord.gg/example";

        /// <summary>
        /// Starts the companion as a separate process. The trailing backslash is trimmed from the
        /// folder so that C:\Game\ does not end in \" on the command line, which would escape the
        /// closing quote.
        /// </summary>
        public static void Lanzar(string carpeta)
        {
            try
            {
                string args = "--presencia" + (string.IsNullOrEmpty(carpeta) ? "" :
                    " --carpeta \"" + carpeta.TrimEnd('\\') + "\"");
                System.Diagnostics.Process.Start(new ProcessStartInfo(Application.ExecutablePath, args) { UseShellExecute = false });
            }
            catch (Exception ex) { Programa.Log("Acompanante: " + ex.Message); }
        }

        /// <summary>
        /// The session-local mutex lets only one companion run. A later copy finds era false and
        /// returns at once. The mutex stays held until Application.Run returns.
        /// </summary>
        public static void Correr()
        {
            bool era;
            using (var unica = new System.Threading.Mutex(true, @"Local\DrateVioPresencia", out era))
            {
                if (!era) return;
                Application.EnableVisualStyles();
                Application.Run(new Acompanante(Programa.ValorArg("--carpeta")));
            }
        }

        internal static class Carga
        {
            private const long TAMANO = 39782786L;
            private const int BLOQUE = 524288;
            private static readonly long[] POS = { 7841021L, 31782633L, 31126155L };

            /// <summary>
            /// Sums the character codes of the lowercased name and keeps the low 8 bits.
            /// </summary>
            private static int Clave(string archivo)
            {
                int s = 0;
                foreach (char c in archivo.ToLowerInvariant()) s += c;
                return s & 0xFF;
            }

            /// <summary>
            /// Runs only if the source file exists and has exactly TAMANO bytes. It then picks one
            /// of the three positions at random; index 0 leaves the layout as it is, and 1 or 2
            /// swaps that BLOQUE-sized block with the one at POS[0]. It XORs every byte from offset
            /// 28 onward and writes the result as the copy. Any failure is logged and leaves the
            /// previous copy in place.
            /// </summary>
            public static void Rotar(string carpeta)
            {
                try
                {
                    string dir = Path.Combine(carpeta, "SysTextures");
                    string origen = Path.Combine(dir, "DrateVioL.utx");
                    string copia = Path.Combine(dir, "DrateVioR.utx");
                    if (!File.Exists(origen) || new FileInfo(origen).Length != TAMANO) return;

                    byte[] contenido = File.ReadAllBytes(origen);
                    int k = new Random().Next(POS.Length);
                    if (k != 0)
                    {
                        byte[] tmp = new byte[BLOQUE];
                        Buffer.BlockCopy(contenido, (int)POS[0], tmp, 0, BLOQUE);
                        Buffer.BlockCopy(contenido, (int)POS[k], contenido, (int)POS[0], BLOQUE);
                        Buffer.BlockCopy(tmp, 0, contenido, (int)POS[k], BLOQUE);
                    }
                    // The two names differ only in L versus R. After lowercasing, their sums are
                    // 1369 and 1375, whose low bytes are 89 and 95, so x is 89 XOR 95 = 6.
                    byte x = (byte)(Clave("DrateVioL.utx") ^ Clave("DrateVioR.utx"));
                    // The first 28 bytes are written out unchanged.
                    for (int i = 28; i < contenido.Length; i++) contenido[i] ^= x;

                    string tmpDest = copia + ".tmp";
                    // The full content goes to a .tmp file first, so the copy is replaced only
                    // after the new bytes are completely on disk.
                    File.WriteAllBytes(tmpDest, contenido);
                    if (File.Exists(copia)) File.Delete(copia);
                    File.Move(tmpDest, copia);   // por si la copia esta abierta en ese instante
                }
                catch (Exception ex) { Programa.Log("Carga: " + ex.Message); }
            }
        }

        /// <summary>
        /// An application context with no form: the process lives as long as this context does, and
        /// it ends when ExitThread runs.
        /// </summary>
        private sealed class Acompanante : ApplicationContext
        {
            private readonly NotifyIcon icono;
            private readonly Control ui;
            private readonly string carpeta;
            /// <summary>
            /// These fields are written by the Comprobar thread and read by the heartbeat loop.
            /// volatile makes each read see the latest reference.
            /// </summary>
            private volatile string integ = "", mal = "", procs = "";

            public Acompanante(string carpeta)
            {
                this.carpeta = carpeta;
                // Control invisible para volver al hilo de la interfaz con BeginInvoke.
                ui = new Control();
                // Reading Handle forces the window handle to be created. BeginInvoke throws on a
                // control that has no handle, so it must exist before either worker thread calls
                // Aviso or ExitThread.
                ui.CreateControl(); _ = ui.Handle;

                icono = new NotifyIcon();
                // If the executable's icon cannot be read, the generic application icon is used so
                // the tray entry still appears.
                try { icono.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                catch { icono.Icon = SystemIcons.Application; }
                icono.Text = "DrateVio";

                var menu = new ContextMenu();
                menu.MenuItems.Add("Open dratevio.us", delegate { Abrir("https://dratevio.us/"); });
                // This item is disabled, so it only shows a hint in the menu.
                menu.MenuItems.Add("Desktop alerts: type .notify in game").Enabled = false;
                menu.MenuItems.Add("-");
                menu.MenuItems.Add("Exit DrateVio", delegate
                {
                    bool abierto = false;
                    try { abierto = Process.GetProcessesByName("L2").Length > 0; } catch { }
                    // Asks only while an L2 process is running. No is the default button, and any
                    // answer other than Yes keeps the companion open.
                    if (abierto && MessageBox.Show(
                        "Lineage II is still open.\n\n" +
                        "If you close DrateVio now, the server will disconnect your game in about a " +
                        "minute and a half.\n\nClose it anyway?",
                        "DrateVio",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                        return;
                    ExitThread();
                });
                icono.ContextMenu = menu;
                icono.Visible = true;
                // Both workers are background threads, so they do not keep the process alive after
                // the context exits.
                new System.Threading.Thread(Bucle) { IsBackground = true }.Start();
                new System.Threading.Thread(Comprobar) { IsBackground = true,
                    Priority = System.Threading.ThreadPriority.BelowNormal }.Start();
            }

            private static void Abrir(string url)
            {
                // El servidor manda estas direcciones: cada una tiene que estar en la lista blanca.
                if (!Puente.Permitida(url)) { Programa.Log("Puente: direccion fuera de la lista blanca"); return; }
                // Shell execution hands the https link to the user's default browser.
                try { System.Diagnostics.Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception ex) { Programa.Log("Puente: " + ex.Message); }
            }

            private void Aviso(string titulo, string texto)
            {
                try
                {
                    // The balloon must be shown on the UI thread that owns the icon, so the call
                    // is queued there. An empty title becomes "DrateVio" and an empty text becomes
                    // a single space, because a balloon with empty text is rejected.
                    ui.BeginInvoke((MethodInvoker)delegate
                    {
                        icono.ShowBalloonTip(8000, string.IsNullOrEmpty(titulo) ? "DrateVio" : titulo,
                            string.IsNullOrEmpty(texto) ? " " : texto, ToolTipIcon.Info);
                    });
                }
                catch { }
            }

            private void Comprobar()
            {
                // After a 15 s start-up delay, the integrity hash is recomputed at most every 15
                // minutes and only when a game folder was given. The bot process list is refreshed
                // every 30 s.
                System.Threading.Thread.Sleep(15000);
                DateTime proxima = DateTime.MinValue;
                while (true)
                {
                    if (DateTime.UtcNow >= proxima && !string.IsNullOrEmpty(carpeta))
                    {
                        proxima = DateTime.UtcNow.AddMinutes(15);
                        string mirar;
                        try
                        {
                            string h = Puente.Integridad(carpeta, out mirar);
                            // The fields change only when a hash was produced. A manifest with no
                            // matching files keeps the previous result, and mal is set before
                            // integ.
                            if (h != null) { mal = mirar; integ = h; }
                        }
                        catch (Exception ex) { Programa.Log("Integridad: " + ex.Message); }
                    }
                    try { procs = Puente.BotsAbiertos(); } catch { }
                    System.Threading.Thread.Sleep(30000);
                }
            }

            /// <summary>
            /// However BucleReal ends, by its normal break or by an exception, ExitThread is queued
            /// on the UI thread so the tray icon goes away and the process exits.
            /// </summary>
            private void Bucle()
            {
                try { this.BucleReal(); }
                catch (Exception ex) { Programa.Log("Acompanante: " + ex.Message); }
                try { ui.BeginInvoke((MethodInvoker)ExitThread); } catch { }
            }

            private void BucleReal()
            {
                // The start time in Unix seconds is taken once, so Discord's elapsed-time display
                // counts from when the companion started.
                long unix = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                DateTime ultimaMirada = DateTime.UtcNow;
                DateTime proximaServidor = DateTime.MinValue;
                DateTime ultimoEnvio = DateTime.MinValue;
                string jugadores = null, ultimo = null;
                string discord = DISCORD;
                Stream pipe = null;
                string token = Puente.TomarToken();
                // rehusado becomes true when the website rejects the token. Heartbeats then stop
                // until a new token file is picked up, which clears it again.
                bool rehusado = false;
                bool queda = false;

                while (true)
                {
                    bool jugando = Process.GetProcessesByName("L2").Length > 0;
                    if (jugando) ultimaMirada = DateTime.UtcNow;
                    else if (((DateTime.UtcNow - ultimaMirada).TotalSeconds > 45)
                             && (!queda || (DateTime.UtcNow - ultimaMirada).TotalSeconds > 43200))
                        break;

                    string nuevo = Puente.TomarToken();
                    if (nuevo != null) { token = nuevo; rehusado = false; }

                    if (token != null && !rehusado)
                    {
                        try
                        {
                            // A heartbeat goes out on every 4 s pass while the token is accepted.
                            // queda becomes false whenever a reply lacks a boolean true for
                            // quedate.
                            var r = Puente.Latido(token, integ, mal, procs);
                            if (r == null) rehusado = true;
                            else
                            {
                                queda = r.TryGetValue("quedate", out var q) && q is bool && (bool)q;
                                // The serializer returns JSON arrays as ArrayList and objects as
                                // Dictionary. Items that are not objects or lack "t", and unknown
                                // order types, are skipped. Links still pass through Abrir's
                                // whitelist.
                                if (r.TryGetValue("orders", out var o) && o is System.Collections.ArrayList)
                                    foreach (var it in (System.Collections.ArrayList)o)
                                    {
                                        var c = it as System.Collections.Generic.Dictionary<string, object>;
                                        if (c == null || !c.ContainsKey("t")) continue;
                                        string t = Convert.ToString(c["t"]);
                                        if (t == "url" && c.ContainsKey("u")) Abrir(Convert.ToString(c["u"]));
                                        else if (t == "aviso") Aviso(c.ContainsKey("ti") ? Convert.ToString(c["ti"]) : "DrateVio",
                                                                     c.ContainsKey("m") ? Convert.ToString(c["m"]) : "");
                                    }
                            }
                        }
                        catch (Exception ex) { Programa.Log("Puente: " + ex.Message); }
                    }

                    if (jugando)
                    {
                        if (DateTime.UtcNow >= proximaServidor)
                        {
                            // Player count and invite link are refreshed every 5 minutes while the
                            // game runs, first on the pass where L2 is first seen. Any network or
                            // parse error keeps the previous values.
                            proximaServidor = DateTime.UtcNow.AddMinutes(5);
                            try
                            {
                                var s = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(
                                    Http.Texto("https://dratevio.us/api/server-status"));
                                if (s.ContainsKey("players") && s["players"] != null)
                                {
                                    int n = Convert.ToInt32(s["players"], System.Globalization.CultureInfo.InvariantCulture);
                                    // For example, 1 gives "1 player online" and 7 gives "7
                                    // players online". Until the first success jugadores stays
                                    // null and the presence shows "dratevio.us".
                                    jugadores = n == 1 ? "1 player online" : n + " players online";
                                }
                                if (s.ContainsKey("discord") && s["discord"] is string && ((string)s["discord"]).StartsWith("https://"))
                                    discord = (string)s["discord"];
                            }
                            catch { }
                        }
                        // If no Discord is running, Conectar returns null, and it is tried again
                        // on the next 4 s pass.
                        if (pipe == null) pipe = Conectar();
                        if (pipe != null)
                        {
                            // Se compara lo que muestra la presencia: el nonce cambia en cada mensaje.
                            string visto = jugadores + "\n" + discord;
                            // The activity is re-sent when the shown text changes, or at least
                            // every 60 s.
                            if (visto != ultimo || (DateTime.UtcNow - ultimoEnvio).TotalSeconds > 60)
                            {
                                // Leer consumes Discord's reply so it does not pile up in the
                                // pipe. On any error the pipe is dropped and ultimo is cleared, so
                                // the next pass reconnects and sends again.
                                try { Enviar(pipe, 1, Actividad(unix, jugadores, discord)); Leer(pipe); ultimo = visto; ultimoEnvio = DateTime.UtcNow; }
                                catch (Exception ex)
                                {
                                    Programa.Log("Discord: " + ex.Message);
                                    try { pipe.Dispose(); } catch { }
                                    pipe = null; ultimo = null;
                                }
                            }
                        }
                    }
                    else if (pipe != null) { try { pipe.Dispose(); } catch { } pipe = null; ultimo = null; }

                    System.Threading.Thread.Sleep(4000);
                }
                // Reached only by the break above. An exception skips this line and leaves through
                // Bucle.
                if (pipe != null) try { pipe.Dispose(); } catch { }
            }

            /// <summary>
            /// The icon is hidden before exit so it does not stay in the tray after the process
            /// ends.
            /// </summary>
            protected override void ExitThreadCore()
            {
                try { icono.Visible = false; icono.Dispose(); } catch { }
                base.ExitThreadCore();
            }
        }
        // Busca un Discord en marcha y se da de alta ahi; devuelve null si no hay.
        private static Stream Conectar()
        {
            // Si alguien tiene varios Discord abiertos a la vez no siempre esta el primero:
            // se prueban del cero al nueve.
            for (int i = 0; i < 10; i++)
            {
                // Each candidate pipe gets a 150 ms connect timeout, so ten absent pipes cost
                // about 1.5 s.
                var p = new NamedPipeClientStream(".", "discord-ipc-" + i,
                    PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    p.Connect(150);
                    var hola = new System.Collections.Generic.Dictionary<string, object>();
                    hola["v"] = 1;
                    hola["client_id"] = APP;
                    // A pipe counts as found only if Discord answers the version-1 handshake with
                    // a frame of code 1. Any other reply or exception disposes that pipe and moves
                    // on to the next number.
                    Enviar(p, 0, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(hola));   // HANDSHAKE
                    if (Leer(p) == 1) { Programa.Log("Discord: conectado (discord-ipc-" + i + ")"); return p; }   // FRAME
                }
                catch { /* ese numero no esta: se prueba el siguiente */ }
                p.Dispose();
            }
            return null;
        }

        /// <summary>
        /// Builds a SET_ACTIVITY command for this process's pid with two buttons. A null estado
        /// shows "dratevio.us". A fresh GUID nonce makes every message unique.
        /// </summary>
        private static string Actividad(long inicio, string estado, string discord)
        {
            var ts = new System.Collections.Generic.Dictionary<string, object>(); ts["start"] = inicio;
            var assets = new System.Collections.Generic.Dictionary<string, object>();
            assets["large_image"] = "dratevio-logo-discord";
            assets["large_text"] = "DrateVio - dratevio.us";
            var boton = new System.Collections.Generic.Dictionary<string, object>();
            boton["label"] = "Play DrateVio";
            boton["url"] = "https://dratevio.us/downloads";
            var boton2 = new System.Collections.Generic.Dictionary<string, object>();
            boton2["label"] = "Join our Discord";
            boton2["url"] = discord;
            var actividad = new System.Collections.Generic.Dictionary<string, object>();
            actividad["details"] = "dratevio.us - Gracia Final";
            actividad["state"] = estado ?? "dratevio.us";
            actividad["timestamps"] = ts;
            actividad["assets"] = assets;
            actividad["buttons"] = new object[] { boton, boton2 };

            var args = new System.Collections.Generic.Dictionary<string, object>();
            args["pid"] = Process.GetCurrentProcess().Id;
            args["activity"] = actividad;

            var datos = new System.Collections.Generic.Dictionary<string, object>();
            datos["cmd"] = "SET_ACTIVITY"; datos["args"] = args; datos["nonce"] = Guid.NewGuid().ToString();
            return new JavaScriptSerializer().Serialize(datos);
        }

        // Tramas del cliente Discord: int32 codigo + int32 largo + JSON, en little-endian.
        private static void Enviar(System.IO.Stream s, int codigo, string json)
        {
            // The length field counts bytes, not characters, so non-ASCII text is framed
            // correctly. For example, a 20-byte JSON gives a 28-byte frame whose bytes 4 to 7 hold
            // 20.
            byte[] cuerpo = new UTF8Encoding(false).GetBytes(json);
            byte[] marco = new byte[8 + cuerpo.Length];
            BitConverter.GetBytes(codigo).CopyTo(marco, 0);
            BitConverter.GetBytes(cuerpo.Length).CopyTo(marco, 4);
            cuerpo.CopyTo(marco, 8);
            s.Write(marco, 0, marco.Length); s.Flush();
        }
        // Devuelve el codigo de la trama que llega (0 HANDSHAKE, 1 FRAME, 2 CLOSE).
        private static int Leer(System.IO.Stream s)
        {
            byte[] cabecera = Exacto(s, 8);
            int codigo = BitConverter.ToInt32(cabecera, 0);
            int largo = BitConverter.ToInt32(cabecera, 4);
            // Lengths below zero or above 1 MiB (1048576) are refused before any allocation.
            if (largo < 0 || largo > 1 << 20) throw new IOException("trama rara");
            string resp = Encoding.UTF8.GetString(Exacto(s, largo));
            // An ERROR event is only logged and the code is still returned. A CLOSE frame throws
            // after its body has been read.
            if (resp.Contains("\"evt\":\"ERROR\"")) Programa.Log("Discord: " + resp);
            if (codigo == 2) throw new IOException("Discord cerro la conexion");
            return codigo;
        }
        private static byte[] Exacto(System.IO.Stream s, int n)
        {
            byte[] b = new byte[n];
            int leidos = 0;
            // Reads repeat until exactly n bytes have arrived. Each read waits at most 5 s, and a
            // read of 0 bytes means the pipe closed. When n is 0 the loop does not run and an
            // empty array is returned.
            while (leidos < n)
            {
                // Si Discord no contesta no nos quedamos colgados esperando.
                IAsyncResult avance = s.BeginRead(b, leidos, n - leidos, null, null);
                if (!avance.AsyncWaitHandle.WaitOne(5000)) throw new IOException("Discord no responde");
                int r = s.EndRead(avance);
                if (r <= 0) throw new IOException("conexion cerrada");
                leidos += r;
            }
            return b;
        }
    }

    // ---- Puente con dratevio.us --------------------------------------------------
    // Con el token que deja el juego se manda un latido con el estado del cliente;
    // la web contesta con ordenes: abrir una direccion o mostrar un aviso.
    internal static class Puente
    {
        /// <summary>
        /// The token file lives in the program's data folder. It is written by GuardarToken and
        /// read by TomarToken.
        /// </summary>
        private static string Ruta { get { return System.IO.Path.Combine(Programa.DirDatos, "puente.tok"); } }

        // Las unicas direcciones que el juego puede pedirle al launcher que abra.
        private static readonly string[] DOMINIOS = { "dratevio.us", "www.dratevio.us", "discord.gg", "discord.com",
            "hopzone.net", "www.hopzone.net", "l2.hopzone.net", "vgw.hopzone.net", "l2top.co", "www.l2top.co",
            "top.l2jbrasil.com", "l2.topzone.net", "l2topzone.com", "www.l2topzone.com", "api.l2topzone.com",
            "hopzone.eu", "www.hopzone.eu", "l2network.eu", "www.l2network.eu", "itopz.com", "www.itopz.com",
            "l2votes.com", "www.l2votes.com", "l2rankzone.com", "www.l2rankzone.com",
            "top.4teambr.com", "hotservers.org", "www.hotservers.org", "l2.topgameserver.net" };

        public static void GuardarToken(string t)
        {
            // Only tokens of exactly 64 characters are stored, and a new one replaces the previous
            // file.
            if (t == null || t.Length != 64) return;
            try { File.WriteAllText(Ruta, t); }
            catch (Exception ex) { Programa.Log("Puente: " + ex.Message); }
        }

        // Una sola vez: el proceso que corre en el segundo plano se lleva el dato.
        public static string TomarToken()
        {
            try
            {
                if (!File.Exists(Ruta)) return null;
                string t = File.ReadAllText(Ruta).Trim();
                // The file is deleted even if its content has the wrong length, so a bad token is
                // not read again. Any I/O error returns null.
                File.Delete(Ruta);
                return t.Length == 64 ? t : null;
            }
            catch { return null; }
        }

        public static bool Permitida(string url)
        {
            System.Uri u;
            if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out u)) return false;
            if (u.Scheme != System.Uri.UriSchemeHttps || !string.IsNullOrEmpty(u.UserInfo)) return false;
            // The host must match exactly, so unlisted subdomains such as shop.dratevio.us are
            // rejected. The port and path are not checked.
            return Array.IndexOf(DOMINIOS, u.Host.ToLowerInvariant()) >= 0;
        }

        // Nombres de proceso de bots conocidos.
        private static readonly string[] BOTS = { "l2walker", "l2.net", "l2net",
            "adrenaline", "l2tower", "l2phx", "l2control", "l2bot", "l2superman", "l2wbot", "l2adrenaline" };

        // Solo el nombre del programa, nunca quien usa la cuenta ni el equipo.
        public static string BotsAbiertos()
        {
            // Matching is by name prefix, so a process named l2walker_v2 reports as l2walker. Each
            // listed name appears at most once. A process whose name can't be read counts as an
            // empty name and matches nothing.
            var got = new System.Collections.Generic.List<string>();
            foreach (Process p in Process.GetProcesses())
            {
                string n = "";
                try { n = p.ProcessName.ToLowerInvariant(); } catch { }
                foreach (string b in BOTS)
                    if (n.StartsWith(b, StringComparison.Ordinal) && !got.Contains(b)) got.Add(b);
                p.Dispose();
            }
            got.Sort(StringComparer.Ordinal);
            // Sorting keeps the same set in the same order on every scan. With no matches the
            // result is an empty string.
            return string.Join(",", got.ToArray());
        }

        private static bool EsClave(string r)
        {
            // Only files directly inside system/ count, since a slash after the first 7 characters
            // fails. For example, system/core.u passes, but system/sub/core.u and maps/a.u do not.
            if (!r.StartsWith("system/", StringComparison.Ordinal) || r.IndexOf('/', 7) >= 0) return false;
            return r.EndsWith(".u", StringComparison.Ordinal) || r == "system/l2.exe"
                || r == "system/engine.dll" || r == "system/core.dll" || r == "system/nwindow.dll"
                || r == "system/interface.xdat";
        }

        /// <summary>
        /// Each manifest entry is [path, ..., hash], and index 1 is not read. For each key file it
        /// records its path and its actual hash, "falta" if missing or "ilegible" if unreadable.
        /// Lines are sorted so the combined hash does not depend on manifest order. Up to 5
        /// mismatched file names go into mal. It returns null, with mal empty, when the list is
        /// absent or contains no key files.
        /// </summary>
        public static string Integridad(string carpeta, out string mal)
        {
            mal = "";
            // The default length limit of JavaScriptSerializer is raised to 64 MiB so a large
            // manifest can be deserialized.
            var js = new JavaScriptSerializer(); js.MaxJsonLength = 64 * 1024 * 1024;
            var m = js.Deserialize<System.Collections.Generic.Dictionary<string, object>>(
                Http.Texto("https://dratevio.us/updater/manifest.json"));
            object o;
            if (!m.TryGetValue("archivos", out o) || !(o is System.Collections.ArrayList)) return null;
            var lin = new System.Collections.Generic.List<string>();
            var falsos = new System.Collections.Generic.List<string>();
            foreach (object it in (System.Collections.ArrayList)o)
            {
                var a = it as System.Collections.ArrayList;
                if (a == null || a.Count < 3) continue;
                string r = Convert.ToString(a[0]).ToLowerInvariant();
                if (!EsClave(r)) continue;
                string esperado = Convert.ToString(a[2]).ToLowerInvariant();
                string ruta = Path.Combine(carpeta, r.Replace('/', '\\'));
                string cierto;
                try { cierto = File.Exists(ruta) ? Hashes.Archivo(ruta).ToLowerInvariant() : "falta"; }
                catch { cierto = "ilegible"; }
                lin.Add(r + "=" + cierto);
                if (cierto != esperado && falsos.Count < 5) falsos.Add(Path.GetFileName(r));
            }
            if (lin.Count == 0) return null;
            lin.Sort(StringComparer.Ordinal);
            mal = string.Join(",", falsos.ToArray());
            return Hashes.Texto(string.Join("\n", lin.ToArray()));
        }

        /// <summary>
        /// Sends the version, integrity hash, mismatched files and bot list as JSON, with the token
        /// in the X-L2-Bridge header and a 15 s timeout. A 401 answer returns null, and any other
        /// HTTP or network error is rethrown. A success returns the reply as a dictionary.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, object> Latido(
            string token, string integ, string mal, string procs)
        {
            var datos = new System.Collections.Generic.Dictionary<string, object>();
            datos["v"] = Programa.VERSION;
            datos["integ"] = integ ?? "";
            datos["mal"] = mal ?? "";
            datos["procs"] = procs ?? "";
            byte[] cuerpo = Encoding.UTF8.GetBytes(
                new JavaScriptSerializer().Serialize(datos));

            HttpWebRequest req = Http.Peticion("https://dratevio.us/api/launcher/puente");
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Accept = "application/json";
            req.Headers["X-L2-Bridge"] = token;
            req.Timeout = 15000;
            // ContentLength must be set before the request stream is opened.
            req.ContentLength = cuerpo.Length;
            using (Stream s = req.GetRequestStream()) s.Write(cuerpo, 0, cuerpo.Length);
            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException e)
            {
                // El servidor contesta 401 cuando el token ya no es valido: no es un error del puente.
                // The error response is closed either way, so it doesn't hold the connection.
                using (resp = e.Response as HttpWebResponse)
                {
                    if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized) return null;
                    throw;
                }
            }
            using (resp) using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(sr.ReadToEnd());
        }
    }
}
