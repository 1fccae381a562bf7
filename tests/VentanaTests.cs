using System;
using System.IO;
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

        // Abre la ventana en su propio hilo, como Programa.Main, y espera a que el motor termine.
        internal static string Boton(string carpeta)
        {
            Comun.Preparar("--carpeta", carpeta);
            string texto = null;
            var hilo = new Thread(() =>
            {
                using (var v = new Ventana())
                {
                    v.Show();
                    Control b = v.Controls.Find("principal", true)[0];
                    DateTime fin = DateTime.UtcNow.AddSeconds(60);
                    while (DateTime.UtcNow < fin && (b.Text == "" || !b.Enabled)) { Application.DoEvents(); Thread.Sleep(50); }
                    texto = b.Text;
                }
            });
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            hilo.Join();
            return texto;
        }
    }
}
