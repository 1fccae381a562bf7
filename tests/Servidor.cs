using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace DrateVio.Tests
{
    // El servidor suplente de stubs/ en 127.0.0.1:443, con su propia carpeta de datos.
    internal sealed class Servidor : IDisposable
    {
        public readonly string Datos = Comun.Temporal();
        readonly Process p;
        readonly StringBuilder errores = new StringBuilder();

        public Servidor(string juego, params string[] extra)
        {
            string args = "\"" + Buscar("stubs/servidor.py") + "\" --datos \"" + Datos + "\"";
            if (juego != null) args += " --juego \"" + juego + "\"";
            foreach (string a in extra) args += " " + a;
            p = Process.Start(new ProcessStartInfo("python3", args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            p.ErrorDataReceived += (s, e) => { lock (errores) errores.AppendLine(e.Data); };
            p.BeginErrorReadLine();
            var linea = p.StandardOutput.ReadLineAsync();
            if (linea.Wait(30000) && linea.Result == "listo") return;
            Dispose();
            throw new Exception("servidor.py no dijo listo: " + errores);
        }

        // Los archivos de estado se releen en cada peticion; comillas simples por legibilidad.
        public void Escribir(string nombre, string json)
        {
            File.WriteAllText(Path.Combine(Datos, nombre), json.Replace('\'', '"'));
        }

        public string Log()
        {
            return File.ReadAllText(Path.Combine(Datos, "servidor.log"));
        }

        // Sube desde la carpeta de las pruebas hasta dar con la ruta.
        public static string Buscar(string ruta)
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, ruta))) return Path.Combine(d.FullName, ruta);
            throw new FileNotFoundException(ruta);
        }

        public void Dispose()
        {
            // Esperar la salida deja libre el puerto 443 para el siguiente.
            try { p.Kill(); } catch { }
            p.WaitForExit();
            p.Dispose();
        }
    }
}
