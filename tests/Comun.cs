using System;
using System.IO;
using Xunit;

// Programa.DirDatos y Programa.Args son estaticos: las pruebas no corren a la vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrateVio.Tests
{
    internal static class Comun
    {
        public static string Temporal()
        {
            string d = Path.Combine(Path.GetTempPath(), "dratevio-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        // Carpeta de datos nueva y los argumentos dados, como los deja Programa.Main.
        public static void Preparar(params string[] args)
        {
            Programa.DirDatos = Temporal();
            Programa.Args = args;
        }
    }
}
