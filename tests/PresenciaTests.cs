using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DrateVio.Tests
{
    public class PresenciaTests
    {
        // El acompanante, con el token de un permiso de verdad: late al puente y muestra la
        // presencia en Discord mientras el juego esta abierto, y se va 45 s despues de cerrarlo.
        [Fact]
        public void AcompananteLateMuestraPresenciaYSaleTrasElJuego()
        {
            Comun.Preparar();
            string xdg = Comun.Temporal();
            using (var s = new Servidor(null))
            {
                s.Escribir("cuentas.json", "{'uno@example.com':{'nombre':'Uno','clave':'clave1234','cuenta':'unol2'}}");
                Assert.Equal("ok", Permiso.Entrar("uno@example.com", "clave1234", ""));
                Assert.Equal("ok", Permiso.Pedir());
                Directory.CreateDirectory(Path.Combine(xdg, "DrateVio"));
                File.Move(Path.Combine(Programa.DirDatos, "puente.tok"), Path.Combine(xdg, "DrateVio", "puente.tok"));

                var discord = new StringBuilder();
                using (Process d = Iniciar("python3", "-u \"" + Servidor.Buscar("stubs/discord.py") + "\"", xdg, discord))
                using (Process juego = Iniciar(Servidor.Buscar("stubs/bin/L2.exe"), "300", xdg, null))
                using (Process acompanante = Iniciar("mono", "\"" + Servidor.Buscar("src/bin/Debug/net48/DrateVio.exe")
                    + "\" --presencia --carpeta \"" + Comun.Temporal() + "\"", xdg, null))
                {
                    DateTime fin = DateTime.UtcNow.AddSeconds(60);
                    while (!(s.Log().Contains("puente ") && discord.ToString().Contains("SET_ACTIVITY")))
                    {
                        Assert.True(DateTime.UtcNow < fin, "sin latido o sin presencia: " + discord);
                        Thread.Sleep(500);
                    }
                    // La misma presencia no se manda otra vez en cada vuelta de 4 s.
                    Thread.Sleep(9000);
                    lock (discord) Assert.Single(Regex.Matches(discord.ToString(), "SET_ACTIVITY"));
                    juego.Kill();
                    Assert.True(acompanante.WaitForExit(70000), "el acompanante siguio tras cerrar el juego");
                    d.Kill();
                }
            }
        }

        static Process Iniciar(string programa, string args, string xdg, StringBuilder salida)
        {
            var psi = new ProcessStartInfo(programa, args) { UseShellExecute = false, RedirectStandardOutput = salida != null };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["XDG_DATA_HOME"] = xdg;
            Process p = Process.Start(psi);
            if (salida != null)
            {
                p.OutputDataReceived += (o, e) => { lock (salida) salida.AppendLine(e.Data); };
                p.BeginOutputReadLine();
            }
            return p;
        }

        // Los enlaces dratevio:// abren este ejecutable con el enlace como argumento.
        [Fact]
        public void ProtocoloApuntaLosEnlacesAlLauncher()
        {
            Comun.Preparar();
            Protocolo.Registrar();
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\dratevio"))
            {
                Assert.Equal("", k.GetValue("URL Protocol"));
                Assert.Equal("\"" + Application.ExecutablePath + "\" \"%1\"", k.OpenSubKey(@"shell\open\command").GetValue(""));
            }
        }
    }
}
