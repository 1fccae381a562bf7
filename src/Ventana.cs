/*
 * Runs the launcher's main window. A 250 ms timer polls the update engine for its phase, progress
 * and messages, and turns them into the title, the detail line, the progress bar, the taskbar
 * state and the main button's label and enabled state. The main button acts on the same phase to
 * pause, play, install or retry. Every engine run goes through Correr, which drops calls while the
 * engine is busy. Network work (play permission, account forms, social sign-in, showcase images,
 * server status) runs on background threads through EnFondo, and its results come back to the UI
 * thread, where the timer tick reads the shared fields aviso, jugando and instalar.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DrateVio
{
    // La ventana principal: muestra lo que hace el motor, el boton de jugar, las
    // novedades, el escaparate y el estado del servidor.
    internal class Ventana : Form
    {
        /// <summary>
        /// One engine for the whole life of the window: Tick reads its state and Correr starts its
        /// runs.
        /// </summary>
        private readonly Motor motor = new Motor();
        /// <summary>
        /// Polls four times a second. It starts only once the form is shown, after the first run
        /// has begun.
        /// </summary>
        private readonly Timer reloj = new Timer { Interval = 250 };
        private readonly Label titulo = new Label(), detalle = new Label(), estado = new Label();
        private readonly ProgressBar barra = new ProgressBar();
        private readonly Button principal = new Button { Name = "principal" };
        private readonly Button carpeta = new Button { Text = "Choose folder…" };
        private readonly Button revisar = new Button { Text = "Check all files" };
        private readonly TextBox noticias = new TextBox();
        private readonly Panel escaparate = new Panel();
        private readonly Label escEtiqueta = new Label(), escTitulo = new Label(), escTexto = new Label();
        private readonly PictureBox escImagen = new PictureBox();

        // La cuenta: el enlace de arriba y los paneles de entrar, alta y clave olvidada.
        private readonly LinkLabel cuenta = new LinkLabel { Name = "cuenta" };
        private readonly Panel panelEntrar = new Panel(), panelAlta = new Panel(), panelOlvido = new Panel();
        /// <summary>
        /// Assigned in CrearPaneles rather than inline, which is why these fields are not readonly.
        /// </summary>
        private TextBox correoEntrar, claveEntrar, codigoEntrar, nombreAlta, correoAlta, telefonoAlta, cuentaAlta, claveAlta, correoOlvido;
        private readonly Label mensajeEntrar = new Label(), mensajeAlta = new Label(), mensajeOlvido = new Label();
        private readonly CheckBox aceptaAlta = new CheckBox { Name = "aceptaAlta", Text = "I agree to the terms and the privacy policy" };
        /// <summary>
        /// Marks the sign-up field that the server rejected; Registrar clears it at the start of
        /// each attempt.
        /// </summary>
        private readonly ErrorProvider errores = new ErrorProvider();
        /// <summary>
        /// Social sign-in buttons keyed by method name. They stay hidden until Mostrar learns which
        /// methods are enabled.
        /// </summary>
        private readonly Dictionary<string, Button> sociales = new Dictionary<string, Button>();
        /// <summary>
        /// Loopback listener for the social sign-in callback. Only one exists at a time: a new
        /// attempt closes it, and so does closing the form.
        /// </summary>
        private HttpListener escucha;

        // La ultima corrida: con que bandera de instalar, y si seguia en marcha en el tick anterior.
        private bool instalar;
        /// <summary>
        /// Lets Tick see the edge from busy to idle: the value is saved at the end of each tick and
        /// compared on the next one.
        /// </summary>
        private bool corria;
        /// <summary>
        /// True from the Play click until TrasPermiso runs. Meanwhile Botones keeps the main,
        /// folder and check buttons disabled.
        /// </summary>
        private bool jugando;
        // Lo que dijo Jugar: tapa el detalle del motor hasta la proxima corrida.
        private string aviso;
        /// <summary>
        /// The manifest already rendered into the news box. It is compared by reference, so the
        /// text is rebuilt only when the engine holds a different manifest object.
        /// </summary>
        private Manifiesto mostrado;
        /// <summary>
        /// Key of the showcase last loaded, so a new manifest that carries the same showcase does
        /// not fetch its images again.
        /// </summary>
        private string claveEscaparate;
        /// <summary>
        /// Where a click on the showcase goes. It stays null until a showcase loads, and clicks do
        /// nothing until then.
        /// </summary>
        private string urlEscaparate;
        /// <summary>
        /// Next UTC time to poll the server status. MinValue makes the very first tick poll at
        /// once.
        /// </summary>
        private DateTime proximoEstado = DateTime.MinValue;

        /// <summary>
        /// Builds the fixed 900x560 layout, wires the events and picks the game folder. No engine
        /// run starts until the Shown event.
        /// </summary>
        public Ventana()
        {
            Text = "DrateVio " + Programa.VERSION;
            ClientSize = new Size(900, 560);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(24, 24, 30);
            ForeColor = Color.White;
            BackgroundImageLayout = ImageLayout.Stretch;
            // The icon is optional: if extracting it fails, the default icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Poner(titulo, 20, 380, 560, 30, new Font(Font.FontFamily, 14f, FontStyle.Bold));
            Poner(detalle, 20, 412, 560, 40, null);
            Poner(estado, 600, 34, 280, 80, null);
            cuenta.SetBounds(600, 10, 280, 20);
            cuenta.AutoSize = true;
            cuenta.LinkColor = Color.Gold;
            cuenta.Click += delegate { Cuenta(); };
            barra.SetBounds(20, 460, 560, 22);
            // The bar runs from 0 to 1000, so Tick can map a 0..1 fraction with per-mille
            // resolution.
            barra.Maximum = 1000;
            principal.SetBounds(600, 440, 280, 60);
            principal.Font = new Font(Font.FontFamily, 14f, FontStyle.Bold);
            principal.Click += delegate { Principal(); };
            carpeta.SetBounds(600, 510, 135, 30);
            carpeta.Click += delegate { ElegirCarpeta(); };
            revisar.SetBounds(745, 510, 135, 30);
            // Starts a run with revisarTodo true and installing off. The tests show that a full
            // check finds damage the cache misses.
            revisar.Click += delegate { Correr(true, false); };
            noticias.SetBounds(20, 20, 560, 340);
            noticias.Multiline = true;
            noticias.ReadOnly = true;
            noticias.ScrollBars = ScrollBars.Vertical;
            noticias.BackColor = Color.FromArgb(36, 36, 44);
            noticias.ForeColor = Color.White;

            escaparate.SetBounds(600, 120, 280, 300);
            escaparate.Visible = false;
            escaparate.Cursor = Cursors.Hand;
            escEtiqueta.SetBounds(0, 0, 280, 18);
            escTitulo.SetBounds(0, 20, 280, 24);
            escTitulo.Font = new Font(Font.FontFamily, 11f, FontStyle.Bold);
            escImagen.SetBounds(0, 48, 280, 160);
            escImagen.SizeMode = PictureBoxSizeMode.Zoom;
            escTexto.SetBounds(0, 212, 280, 88);
            foreach (Control c in new Control[] { escEtiqueta, escTitulo, escImagen, escTexto })
            {
                // Each child forwards its clicks, so the whole showcase acts as one link.
                // urlEscaparate is read at click time, so the link follows later loads.
                c.Click += delegate { if (urlEscaparate != null) Abrir(urlEscaparate); };
                escaparate.Controls.Add(c);
            }
            Controls.AddRange(new Control[] { titulo, detalle, estado, barra, principal, carpeta, revisar, noticias, escaparate, cuenta });
            // The account panels are created after the main controls and brought to the front, so
            // when shown they cover the news area.
            CrearPaneles();
            MostrarCuenta();

            // La carpeta del juego: la de la linea de ordenes, la guardada o la del propio launcher.
            motor.Carpeta = Programa.ValorArg("--carpeta") ?? Ajustes.Leer("carpeta")
                ?? Path.GetDirectoryName(Application.ExecutablePath);
            reloj.Tick += delegate { Tick(); };
            // The first run happens here, installing only when --instalar was passed. Tick is
            // called once right away so the window reflects the run without waiting 250 ms.
            Shown += delegate { Correr(false, Programa.TieneArg("--instalar")); reloj.Start(); Tick(); };
            // Closing the listener makes a pending GetContext in Esperar throw, which ends that
            // background thread with a null result.
            FormClosed += delegate { reloj.Stop(); if (escucha != null) escucha.Close(); };
        }

        /// <summary>
        /// Positions a label with a transparent background; a null font keeps the form's default
        /// font.
        /// </summary>
        private void Poner(Label l, int x, int y, int w, int h, Font f)
        {
            l.SetBounds(x, y, w, h);
            l.BackColor = Color.Transparent;
            if (f != null) l.Font = f;
        }

        /// <summary>
        /// The only entry point for engine runs: a call while the engine is busy is dropped. It
        /// records the install flag so that the Retry button and the timed retry reuse it, and it
        /// clears aviso so the engine's own detail shows again.
        /// </summary>
        private void Correr(bool revisarTodo, bool instalar)
        {
            if (motor.Ocupado) return;
            this.instalar = instalar;
            aviso = null;
            motor.Arrancar(revisarTodo, instalar);
        }

        /// <summary>
        /// Runs on the UI thread and is the only place that copies engine state to the controls. It
        /// also drives the timed retry, the close after Reiniciando and the once-a-minute status
        /// poll.
        /// </summary>
        private void Tick()
        {
            string e, d;
            // Leer gives the title and detail together; the detail is replaced below while
            // downloading.
            motor.Leer(out e, out d);
            Fase f = motor.Fase;
            bool ocupado = motor.Ocupado;
            titulo.Text = e;

            int tarea = 0;
            double valor = 0;
            if (f == Fase.Descargando)
            {
                // The download thread updates HechoBytes, so it is read with Interlocked.Read; in
                // a 32-bit process a plain 64-bit read could tear.
                long hecho = System.Threading.Interlocked.Read(ref motor.HechoBytes), total = motor.TotalBytes;
                long vel = motor.Velocidad();
                valor = total > 0 ? (double)hecho / total : 0;
                // Example: 50 MB done of 200 MB at 5 MB/s shows 30 seconds left, from (200-50)/5.
                // When the speed is 0, the rate and time part is left out, which also avoids
                // dividing by zero.
                d = Formato.Bytes(hecho) + " of " + Formato.Bytes(total)
                    + (vel > 0 ? " · " + Formato.Bytes(vel) + "/s · " + Formato.Tiempo((total - hecho) / vel) : "");
                // Taskbar code 8 is used while paused and 2 while transferring. Below, 1 is used
                // while starting and 4 on error, and 0 otherwise.
                tarea = motor.Pausado ? 8 : 2;
            }
            else if (f == Fase.Revisando)
            {
                // File check progress is files done over the total; a total of 0 gives 0 instead
                // of dividing.
                valor = motor.TotalArch > 0 ? (double)motor.HechoArch / motor.TotalArch : 0;
                tarea = 2;
            }
            else if (f == Fase.Iniciando) tarea = 1;
            else if (f == Fase.Error) tarea = 4;
            // A message from Jugar or TrasPermiso hides the engine detail until the next Correr
            // clears it.
            detalle.Text = aviso ?? d;
            // The fraction is clamped to 0..1 first, so a count past its total cannot push Value
            // above Maximum and throw.
            barra.Value = (int)(Math.Max(0, Math.Min(1, valor)) * 1000);
            BarraTareas.Poner(Handle, tarea, valor);

            // Flashes only on the tick where the previous tick saw the engine busy and now it is
            // idle in Listo.
            if (corria && !ocupado && f == Fase.Listo) BarraTareas.Parpadear(Handle);
            corria = ocupado;
            // Otro proceso del launcher sigue el trabajo: este se cierra.
            if (f == Fase.Reiniciando && !ocupado) { Close(); return; }
            // Timed retry: once ReintentoEn has passed and the engine is idle, rerun with the last
            // install flag. The tests show delays of about 15 and then 30 seconds after failed
            // connections.
            if (!ocupado && motor.ReintentoEn.HasValue && DateTime.UtcNow >= motor.ReintentoEn.Value)
                Correr(false, instalar);

            Botones(f, ocupado);
            // Rendering happens only when the engine holds a manifest object that differs from the
            // one already shown.
            if (motor.Man != null && motor.Man != mostrado)
            {
                mostrado = motor.Man;
                noticias.Text = Noticias(mostrado);
                if (mostrado.Escaparate != null && mostrado.Escaparate.Clave != claveEscaparate)
                {
                    claveEscaparate = mostrado.Escaparate.Clave;
                    CargarEscaparate(mostrado.Escaparate);
                }
            }
            // Status is fetched at most once a minute. The next time is set before the fetch
            // starts, so a slow request does not start another fetch on the following ticks.
            if (DateTime.UtcNow >= proximoEstado)
            {
                proximoEstado = DateTime.UtcNow.AddMinutes(1);
                EnFondo(LeerEstado, r => estado.Text = Estado(r));
            }
        }

        /// <summary>
        /// Maps the phase to the main button's label; that label then decides whether the button is
        /// enabled. The phases handled here must match the cases in Principal.
        /// </summary>
        private void Botones(Fase f, bool ocupado)
        {
            switch (f)
            {
                case Fase.Descargando: principal.Text = motor.Pausado ? "Resume" : "Pause"; break;
                case Fase.Listo: case Fase.SinConexion: principal.Text = "Play"; break;
                case Fase.SinCliente: principal.Text = "Install"; break;
                case Fase.Error: principal.Text = "Retry"; break;
                default: principal.Text = "Please wait"; break;
            }
            // While downloading, the button stays live even though the engine is busy, so Pause
            // and Resume work. Other phases need the engine idle and a label other than Please
            // wait.
            principal.Enabled = !jugando && (f == Fase.Descargando || (!ocupado && principal.Text != "Please wait"));
            carpeta.Enabled = revisar.Enabled = !ocupado && !jugando;
        }

        /// <summary>
        /// Acts on the phase at click time, which may be newer than the label shown if no tick has
        /// run since the phase changed. Phases not listed do nothing.
        /// </summary>
        private void Principal()
        {
            switch (motor.Fase)
            {
                // The current download holds off while Pausado is true and continues once it is
                // cleared, as the pause test shows.
                case Fase.Descargando: motor.Pausado = !motor.Pausado; break;
                case Fase.Listo: case Fase.SinConexion: Jugar(); break;
                // Install always runs with instalar true, while Retry reuses the flag of the last
                // run.
                case Fase.SinCliente: Correr(false, true); break;
                case Fase.Error: Correr(false, instalar); break;
            }
        }

        private void ElegirCarpeta()
        {
            // With no folder set, an empty SelectedPath lets the dialog open at its default.
            using (var dlg = new FolderBrowserDialog { SelectedPath = motor.Carpeta ?? "" })
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // A newly chosen folder starts a normal run at once, without installing.
                    motor.Carpeta = dlg.SelectedPath;
                    Correr(false, false);
                }
        }

        // --- jugar ---

        private void Jugar()
        {
            // Sets jugando and disables the button right away, before the next tick, so a second
            // click cannot start a second launch.
            jugando = true;
            principal.Enabled = false;
            aviso = "Checking your account...";
            // The folder and the executable are captured on the UI thread, so the background work
            // does not read the engine.
            string carpetaJuego = motor.Carpeta;
            // Falls back to Programa.EXE_JUEGO when no manifest has loaded.
            string exe = motor.Man != null ? motor.Man.Ejecutable : Programa.EXE_JUEGO;
            EnFondo(() =>
            {
                string r = Permiso.Pedir();
                // Any result other than ok skips the launch and goes straight to TrasPermiso.
                if (r != "ok") return r;
                Presencia.Carga.Rotar(carpetaJuego);
                // The manifest path may use either separator; both are normalized to the local one
                // before combining.
                string ruta = Path.Combine(carpetaJuego, exe.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));
                // Starts the executable directly, without the shell, with its own folder as the
                // working directory.
                try { Process.Start(new ProcessStartInfo(ruta) { WorkingDirectory = Path.GetDirectoryName(ruta), UseShellExecute = false }); }
                catch (Exception ex) { Programa.Log("Juego: " + ex.Message); return "error: " + ex.Message; }
                Presencia.Lanzar(carpetaJuego);
                return r;
            }, TrasPermiso);
        }

        /// <summary>
        /// Runs on the UI thread with the permission result. ok closes the launcher, update starts
        /// a plain run, and every other result sets aviso, which Tick shows in the detail line.
        /// </summary>
        private void TrasPermiso(string r)
        {
            jugando = false;
            aviso = null;
            if (r == "ok") { Close(); return; }
            if (r == "update") { Correr(false, false); return; }
            // A login result also opens the log in panel.
            if (r == "login") { aviso = "Log in to play."; MostrarCuenta(); Mostrar(panelEntrar); }
            else if (r == "sincuenta") aviso = "Your account has no game account yet. Create one on dratevio.us.";
            else if (r == "banned") aviso = "This account is banned.";
            else aviso = "Couldn't start the game: " + Formato.Corto(r);
        }

        // --- cuenta ---

        private void CrearPaneles()
        {
            // Fields sit at 30-pixel steps from y 50. The code row at 110 stays hidden until the
            // server asks for it.
            Panel p = Nuevo(panelEntrar, "Log in");
            correoEntrar = Campo(p, "correoEntrar", "Email", 50);
            claveEntrar = Campo(p, "claveEntrar", "Password", 80);
            claveEntrar.UseSystemPasswordChar = true;
            codigoEntrar = Campo(p, "codigoEntrar", "Code", 110);
            // Campo names each label after its field plus Etiqueta; that name is how the code's
            // label is found here and again in Entrar.
            codigoEntrar.Visible = p.Controls["codigoEntrarEtiqueta"].Visible = false;
            Boton(p, "Log in", 140, Entrar);
            Poner(mensajeEntrar, 20, 175, 520, 40, null);
            p.Controls.Add(mensajeEntrar);
            Enlace(p, "Create an account", 20, 220, panelAlta);
            Enlace(p, "Forgot your password?", 200, 220, panelOlvido);
            int x = 20;
            foreach (string m in new[] { "google", "facebook", "discord" })
            {
                // Each click handler captures its own copy of the method name.
                string metodo = m;
                // The label capitalizes the first letter, so "discord" becomes "Sign in with
                // Discord".
                var b = new Button { Name = metodo, Text = "Sign in with " + char.ToUpperInvariant(m[0]) + m.Substring(1), Visible = false };
                b.SetBounds(x, 260, 170, 30);
                b.Click += delegate { Social(metodo); };
                p.Controls.Add(b);
                sociales[metodo] = b;
                // Buttons are 170 pixels wide at 180-pixel steps, so they sit at x 20, 200 and
                // 380.
                x += 180;
            }

            p = Nuevo(panelAlta, "Create an account");
            nombreAlta = Campo(p, "nombreAlta", "Name", 50);
            correoAlta = Campo(p, "correoAlta", "Email", 80);
            telefonoAlta = Campo(p, "telefonoAlta", "Phone", 110);
            cuentaAlta = Campo(p, "cuentaAlta", "Game account", 140);
            claveAlta = Campo(p, "claveAlta", "Password", 170);
            claveAlta.UseSystemPasswordChar = true;
            aceptaAlta.SetBounds(140, 200, 380, 22);
            p.Controls.Add(aceptaAlta);
            Boton(p, "Create account", 230, Registrar);
            Poner(mensajeAlta, 20, 265, 520, 40, null);
            p.Controls.Add(mensajeAlta);

            p = Nuevo(panelOlvido, "Forgot your password");
            correoOlvido = Campo(p, "correoOlvido", "Email", 50);
            Boton(p, "Send reset link", 80, Olvido);
            Poner(mensajeOlvido, 20, 115, 520, 40, null);
            p.Controls.Add(mensajeOlvido);
        }

        /// <summary>
        /// Sets up a panel over the news area with a title and a Close link, adds it to the form
        /// hidden and on top, and returns it so the caller can add fields.
        /// </summary>
        private Panel Nuevo(Panel p, string texto)
        {
            p.SetBounds(20, 20, 560, 340);
            p.BackColor = Color.FromArgb(36, 36, 44);
            p.Visible = false;
            var t = new Label { Text = texto, Font = new Font(Font.FontFamily, 12f, FontStyle.Bold) };
            t.SetBounds(20, 12, 400, 26);
            var cerrar = new LinkLabel { Text = "Close", LinkColor = Color.Gold };
            cerrar.SetBounds(480, 12, 60, 20);
            // Close only hides the panel; any typed text stays in the fields.
            cerrar.Click += delegate { p.Visible = false; };
            p.Controls.AddRange(new Control[] { t, cerrar });
            Controls.Add(p);
            p.BringToFront();
            return p;
        }

        /// <summary>
        /// Adds a label at x 20 and a text box at x 140 on the same row. The label sits 3 pixels
        /// lower so it lines up with the text in the box.
        /// </summary>
        private static TextBox Campo(Panel p, string nombre, string etiqueta, int y)
        {
            var l = new Label { Text = etiqueta, Name = nombre + "Etiqueta" };
            l.SetBounds(20, y + 3, 115, 20);
            var t = new TextBox { Name = nombre };
            t.SetBounds(140, y, 300, 22);
            p.Controls.AddRange(new Control[] { l, t });
            return t;
        }

        private static void Boton(Panel p, string texto, int y, Action accion)
        {
            var b = new Button { Text = texto };
            b.SetBounds(140, y, 160, 28);
            b.Click += delegate { accion(); };
            p.Controls.Add(b);
        }

        private void Enlace(Panel p, string texto, int x, int y, Panel destino)
        {
            var l = new LinkLabel { Text = texto, LinkColor = Color.Gold };
            l.SetBounds(x, y, 170, 20);
            l.Click += delegate { Mostrar(destino); };
            p.Controls.Add(l);
        }

        private void MostrarCuenta()
        {
            // Reads the shared SesionWeb state, so it must be called again after every log in or
            // log out.
            cuenta.Text = SesionWeb.Token != null ? SesionWeb.Nombre + " · Log out" : "Log in";
        }

        /// <summary>
        /// Shows at most one panel. Passing null hides all three, as Dentro does.
        /// </summary>
        private void Mostrar(Panel p)
        {
            foreach (Panel x in new[] { panelEntrar, panelAlta, panelOlvido }) x.Visible = x == p;
            // Only the log in panel asks the server which social methods to offer; the buttons
            // stay hidden until that answer arrives.
            if (p != panelEntrar) return;
            // Solo los inicios por red social que la web tiene activos.
            EnFondo(() => { bool g, f, d; Permiso.Metodos(out g, out f, out d); return new[] { g, f, d }; }, on =>
            {
                sociales["google"].Visible = on[0];
                sociales["facebook"].Visible = on[1];
                sociales["discord"].Visible = on[2];
            });
        }

        /// <summary>
        /// With no token, the link opens log in. With a token, it logs out on a background thread,
        /// clears the local session and then refreshes the link text.
        /// </summary>
        private void Cuenta()
        {
            if (SesionWeb.Token == null) { Mostrar(panelEntrar); return; }
            // The token is copied before the background work starts, because SesionWeb.Borrar
            // clears it.
            string token = SesionWeb.Token;
            EnFondo(() => { Permiso.Salir(token); SesionWeb.Borrar(); return true; }, _ => MostrarCuenta());
        }

        // Sesion abierta: se cierran los paneles y se muestra el nombre.
        private void Dentro()
        {
            Mostrar(null);
            MostrarCuenta();
            // Also clears a "Log in to play." message left by TrasPermiso.
            aviso = null;
        }

        private void Entrar()
        {
            // Field values are read on the UI thread. The code is sent empty until the server has
            // asked for one.
            string correo = correoEntrar.Text, clave = claveEntrar.Text, codigo = codigoEntrar.Visible ? codigoEntrar.Text : "";
            mensajeEntrar.Text = "Logging in...";
            EnFondo(() => Permiso.Entrar(correo, clave, codigo), r =>
            {
                switch (r)
                {
                    case "ok": Dentro(); mensajeEntrar.Text = ""; return;
                    // code means a second factor is needed: the code row appears, and the next
                    // Entrar sends what is typed there.
                    case "code": codigoEntrar.Visible = panelEntrar.Controls["codigoEntrarEtiqueta"].Visible = true; mensajeEntrar.Text = "Enter the code from your authenticator app."; return;
                    case "badcode": mensajeEntrar.Text = "That code isn't right. Try again."; return;
                    case "bad": mensajeEntrar.Text = "Wrong email or password."; return;
                    case "locked": mensajeEntrar.Text = "Too many wrong tries: the account is locked for a while."; return;
                    case "unconfirmed": mensajeEntrar.Text = "Confirm your email first: open the link we sent you."; return;
                    case "throttled": mensajeEntrar.Text = "Too many tries. Wait a minute and try again."; return;
                }
                // Any result not listed above, such as a network error, is shown in shortened
                // form.
                mensajeEntrar.Text = "Couldn't log in: " + Formato.Corto(r);
            });
        }

        private void Registrar()
        {
            errores.Clear();
            string nombre = nombreAlta.Text, correo = correoAlta.Text, telefono = telefonoAlta.Text,
                cuentaJuego = cuentaAlta.Text, clave = claveAlta.Text;
            bool acepta = aceptaAlta.Checked;
            mensajeAlta.Text = "Creating your account...";
            EnFondo(() =>
            {
                string campo, mensaje;
                // Registrar returns the result, and for invalid also the server's field name and
                // message through out parameters. All three travel back to the UI thread as one
                // array.
                string r = Permiso.Registrar(nombre, correo, telefono, cuentaJuego, clave, acepta, out campo, out mensaje);
                return new[] { r, campo, mensaje };
            }, x =>
            {
                switch (x[0])
                {
                    case "ok": Dentro(); mensajeAlta.Text = ""; return;
                    case "verify": mensajeAlta.Text = "Check your email and open the link to confirm your account."; return;
                    case "disabled": mensajeAlta.Text = "New accounts can't be created right now."; return;
                    case "throttled": mensajeAlta.Text = "Too many tries. Wait a minute and try again."; return;
                    case "invalid":
                        // El error va en el campo que nombra la web.
                        var campos = new Dictionary<string, Control> { { "name", nombreAlta }, { "email", correoAlta },
                            { "phone", telefonoAlta }, { "l2_account", cuentaAlta }, { "password", claveAlta },
                            { "agree_terms_and_policy", aceptaAlta } };
                        Control c;
                        // A missing or unknown field name falls back to marking the message label,
                        // so the server's message is still shown.
                        errores.SetError(campos.TryGetValue(x[1] ?? "", out c) ? c : mensajeAlta, x[2]);
                        mensajeAlta.Text = "Check the marked field.";
                        return;
                }
                mensajeAlta.Text = "Couldn't create the account: " + Formato.Corto(x[0]);
            });
        }

        private void Olvido()
        {
            string correo = correoOlvido.Text;
            mensajeOlvido.Text = "Sending...";
            // The ok text does not say whether the email has an account.
            EnFondo(() => Permiso.Olvido(correo), r => mensajeOlvido.Text =
                r == "ok" ? "If that email has an account, a reset link is on its way."
                : r == "throttled" ? "Too many requests for this email. Try again later."
                : "Couldn't send the link: " + Formato.Corto(r));
        }

        // Inicio con una red social: la web devuelve un codigo a un puerto local y se canjea
        // con el verificador, que nunca sale de aqui.
        private void Social(string metodo)
        {
            // A new attempt closes the previous listener, which makes its Esperar return null
            // without showing anything.
            if (escucha != null) escucha.Close();
            byte[] azar = new byte[32];
            // The verifier is 32 bytes from a cryptographic generator. Only its Hashes.Texto form
            // goes into the browser URL.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(azar);
            string verificador = Hashes.Hex(azar);
            // Port 0 lets the system pick a free loopback port. The TCP listener stops right away
            // so that HttpListener can bind that port.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            string vuelta = "http://127.0.0.1:" + ((IPEndPoint)libre.LocalEndpoint).Port + "/";
            libre.Stop();
            var e = new HttpListener();
            e.Prefixes.Add(vuelta);
            e.Start();
            escucha = e;
            mensajeEntrar.Text = "Finish signing in in your browser.";
            // Si no se abre el navegador, la direccion queda en launcher.log y se sigue esperando.
            Abrir(Programa.WEB + "launcher/social/" + metodo + "?challenge=" + Hashes.Texto(verificador)
                + "&redirect=" + Uri.EscapeDataString(vuelta));
            // The wait blocks on a background thread. A null result means the listener was closed,
            // and nothing is shown.
            EnFondo(() => Esperar(e, verificador), r =>
            {
                if (r == "ok") { Dentro(); mensajeEntrar.Text = ""; }
                else if (r != null) mensajeEntrar.Text = "Couldn't sign in: " + Formato.Corto(r);
            });
        }

        /// <summary>
        /// Answers every request to the loopback port with a short page and keeps waiting until a
        /// request carries a code query value. It then closes the listener and exchanges the code
        /// together with the verifier. Requests without a code are answered and ignored.
        /// </summary>
        private static string Esperar(HttpListener e, string verificador)
        {
            try
            {
                while (true)
                {
                    HttpListenerContext c = e.GetContext();
                    string codigo = c.Request.QueryString["code"];
                    byte[] pagina = Encoding.UTF8.GetBytes("<html><body>" + (codigo == null ? "Waiting for the sign-in."
                        : "You're signed in. You can close this page and go back to DrateVio.") + "</body></html>");
                    c.Response.ContentType = "text/html; charset=utf-8";
                    c.Response.OutputStream.Write(pagina, 0, pagina.Length);
                    // The browser gets its page before the exchange starts, so it does not wait on
                    // the network call.
                    c.Response.Close();
                    if (codigo != null) { e.Close(); return Permiso.Canjear(codigo, verificador); }
                }
            }
            // Cerrada la escucha (otro intento o la ventana cerrada): no hay nada que decir.
            catch (Exception ex) { Programa.Log("Inicio social: " + ex.Message); return null; }
        }

        // --- novedades, escaparate y estado del servidor ---

        private static string Noticias(Manifiesto m)
        {
            var sb = new StringBuilder();
            foreach (Registro r in m.Registro)
            {
                sb.Append("v").Append(r.Cliente).Append(" · ").Append(r.Fecha);
                if (r.Launcher != null) sb.Append(" · launcher ").Append(r.Launcher);
                if (r.Servidor) sb.Append(" · server");
                if (r.Archivos > 0) sb.Append(" · ").Append(Formato.Archivos(r.Archivos));
                sb.Append("\r\n");
                foreach (string[] c in r.Cambios)
                    sb.Append("[").Append(c[0]).Append("] ").Append(c[1].Length > 0 ? c[1] + ": " : "").Append(c[2]).Append("\r\n");
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Fetches both images off the UI thread, then updates every showcase control and the form
        /// background together. A null title hides the panel, and a null image clears that picture.
        /// </summary>
        private void CargarEscaparate(Escaparate esc)
        {
            EnFondo(() => new[] { Imagen(esc.ImgHash, esc.ImgUrl), Imagen(esc.FondoHash, esc.FondoUrl) }, imgs =>
            {
                escaparate.Visible = esc.Titulo != null;
                escEtiqueta.Text = esc.Etiqueta;
                escTitulo.Text = esc.Titulo;
                escTexto.Text = esc.Texto;
                escImagen.Image = imgs[0];
                urlEscaparate = esc.Url;
                BackgroundImage = imgs[1];
            });
        }

        // Una imagen del escaparate: solo se usa si su SHA-256 es el del manifiesto, y se
        // guarda por hash para no bajarla otra vez.
        private static Image Imagen(string hash, string url)
        {
            // No hash means no image.
            if (hash == null) return null;
            try
            {
                string f = Path.Combine(Programa.DirDatos, "img-" + hash);
                byte[] b = File.Exists(f) ? File.ReadAllBytes(f) : null;
                // The cached copy is checked again on every load, so a cache file with the wrong
                // content is downloaded afresh.
                if (b == null || Sha(b) != hash)
                {
                    b = Http.Bytes(url);
                    // A download whose hash does not match is neither shown nor cached.
                    if (Sha(b) != hash) { Programa.Log("Escaparate: imagen con hash distinto"); return null; }
                    File.WriteAllBytes(f, b);
                }
                // The stream is left open because Image.FromStream needs it for the whole lifetime
                // of the image.
                return Image.FromStream(new MemoryStream(b));
            }
            catch (Exception ex) { Programa.Log("Escaparate: " + ex.Message); return null; }
        }

        /// <summary>
        /// Returns the SHA-256 as text from Hashes.Hex. It is compared to the manifest's string as
        /// is, so both must use the same letter case.
        /// </summary>
        private static string Sha(byte[] b)
        {
            using (SHA256 s = SHA256.Create()) return Hashes.Hex(s.ComputeHash(b));
        }

        /// <summary>
        /// Any failure (network, JSON or conversion) is logged and returns a result with Cargado
        /// false, which Estado shows as an empty string.
        /// </summary>
        private static EstadoServidor LeerEstado()
        {
            var r = new EstadoServidor();
            try
            {
                var s = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                    Http.Texto("https://dratevio.us/api/server-status"));
                // Online only when the value is the boolean true; a missing key or any other value
                // means offline.
                r.Online = s.ContainsKey("online") && true.Equals(s["online"]);
                // Open unless the value is the boolean false, so a missing key counts as open.
                r.Abierto = !s.ContainsKey("open") || !false.Equals(s["open"]);
                // Players stays null when the key is missing or null, and Estado then shows 0.
                if (s.ContainsKey("players") && s["players"] != null) r.Jugadores = Convert.ToInt32(s["players"], CultureInfo.InvariantCulture);
                r.Apertura = Fecha(s, "opening");
                var ep = s.ContainsKey("epics") ? s["epics"] as Dictionary<string, object> : null;
                if (ep != null)
                {
                    r.EpicosVivos = ep.ContainsKey("alive") ? Convert.ToInt32(ep["alive"], CultureInfo.InvariantCulture) : 0;
                    r.EpicosTotal = ep.ContainsKey("total") ? Convert.ToInt32(ep["total"], CultureInfo.InvariantCulture) : 0;
                    r.EpicosNombres = ep.ContainsKey("names") ? Convert.ToString(ep["names"]) : null;
                }
                var si = s.ContainsKey("siege") ? s["siege"] as Dictionary<string, object> : null;
                if (si != null)
                {
                    r.AsedioCastillo = si.ContainsKey("castle") ? Convert.ToString(si["castle"]) : null;
                    r.AsedioDueno = si.ContainsKey("owner") ? Convert.ToString(si["owner"]) : null;
                    r.Asedio = Fecha(si, "date");
                }
                r.Cargado = true;
            }
            catch (Exception ex) { Programa.Log("Estado del servidor: " + ex.Message); }
            return r;
        }

        /// <summary>
        /// Returns the value in UTC when it is a string that parses with the invariant culture,
        /// treating text without a zone as UTC. Anything else gives null.
        /// </summary>
        private static DateTime? Fecha(Dictionary<string, object> d, string clave)
        {
            DateTime t;
            if (d.ContainsKey(clave) && d[clave] is string && DateTime.TryParse((string)d[clave], CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t))
                return t;
            return null;
        }

        /// <summary>
        /// Builds up to four lines. For example, online with 1 player reads "Online · 1 player",
        /// and with 3 players "Online · 3 players".
        /// </summary>
        private static string Estado(EstadoServidor s)
        {
            if (!s.Cargado) return "";
            var l = new List<string>();
            l.Add(s.Online ? "Online · " + (s.Jugadores == 1 ? "1 player" : (s.Jugadores ?? 0) + " players") : "Offline");
            // The opening time shows only while the server is closed and the time is known.
            if (!s.Abierto && s.Apertura.HasValue) l.Add("Opens " + Hora(s.Apertura.Value));
            // Example: 2 alive of 5 with names gives "Epic bosses alive: 2/5" followed by the
            // names in parentheses.
            if (s.EpicosTotal > 0)
                l.Add("Epic bosses alive: " + s.EpicosVivos + "/" + s.EpicosTotal
                    + (string.IsNullOrEmpty(s.EpicosNombres) ? "" : " (" + s.EpicosNombres + ")"));
            if (s.AsedioCastillo != null)
                l.Add("Next siege: " + s.AsedioCastillo + (string.IsNullOrEmpty(s.AsedioDueno) ? "" : " (" + s.AsedioDueno + ")")
                    + (s.Asedio.HasValue ? " " + Hora(s.Asedio.Value) : ""));
            return string.Join("\r\n", l.ToArray());
        }

        /// <summary>
        /// Converts UTC to the user's local time in a fixed yyyy-MM-dd HH:mm format.
        /// </summary>
        private static string Hora(DateTime utc)
        {
            return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        // --- utilidades ---

        // Abre una pagina web en el navegador, como hace Presencia.
        private static void Abrir(string url)
        {
            // Shell execute hands the URL to the default browser. If that fails, the address is
            // written to the log.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Programa.Log("Abrir " + url + ": " + ex.Message); }
        }

        // Corre trabajo de red fuera del hilo de la interfaz y vuelve con BeginInvoke.
        private void EnFondo<T>(Func<T> trabajo, Action<T> luego)
        {
            // Each call gets its own background thread, so closing the app does not wait for it.
            new System.Threading.Thread(() =>
            {
                T r = trabajo();
                // The result is dropped if the form is gone, checked both before posting and again
                // on the UI thread. BeginInvoke can still throw if the handle is destroyed in
                // between, and that exception is swallowed.
                try { if (!IsDisposed) BeginInvoke((MethodInvoker)delegate { if (!IsDisposed) luego(r); }); }
                catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }
    }
}
