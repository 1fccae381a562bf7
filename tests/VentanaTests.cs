using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DrateVio.Tests
{
    public class VentanaTests
    {
        // Sin servidor de actualizaciones la ventana ofrece Retry sin cliente y Play con uno.
        [Fact]
        public void SinServidorOfreceReintentarOJugar()
        {
            string sin = Comun.Temporal(), con = Comun.Temporal();
            Directory.CreateDirectory(Path.Combine(con, "system"));
            File.WriteAllText(Path.Combine(con, "system", "L2.exe"), "");
            Assert.Equal("Retry", Boton(sin));
            Assert.Equal("Play", Boton(con));
        }

        static string Boton(string carpeta)
        {
            string texto = null;
            EnVentana(carpeta, v =>
            {
                v.Show();
                Control b = Buscar(v, "principal");
                Esperar(() => b.Text != "" && b.Enabled);
                texto = b.Text;
            });
            return texto;
        }

        // Novedades, escaparate (imagenes comprobadas y guardadas por hash) y estado del servidor,
        // con el manifiesto del suplente puesto en el motor como si su firma fuera buena.
        [Fact]
        public void MuestraNovedadesEscaparateYEstado()
        {
            string dir = Comun.Temporal();
            new Bitmap(40, 30).Save(Path.Combine(dir, "tarjeta.png"));
            new Bitmap(90, 60).Save(Path.Combine(dir, "fondo.png"));
            string extra = Path.Combine(dir, "extra.json");
            File.WriteAllText(extra, ("{'version':42,'changelog':[{'cliente':42,'fecha':'2026-12-01','launcher':'1.5.8'," +
                "'archivos':3,'cambios':[['fix','login','Two-factor codes']]}],'escaparate':{'destacado':{'etiqueta':'NEW'," +
                "'titulo':'Winter event','texto':'Snow','url':'https://dratevio.us/event','imagen':'tarjeta.png'}," +
                "'fondo':{'imagen':'fondo.png'}}}").Replace('\'', '"'));
            using (var s = new Servidor(null, "--extra", "\"" + extra + "\""))
            {
                s.Escribir("puentes.json", "{'uno':" + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + "}");
                EnVentana(Comun.Temporal(), v =>
                {
                    Motor m = (Motor)Campo(v, "motor");
                    m.Man = Manifiesto.Leer(Http.Texto("https://launcher.example/updater/manifest.json"));
                    v.Show();
                    var img = (PictureBox)Campo(v, "escImagen");
                    Esperar(() => img.Image != null && v.BackgroundImage != null && ((Label)Campo(v, "estado")).Text != "");
                    Assert.Contains("v42 · 2026-12-01 · launcher 1.5.8 · 3 files\r\n[fix] login: Two-factor codes", ((TextBox)Campo(v, "noticias")).Text);
                    Assert.Equal("Winter event", ((Label)Campo(v, "escTitulo")).Text);
                    Assert.True(File.Exists(Path.Combine(Programa.DirDatos, "img-" + m.Man.Escaparate.ImgHash)));
                    Assert.StartsWith("Online · 1 player\r\nEpic bosses alive: 3/5", ((Label)Campo(v, "estado")).Text);
                });
            }
        }

        // Alta con un correo malo (error en su campo), alta buena, salir, entrar con 2FA y
        // pedir el enlace de clave nueva.
        [Fact]
        public void PanelesDeCuenta()
        {
            using (var s = new Servidor(null))
            {
                s.Escribir("cuentas.json", "{'dos@example.com':{'nombre':'Dos','clave':'clave1234','cuenta':'dosl2','codigo2fa':'123456'}}");
                EnVentana(Comun.Temporal(), v =>
                {
                    v.Show();
                    Control cuenta = Buscar(v, "cuenta");
                    var errores = (ErrorProvider)Campo(v, "errores");
                    Buscar(v, "nombreAlta").Text = "Uno";
                    Buscar(v, "correoAlta").Text = "no-es-correo";
                    Buscar(v, "telefonoAlta").Text = "+34 600 000 000";
                    Buscar(v, "cuentaAlta").Text = "unol2";
                    Buscar(v, "claveAlta").Text = "clave1234";
                    ((CheckBox)Buscar(v, "aceptaAlta")).Checked = true;
                    Llamar(v, "Registrar");
                    Esperar(() => errores.GetError(Buscar(v, "correoAlta")) != "");

                    Buscar(v, "correoAlta").Text = "uno@example.com";
                    Llamar(v, "Registrar");
                    Esperar(() => cuenta.Text == "Uno · Log out");
                    Llamar(v, "Cuenta");
                    Esperar(() => cuenta.Text == "Log in");
                    Assert.Null(SesionWeb.Token);

                    Llamar(v, "Cuenta");
                    Buscar(v, "correoEntrar").Text = "dos@example.com";
                    Buscar(v, "claveEntrar").Text = "clave1234";
                    Llamar(v, "Entrar");
                    Esperar(() => Buscar(v, "codigoEntrar").Visible);
                    Buscar(v, "codigoEntrar").Text = "123456";
                    Llamar(v, "Entrar");
                    Esperar(() => cuenta.Text == "Dos · Log out");

                    Buscar(v, "correoOlvido").Text = "dos@example.com";
                    Llamar(v, "Olvido");
                    Esperar(() => ((Label)Campo(v, "mensajeOlvido")).Text.StartsWith("If that email"));
                });
                Assert.Contains("reset dos@example.com", s.Log());
            }
        }

        // El navegador no se abre aqui: la direccion queda en launcher.log, y al seguirla la
        // vuelta llega a la escucha local, que canjea el codigo.
        [Fact]
        public void InicioSocialLlegaACanjear()
        {
            using (new Servidor(null, "--metodos", "google"))
                EnVentana(Comun.Temporal(), v =>
                {
                    v.Show();
                    Llamar(v, "Cuenta");
                    var google = (Button)Buscar(v, "google");
                    Esperar(() => google.Visible);
                    Assert.False(Buscar(v, "discord").Visible);
                    google.PerformClick();
                    string url = Regex.Match(File.ReadAllText(Path.Combine(Programa.DirDatos, "launcher.log")),
                        @"https://game\.example/launcher/social/google\?\S+[^:\s]").Value;
                    using (var r = WebRequest.Create(url).GetResponse()) { }
                    Esperar(() => Buscar(v, "cuenta").Text == "google-user · Log out");
                });
        }

        // Corre la prueba en un hilo de interfaz propio, como Programa.Main, y trae sus fallos aqui.
        static void EnVentana(string carpeta, Action<Ventana> prueba)
        {
            Comun.Preparar("--carpeta", carpeta);
            SesionWeb.Borrar();
            Exception fallo = null;
            var hilo = new Thread(() =>
            {
                try { using (var v = new Ventana()) prueba(v); }
                catch (Exception e) { fallo = e; }
            });
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            hilo.Join();
            if (fallo != null) ExceptionDispatchInfo.Capture(fallo).Throw();
        }

        // Deja correr la interfaz hasta que se cumpla, un minuto como mucho.
        static void Esperar(Func<bool> cumplido)
        {
            DateTime fin = DateTime.UtcNow.AddSeconds(60);
            while (!cumplido())
            {
                Assert.True(DateTime.UtcNow < fin, "la ventana no llego al estado esperado");
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        static Control Buscar(Form v, string nombre)
        {
            return v.Controls.Find(nombre, true)[0];
        }

        static object Campo(Ventana v, string nombre)
        {
            return typeof(Ventana).GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(v);
        }

        // Lo que hace el boton o enlace que lleva a ese metodo.
        static void Llamar(Ventana v, string metodo)
        {
            typeof(Ventana).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(v, null);
        }
    }
}
