/*
 * Tests the update engine against the local Servidor: signature rejection, retry delays after
 * failures, checking and downloading into an empty folder, full checks, pausing, resumed and
 * damaged partial downloads, file replacement, and copying the launcher. End-to-end tests call
 * Arrancar through Correr and wait for Ocupado to clear. Finer tests reach the private Revisar,
 * Descargar and BajarUno by reflection on a Motor whose manifest is read straight from the server.
 * Each test works in fresh temporary folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DrateVio.Tests
{
    // El motor de actualizacion contra el servidor suplente.
    public class MotorTests
    {
        // Corre Arrancar(false, false) sobre la carpeta y espera a que termine.
        static Motor Correr(string carpeta, Motor m = null)
        {
            m = m ?? new Motor();
            m.Carpeta = carpeta;
            m.Arrancar(false, false);
            // Polls every 50 ms for up to 600 rounds, about 30 seconds, and then fails if the run
            // is still busy.
            for (int i = 0; i < 600 && m.Ocupado; i++) Thread.Sleep(50);
            Assert.False(m.Ocupado);
            return m;
        }

        static double Segundos(Motor m)
        {
            // Seconds left until the scheduled retry; reading Value throws if no retry is
            // scheduled.
            return (m.ReintentoEn.Value - DateTime.UtcNow).TotalSeconds;
        }

        [Fact]
        public void ArrancarRechazaLaFirmaDelSuplente()
        {
            Comun.Preparar();
            string con = Comun.Temporal();
            // An empty system/L2.exe is enough for the folder to count as having a client, unlike
            // the empty folder checked below.
            Directory.CreateDirectory(Path.Combine(con, "system"));
            File.WriteAllText(Path.Combine(con, "system", "L2.exe"), "");
            using (new Servidor(null))
            {
                Motor m = Correr(con);
                string titulo, detalle;
                m.Leer(out titulo, out detalle);
                Assert.Equal("Couldn't verify the update", titulo);
                Assert.Equal(Fase.SinConexion, m.Fase);
                Assert.InRange(Segundos(m), 55, 60.5);
                // Sin cliente no hay nada que jugar.
                Assert.Equal(Fase.Error, Correr(Comun.Temporal()).Fase);
            }
        }

        [Fact]
        public void SinServidorReintentaA15YLuegoA30()
        {
            Comun.Preparar();
            Motor m = Correr(Comun.Temporal());
            Assert.InRange(Segundos(m), 13, 15.5);
            Correr(m.Carpeta, m);
            Assert.InRange(Segundos(m), 28, 30.5);
        }

        // --- detras de la firma, por reflexion ---

        static object Llamar(Motor m, string metodo, params object[] args)
        {
            try
            {
                // Unwraps TargetInvocationException so that asserts see the method's own
                // exception, which the Assert.Throws in the BajarUno test relies on.
                return typeof(Motor).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m, args);
            }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        static List<Entrada> Revisar(Motor m, Cache c, bool todo)
        {
            return (List<Entrada>)Llamar(m, "Revisar", c, todo);
        }

        static List<string> Descargar(Motor m, List<Entrada> pendientes, Cache c)
        {
            return (List<string>)Llamar(m, "Descargar", pendientes, c);
        }

        // Carpeta servida: un archivo que se comprime (.gz), uno al azar (.bin) y una copia del primero.
        static string Juego()
        {
            string j = Comun.Temporal();
            Directory.CreateDirectory(Path.Combine(j, "system"));
            Directory.CreateDirectory(Path.Combine(j, "copia"));
            var texto = new StringBuilder();
            // 20000 numbered lines make a text file that compresses, so it gets a compressed size.
            // The random bytes of Core.u end up with TamZ 0.
            for (int i = 0; i < 20000; i++) texto.Append("linea ").Append(i).Append('\n');
            File.WriteAllText(Path.Combine(j, "system", "Engine.u"), texto.ToString());
            // The copy has the same content and hash, which the download test uses to check that
            // one blob serves both paths.
            File.Copy(Path.Combine(j, "system", "Engine.u"), Path.Combine(j, "copia", "Engine.u"));
            var azar = new byte[300000];
            new Random().NextBytes(azar);
            File.WriteAllBytes(Path.Combine(j, "system", "Core.u"), azar);
            return j;
        }

        /// <summary>
        /// Builds a Motor whose manifest is read straight from the server, without Arrancar and its
        /// signature check.
        /// </summary>
        static Motor Cargado(string carpeta)
        {
            return new Motor
            {
                Man = Manifiesto.Leer(Http.Texto("https://launcher.example/updater/manifest.json")),
                Carpeta = carpeta
            };
        }

        [Fact]
        public void RevisarYDescargarLlenanUnaCarpetaVacia()
        {
            Comun.Preparar();
            using (var s = new Servidor(Juego()))
            {
                string carpeta = Comun.Temporal();
                Motor m = Cargado(carpeta);
                var cache = new Cache(carpeta);
                var pendientes = Revisar(m, cache, false);
                // In an empty folder all three files are pending, one of them compressed and one
                // not.
                Assert.Equal(3, pendientes.Count);
                Assert.Contains(pendientes, e => e.TamZ > 0);
                Assert.Contains(pendientes, e => e.TamZ == 0);
                Assert.Empty(Descargar(m, pendientes, cache));
                cache.Guardar();
                // Una descarga nueva empieza su velocidad de cero, sin restar los bytes de la anterior.
                Thread.Sleep(600);
                // Right after a download the speed is positive. An empty download must reset it to
                // 0 instead of carrying over the old byte count.
                Assert.True(m.Velocidad() > 0);
                Assert.Empty(Descargar(m, new List<Entrada>(), cache));
                Thread.Sleep(600);
                Assert.Equal(0, m.Velocidad());

                // Saving the cache writes exactly one cache file into the data folder.
                Assert.Single(Directory.GetFiles(Programa.DirDatos, "cache-*.txt"));
                var otra = new Cache(carpeta);
                foreach (Entrada e in pendientes)
                {
                    var fi = new FileInfo(Path.Combine(carpeta, e.Ruta));
                    Assert.Equal(e.Hash, Hashes.Archivo(fi.FullName));
                    // A fresh Cache loaded from disk returns the same hash as the file's actual
                    // content.
                    Assert.Equal(e.Hash, otra.Hash(e.Ruta, fi));
                }
                // Los dos Engine.u iguales piden su blob una sola vez.
                string igual = pendientes.Find(e => e.Ruta == "copia/Engine.u").Hash;
                // The server log shows a single GET for the shared blob, so identical content is
                // fetched only once.
                Assert.Single(Regex.Matches(s.Log(), "GET /updater/blobs/../" + igual));
            }
        }

        [Fact]
        public void RevisarTodoVeElDanoQueLaCacheNoVe()
        {
            Comun.Preparar();
            string juego = Juego();
            using (new Servidor(juego))
            {
                // La propia carpeta servida hace de cliente completo.
                Motor m = Cargado(juego);
                var cache = new Cache(juego);
                string ruta = Path.Combine(juego, "system", "Core.u");
                var fecha = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // A fixed timestamp lets the test restore it after the edit, so the size and time
                // look unchanged.
                File.SetLastWriteTimeUtc(ruta, fecha);
                // The served folder matches the manifest, so nothing is pending.
                Assert.Empty(Revisar(m, cache, false));

                // Mismo tamano y misma fecha: solo una revision completa lo nota.
                byte[] b = File.ReadAllBytes(ruta);
                // Flipping one byte keeps the file size the same.
                b[100] ^= 0xFF;
                File.WriteAllBytes(ruta, b);
                File.SetLastWriteTimeUtc(ruta, fecha);
                Assert.Empty(Revisar(m, cache, false));
                Assert.Equal("system/Core.u", Assert.Single(Revisar(m, cache, true)).Ruta);
            }
        }

        static int Archivos(string dir)
        {
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length : 0;
        }

        [Fact]
        public void PausadoNoEscribeHastaReanudar()
        {
            Comun.Preparar();
            using (new Servidor(Juego()))
            {
                string carpeta = Comun.Temporal();
                Motor m = Cargado(carpeta);
                var cache = new Cache(carpeta);
                var pendientes = Revisar(m, cache, false);
                // Paused before the download starts.
                m.Pausado = true;
                List<string> errores = null;
                var hilo = new Thread(() => errores = Descargar(m, pendientes, cache));
                hilo.Start();
                Thread.Sleep(1500);
                // After 1.5 seconds nothing has been written to the game folder or to the partial
                // download folder.
                Assert.Equal(0, Archivos(carpeta) + Archivos(Path.Combine(Programa.DirDatos, "descargas")));
                m.Pausado = false;
                // Resuming lets the download finish within 60 seconds with no errors and all three
                // files in place.
                Assert.True(hilo.Join(60000));
                Assert.Empty(errores);
                Assert.Equal(3, Archivos(carpeta));
            }
        }

        [Fact]
        public void BajarUnoReanudaElPartYRechazaElDanado()
        {
            Comun.Preparar();
            using (var s = new Servidor(Juego()))
            {
                string carpeta = Comun.Temporal();
                Motor m = Cargado(carpeta);
                Entrada e = m.Man.Archivos.Find(a => a.Ruta == "system/Core.u");
                // Core.u is the uncompressed file, so its blob bytes are the file itself and can
                // be cut in half.
                Assert.Equal(0, e.TamZ);
                string partes = Path.Combine(Programa.DirDatos, "descargas");
                string parte = Path.Combine(partes, e.Hash + ".part");
                string destino = Path.Combine(carpeta, "system", "Core.u");
                Directory.CreateDirectory(partes);
                byte[] blob = File.ReadAllBytes(Path.Combine(s.Datos, "blobs", e.Hash.Substring(0, 2), e.Hash + ".bin"));

                // Con la primera mitad ya en disco se pide el resto con Range.
                using (var f = File.Create(parte)) f.Write(blob, 0, blob.Length / 2);
                Llamar(m, "BajarUno", e, partes, 0L);
                Assert.Equal(e.Hash, Hashes.Archivo(destino));
                // The server log shows a 206 reply for the blob, the partial content answer to a
                // Range request.
                Assert.Matches(e.Hash + ".bin HTTP/...\" 206", s.Log());

                // Un .part completo pero con otros bytes no se instala y se tira.
                File.Delete(destino);
                // A zero-filled part at full length leaves nothing more to request, and it fails
                // the hash check.
                File.WriteAllBytes(parte, new byte[blob.Length]);
                var x = Assert.Throws<Exception>(() => Llamar(m, "BajarUno", e, partes, 0L));
                Assert.Equal("the file arrived damaged", x.Message);
                Assert.False(File.Exists(parte));
                // Nothing was installed into the game folder.
                Assert.Equal(0, Archivos(carpeta));
            }
        }

        [Fact]
        public void ColocarGuardaElViejoYLoDevuelveSiFalla()
        {
            string dir = Comun.Temporal();
            string destino = Path.Combine(dir, "DrateVio.exe"), nuevo = Path.Combine(dir, "nuevo.exe");
            File.WriteAllText(destino, "viejo");
            File.WriteAllText(nuevo, "nuevo");
            // Colocar keeps the replaced file next to it with an .old suffix.
            Motor.Colocar(nuevo, destino);
            Assert.Equal("nuevo", File.ReadAllText(destino));
            Assert.Equal("viejo", File.ReadAllText(destino + ".old"));

            // A missing new file throws FileNotFoundException and leaves the current file as it
            // was.
            Assert.Throws<FileNotFoundException>(() => Motor.Colocar(Path.Combine(dir, "falta.exe"), destino));
            Assert.Equal("nuevo", File.ReadAllText(destino));
        }

        [Fact]
        public void RematarCopiaElLauncherALaCarpeta()
        {
            Comun.Preparar();
            string dir = Comun.Temporal();
            // Rematar copies the running executable into the folder as DrateVio.exe, byte for
            // byte.
            Instalacion.Rematar(dir);
            Assert.Equal(File.ReadAllBytes(Application.ExecutablePath), File.ReadAllBytes(Path.Combine(dir, "DrateVio.exe")));
        }
    }
}
