/*
 * Runs the update job on one background thread while other threads read its public progress fields
 * and the status pair guarded by a lock. The job downloads a signed manifest, may replace and
 * relaunch the launcher itself, and compares each listed file by size and cached or fresh SHA-256.
 * It then waits while the game process runs, checks write access and disk space, and downloads the
 * differing files on four worker threads. Each blob is resumed from a part file, decompressed when
 * gzip, checked against its manifest hash and only then moved into place. Fase records how the job
 * ended.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace DrateVio
{
    // El motor de descarga: revisa el juego contra el manifiesto y deja todo al dia.
    internal class Motor
    {
        // Estado que comparten el hilo de fondo y la interfaz.
        private readonly object candado = new object();
        /// <summary>
        /// Heading and detail text are always read and written together under candado, so a reader
        /// gets a matching pair.
        /// </summary>
        private string estado = "Starting...";
        private string detalle = "";
        /// <summary>
        /// ultimoMomento and ultimoBytes are the sample point that Velocidad measures from.
        /// </summary>
        private DateTime ultimoMomento = DateTime.UtcNow;
        public  volatile Fase Fase;
        /// <summary>
        /// Ocupado stays true from Arrancar until the worker's finally block, so Arrancar calls in
        /// between return without starting anything.
        /// </summary>
        public  volatile bool Ocupado = false;
        public  Manifiesto Man;

        // Progreso, leido por la ventana mientras baja.
        public string Carpeta;
        /// <summary>
        /// HechoBytes is changed with Interlocked by the download threads and can drop back when an
        /// attempt's bytes are taken away again.
        /// </summary>
        public long   HechoBytes, TotalBytes;
        public int    HechoArch, TotalArch;
        public bool   Instalando;
        private long velocidad;
        private long ultimoBytes;

        /// <summary>
        /// Download threads check this between 64 KB reads. Setting it makes the current blob stop
        /// with OperationCanceledException, and the threads idle until it clears.
        /// </summary>
        public volatile bool Pausado = false;

        // Cuando una revision no llego a nada, hasta cuando conviene reintentar sola.
        public DateTime? ReintentoEn = null;
        /// <summary>
        /// Consecutive network failures of the manifest step pick the retry delay: 15 s after the
        /// first, 30 s after the second, 60 s after that. A verified manifest resets it to zero.
        /// </summary>
        private int fallosRed = 0;

        // --- estado compartido con la interfaz ---

        public void Poner(string e, string d)
        {
            lock (candado) { estado = e; detalle = d; }
        }

        public void Leer(out string e, out string d)
        {
            lock (candado) { e = estado; d = detalle; }
        }

        public void Arrancar(bool revisarTodo, bool instalar)
        {
            if (Ocupado) return;
            Ocupado = true;
            // A background thread, so an unfinished job does not keep the process alive once all
            // foreground threads end.
            new System.Threading.Thread(() => Trabajar(revisarTodo, instalar)) { IsBackground = true }.Start();
        }

        public static bool HayCliente(string carpeta)
        {
            // A client counts as present only when the executable named by Programa.EXE_JUEGO
            // exists in the folder.
            return !string.IsNullOrEmpty(carpeta) && File.Exists(Path.Combine(carpeta, Programa.EXE_JUEGO));
        }

        private void Trabajar(bool revisarTodo, bool instalar)
        {
            try
            {
                // Counters restart at zero so the progress of a previous job is not shown again.
                HechoBytes = TotalBytes = 0;
                HechoArch = TotalArch = 0;
                Instalando = instalar;
                ReintentoEn = null;
                Pausado = false;
                Fase = Fase.Iniciando;
                Poner("Connecting to DrateVio...", "");

                // 1) El manifiesto, solo si su firma es buena.
                try
                {
                    // A --manifiesto argument may override the URL, but only with one under the
                    // expected HTTPS prefix and without a query string. Anything else falls back
                    // to the default.
                    string url = Programa.ValorArg("--manifiesto") ?? "https://launcher.example/updater/manifest.json";
                    if (!url.StartsWith("https://launcher.example/", StringComparison.OrdinalIgnoreCase) || url.IndexOf('?') >= 0)
                        url = "https://launcher.example/updater/manifest.json";
                    // Seconds since the .NET epoch, added as a query, give the manifest and
                    // signature requests a URL that changes every second.
                    string marca = "?t=" + (DateTime.UtcNow.Ticks / 10000000L);
                    byte[] datos = Http.Bytes(url + marca);
                    // The signature comes from the same URL plus .sig and is checked against the
                    // exact downloaded bytes before anything is parsed.
                    string firma = Http.Texto(url + ".sig" + marca);
                    if (!FirmaManifiesto.Valida(datos, firma))
                        throw new FirmaInvalida();
                    Man = Manifiesto.Leer(new UTF8Encoding(false).GetString(datos));
                    fallosRed = 0;
                }
                catch (Exception ex)
                {
                    Programa.Log("Manifiesto: " + ex.Message);
                    // A bad signature, or a 404 whose response came from a .sig address, counts as
                    // failed verification. It retries after a fixed 60 s and leaves fallosRed
                    // unchanged. Every other error is handled below as a network failure.
                    if (ex is FirmaInvalida || (ex is WebException && ex.Message.IndexOf("404", StringComparison.Ordinal) >= 0 && EsFirma404(ex)))
                    {
                        ReintentoEn = DateTime.UtcNow.AddSeconds(60);
                        // With a client present and no install requested, the existing files can
                        // still be used, so the phase is SinConexion rather than Error.
                        Fase = HayCliente(Carpeta) && !instalar ? Fase.SinConexion : Fase.Error;
                        Poner("Couldn't verify the update", "For your safety nothing was downloaded. You can still play; the launcher tries again soon.");
                        return;
                    }
                    ReintentoEn = DateTime.UtcNow.AddSeconds(fallosRed == 0 ? 15 : fallosRed == 1 ? 30 : 60);
                    fallosRed++;
                    if (HayCliente(Carpeta) && !instalar)
                    {
                        Fase = Fase.SinConexion;
                        Poner("Couldn't reach the update server", "You can still play with the files you have.");
                    }
                    else
                    {
                        Fase = Fase.Error;
                        Poner("Couldn't reach the update server", "Check your internet connection and try again.");
                    }
                    return;
                }

                // 2) Auto-actualizacion.
                if (AutoActualizarse()) return;

                if (!instalar && !HayCliente(Carpeta))
                {
                    Fase = Fase.SinCliente;
                    Poner("DrateVio isn't installed yet",
                          "Install it (about " + Formato.Bytes(Man.Total) + "), or choose the folder where you already have it.");
                    return;
                }

                // 3) Revisar.
                Fase = Fase.Revisando;
                var cache = new Cache(Carpeta);
                // Saved right after checking, so hashes computed here are kept even if a later
                // step fails.
                var pendientes = Revisar(cache, revisarTodo);
                cache.Guardar();
                var borrables = new List<string>();
                // Only deletions whose files currently exist are kept, so a folder already up to
                // date reaches Terminar without waiting or asking for elevation.
                foreach (string b in Man.Borrar)
                    if (File.Exists(Combinar(b))) borrables.Add(b);

                if (pendientes.Count == 0 && borrables.Count == 0) { Terminar(instalar); return; }

                // 4) Con el juego abierto no se toca nada: se espera a que se cierre.
                if (JuegoAbierto())
                {
                    // When only deletions remain, the job finishes without waiting and without
                    // deleting. The same files are found again on a later run.
                    if (pendientes.Count == 0) { Terminar(instalar); return; }
                    Fase = Fase.JuegoAbierto;
                    Poner("Close Lineage II to update",
                          Formato.Archivos(pendientes.Count) + " to update. It starts by itself as soon as you close the game.");
                    while (JuegoAbierto()) System.Threading.Thread.Sleep(2000);
                    Fase = Fase.Revisando;
                }

                // Write access is tested before anything is downloaded. Without it, an elevated
                // copy of the launcher is started for the same job.
                if (!PuedeEscribir()) { PedirAdministrador(instalar); return; }

                // Que el disco aguante todo antes de empezar.
                long falta = 0;
                foreach (Entrada x in pendientes) falta += x.Tam;
                long libre = EspacioLibre(Carpeta);
                // Needs the unpacked total Tam of the pending files plus a 200 MB margin
                // (209715200 = 200 × 1048576). For example, 3 GB pending needs at least 3.2 GB
                // free. An unknown free space (-1) skips the check.
                if (libre >= 0 && libre < falta + 209715200L)
                {
                    Fase = Fase.Error;
                    Poner("Not enough disk space",
                          "It needs " + Formato.Bytes(falta) + " and the disk has " + Formato.Bytes(libre) + " free.");
                    return;
                }

                // 5) Descargar.
                Fase = Fase.Descargando;
                var errores = Descargar(pendientes, cache);
                cache.Guardar();

                // 6) Se borran ahora aunque haya fallado algo.
                foreach (string b in borrables)
                {
                    try
                    {
                        string ruta = Combinar(b);
                        File.SetAttributes(ruta, FileAttributes.Normal);
                        File.Delete(ruta);
                    }
                    catch (Exception ex) { Programa.Log("Borrar " + b + ": " + ex.Message); }
                }

                if (errores.Count > 0)
                {
                    Fase = Fase.Error;
                    // Only the first error's text is shown. The count has one entry for each path
                    // whose shared blob failed.
                    Poner(Formato.Archivos(errores.Count) + " couldn't be updated", errores[0]);
                    return;
                }

                Terminar(instalar);
            }
            catch (Exception ex)
            {
                // Any other exception ends the job as Error with a shortened message, and finally
                // still clears Ocupado.
                Programa.Log("Error: " + ex);
                Fase = Fase.Error;
                Poner("Something went wrong", Formato.Corto(ex.Message));
            }
            finally
            {
                Ocupado = false;
            }
        }

        // Un 404 de la firma cuenta como firma no valida.
        private static bool EsFirma404(Exception ex)
        {
            // ResponseUri is the address that answered 404. This tells a missing signature apart
            // from a missing manifest, which stays a network error.
            WebException w = ex as WebException;
            return w != null && w.Response != null && w.Response.ResponseUri != null
                && w.Response.ResponseUri.AbsolutePath.EndsWith(".sig");
        }

        private void Terminar(bool instalar)
        {
            // Rematar runs only for installs, and the folder is stored only when the job succeeds.
            if (instalar) Instalacion.Rematar(Carpeta);
            Ajustes.Guardar("carpeta", Carpeta);
            Fase = Fase.Listo;
            Poner(instalar ? "DrateVio is installed" : "The game is up to date",
                  "Client version " + Man.Version + (instalar ? " · A shortcut is on your desktop." : ""));
        }

        private string Combinar(string ruta)
        {
            // Manifest paths use forward slashes; they become backslashes before joining with the
            // game folder.
            return Path.Combine(Carpeta, ruta.Replace('/', '\\'));
        }

        private List<Entrada> Revisar(Cache cache, bool revisarTodo)
        {
            var pendientes = new List<Entrada>();
            // The launcher's own file, when listed, still counts toward HechoArch, so the check
            // reaches TotalArch.
            TotalArch = Man.Archivos.Count;
            HechoArch = 0;
            string titulo = revisarTodo ? "Checking every game file..." : "Checking game files...";
            Poner(titulo, "");
            foreach (Entrada e in Man.Archivos)
            {
                string ruta = Combinar(e.Ruta);
                FileInfo fi = new FileInfo(ruta);
                // El propio launcher no se revisa aqui.
                if (string.Equals(Path.GetFullPath(ruta), Path.GetFullPath(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase))
                {
                    HechoArch++;
                    continue;
                }
                // Missing files are always queued. Files marked SoloSiFalta are otherwise left
                // alone, whatever their content.
                if (!fi.Exists)
                    pendientes.Add(e);
                else if (!e.SoloSiFalta)
                {
                    // A size mismatch queues the file without reading it.
                    if (fi.Length != e.Tam)
                        pendientes.Add(e);
                    else
                    {
                        // revisarTodo skips the cache and rehashes every file of matching size,
                        // but still stores the new hashes in the cache.
                        string hash = revisarTodo ? null : cache.Hash(e.Ruta, fi);
                        if (hash == null)
                        {
                            Poner(titulo, e.Ruta.Replace('/', '\\'));
                            try
                            {
                                hash = Hashes.Archivo(ruta);
                                cache.Poner(e.Ruta, fi, hash);
                            }
                            catch (Exception ex)
                            {
                                Programa.Log("Hash " + e.Ruta + ": " + ex.Message);
                                // An unreadable file gets an empty hash, which differs from any
                                // non-empty manifest hash, so the file is queued.
                                hash = "";
                            }
                        }
                        if (hash != e.Hash) pendientes.Add(e);
                    }
                }
                HechoArch++;
            }
            return pendientes;
        }

        // --- descargar y comprobar ---

        // Cuatro hilos en paralelo. Pausar, reanudar si se cae, y no instalar nada que
        // no sea EXACTAMENTE lo que dice el manifiesto.
        private List<string> Descargar(List<Entrada> pendientes, Cache cache)
        {
            // Dos archivos con el mismo contenido se bajan una vez y se comparten.
            var porHash = new Dictionary<string, List<Entrada>>();
            // porHash maps each hash to every pending entry that has it. unicos keeps only the
            // first entry for each hash, which is the one downloaded; the others are copied from
            // it.
            var unicos = new List<Entrada>();
            foreach (Entrada e in pendientes)
            {
                List<Entrada> s;
                if (!porHash.TryGetValue(e.Hash, out s)) { s = new List<Entrada>(); porHash[e.Hash] = s; unicos.Add(e); }
                s.Add(e);
            }
            // Sorts from the largest download size down, so the biggest blobs start first.
            unicos.Sort((a, b) => b.TamDescarga.CompareTo(a.TamDescarga));

            TotalBytes = 0;
            // TotalBytes counts each unique blob once at its download size, while TotalArch counts
            // every path. For example, two paths sharing one 10 MB blob add 10 MB and 2 files.
            foreach (Entrada e in unicos) TotalBytes += e.TamDescarga;
            TotalArch = pendientes.Count; HechoArch = 0; HechoBytes = 0;
            ultimoBytes = velocidad = 0; ultimoMomento = DateTime.UtcNow;
            Poner(Instalando ? "Downloading DrateVio..." : "Updating " + Formato.Archivos(pendientes.Count) + "...", "");

            // candadoCola guards the queue and the error list. It also serialises cache updates,
            // because Dictionary is not thread-safe.
            var cola = new Queue<Entrada>(unicos);
            var errores = new List<string>();
            var candadoCola = new object();
            // Part files live under the data folder, named by hash, so a later attempt or run can
            // resume them.
            string dirPartes = Path.Combine(Programa.DirDatos, "descargas");
            Directory.CreateDirectory(dirPartes);

            System.Threading.ThreadStart trab = delegate
            {
                while (true)
                {
                    // While paused, a thread holds no entry and polls every 250 ms.
                    if (Pausado) { System.Threading.Thread.Sleep(250); continue; }
                    Entrada actual;
                    lock (candadoCola)
                    {
                        if (cola.Count == 0) break;
                        actual = cola.Dequeue();
                    }
                    string ultimo = null;
                    // Up to four attempts per blob. Each failure waits 1500 × attempt ms, which is
                    // 1.5, 3, 4.5 and then 6 s, even after the last attempt.
                    for (int i = 1; i <= 4; i++)
                    {
                        // sumado counts what this attempt added to HechoBytes, so a failed or
                        // paused attempt can take it back.
                        long sumado = 0;
                        try
                        {
                            BajarUno(actual, dirPartes, ref sumado);
                            List<Entrada> iguales = porHash[actual.Hash];
                            // The verified file then serves as the source for every other path
                            // with the same hash.
                            for (int j = 1; j < iguales.Count; j++) Copiar(actual, iguales[j]);
                            ultimo = null;
                            lock (candadoCola)
                            {
                                // Cache entries use a fresh FileInfo of each placed file, so the
                                // next check recognises them without hashing.
                                foreach (Entrada igual in iguales)
                                    cache.Poner(igual.Ruta, new FileInfo(Combinar(igual.Ruta)), igual.Hash);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Pausado: estos bytes vuelven a hacer falta.
                            System.Threading.Interlocked.Add(ref HechoBytes, -sumado);
                            while (Pausado) System.Threading.Thread.Sleep(250);
                            i--; // no cuenta como reintento
                            continue;
                        }
                        catch (Exception x)
                        {
                            System.Threading.Interlocked.Add(ref HechoBytes, -sumado);
                            ultimo = actual.Ruta.Replace('/', '\\') + ": " + Formato.Corto(x.Message);
                            Programa.Log("Descarga " + actual.Ruta + " (intento " + i + "): " + x.Message);
                            // A sharing or lock violation means another process holds the file, so
                            // no more attempts are made and the message asks for the game to be
                            // closed.
                            if (x is IOException && EsBloqueo((IOException)x))
                            {
                                ultimo = actual.Ruta.Replace('/', '\\') + " is in use. Close Lineage II and click Retry.";
                                break;
                            }
                            System.Threading.Thread.Sleep(1500 * i);
                            continue;
                        }
                        break;
                    }
                    // HechoArch advances by every path sharing the blob, whether it succeeded or
                    // not, so it reaches TotalArch once the queue is empty.
                    System.Threading.Interlocked.Add(ref HechoArch, porHash[actual.Hash].Count);
                    if (ultimo != null)
                        lock (candadoCola)
                            for (int r = 0; r < porHash[actual.Hash].Count; r++) errores.Add(ultimo);
                }
            };

            var hilos = new List<System.Threading.Thread>();
            // Four workers share the queue. Join makes Descargar return only after every worker
            // has left its loop.
            for (int k = 0; k < 4; k++)
            {
                System.Threading.Thread h = new System.Threading.Thread(trab); h.IsBackground = true; h.Start(); hilos.Add(h);
            }
            foreach (System.Threading.Thread h in hilos) h.Join();
            return errores;
        }

        private void Copiar(Entrada de, Entrada a)
        {
            string destino = Combinar(a.Ruta);
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            // Resetting attributes lets File.Copy overwrite a read-only target.
            if (File.Exists(destino)) File.SetAttributes(destino, FileAttributes.Normal);
            File.Copy(Combinar(de.Ruta), destino, true);
        }

        // Archivo abierto por otro proceso (compartido o bloqueado).
        private static bool EsBloqueo(IOException ex)
        {
            // The low 16 bits of the HRESULT hold the Win32 error: 32 is a sharing violation and
            // 33 a lock violation.
            int codigo = System.Runtime.InteropServices.Marshal.GetHRForException(ex) & 0xFFFF;
            return codigo == 32 || codigo == 33;
        }

        // Baja un blob (reanudando lo que ya hubiera), lo descomprime si hace falta y
        // solo lo instala si su hash es el del manifiesto.
        private void BajarUno(Entrada e, string dirPartes, ref long sumado)
        {
            // Blobs are addressed by hash under a folder named by its first two characters, with
            // .gz when TamZ is positive and .bin otherwise. For example, a hash starting "ab" is
            // fetched from Base + "ab/" + hash + ".gz".
            string url = Man.Base + e.Hash.Substring(0, 2) + "/" + e.Hash + (e.TamZ > 0 ? ".gz" : ".bin");
            string parte = Path.Combine(dirPartes, e.Hash + ".part");
            long tengo = File.Exists(parte) ? new FileInfo(parte).Length : 0;
            // A part file longer than the blob cannot be a prefix of it, so it is discarded.
            if (tengo > e.TamDescarga)
            {
                File.Delete(parte);
                tengo = 0;
            }
            // Bytes already on disk count as progress at once.
            System.Threading.Interlocked.Add(ref HechoBytes, tengo);
            sumado += tengo;

            if (tengo < e.TamDescarga)
            {
                HttpWebRequest q = Http.Peticion(url);
                // A Range request asks only for the bytes after those already held.
                if (tengo > 0) q.AddRange(tengo);
                using (HttpWebResponse r = (HttpWebResponse)q.GetResponse())
                {
                    // Appending is done only on a 206 answer. Any other success restarts the part
                    // from zero, and the resumed bytes are removed from progress again.
                    bool seguir = tengo > 0 && r.StatusCode == HttpStatusCode.PartialContent;
                    if (tengo > 0 && !seguir)
                    {
                        System.Threading.Interlocked.Add(ref HechoBytes, -tengo);
                        sumado -= tengo;
                        tengo = 0;
                    }
                    using (Stream s = r.GetResponseStream())
                    using (FileStream f = new FileStream(parte, seguir ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    {
                        byte[] buf = new byte[65536];
                        int n;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            f.Write(buf, 0, n);
                            System.Threading.Interlocked.Add(ref HechoBytes, n);
                            sumado += n;
                            // Checked after each write, so everything received stays on disk to be
                            // resumed after the pause.
                            if (Pausado) throw new OperationCanceledException();
                        }
                    }
                }
            }
            // Catches a stream that ended early without raising an error.
            if (new FileInfo(parte).Length != e.TamDescarga)
                throw new Exception("incomplete download");

            string destino = Combinar(e.Ruta);
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            // Output goes to a side file first, so the current destination stays untouched until
            // the hash matches.
            string nuevo = destino + ".l2new";
            string hash;
            using (FileStream entrada = new FileStream(parte, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            using (Stream s = e.TamZ <= 0 ? (Stream)entrada : new GZipStream(entrada, CompressionMode.Decompress))
            using (FileStream salida = new FileStream(nuevo, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            using (SHA256 sha = new SHA256CryptoServiceProvider())
            {
                byte[] buf = new byte[65536];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    salida.Write(buf, 0, n);
                }
                // TransformBlock hashed each chunk as it was written; a final block of zero bytes
                // closes the digest.
                sha.TransformFinalBlock(buf, 0, 0);
                hash = Hashes.Hex(sha.Hash);
            }
            if (hash != e.Hash)
            {
                // Both files are removed, so the next attempt downloads from the start instead of
                // resuming damaged bytes.
                File.Delete(nuevo);
                File.Delete(parte);
                throw new Exception("the file arrived damaged");
            }
            if (File.Exists(destino))
            {
                // The old file is deleted first because File.Move throws when the target exists.
                // Attributes are reset so read-only files can be deleted.
                File.SetAttributes(destino, FileAttributes.Normal);
                File.Delete(destino);
            }
            File.Move(nuevo, destino);
            // The file is already in place, so a failure to remove the part is ignored.
            try { File.Delete(parte); } catch { }
        }

        // --- la propia aplicacion ---

        // El launcher se reemplaza solo cuando el manifiesto trae otro hash.
        private bool AutoActualizarse()
        {
            // Skipped when the manifest gives no launcher hash, or with --sinauto, which Relanzar
            // passes to the new instance.
            if (Man.LauncherHash == null || Programa.TieneArg("--sinauto")) return false;
            string yo = Application.ExecutablePath;
            if (Hashes.Archivo(yo) == Man.LauncherHash) return false;

            // The download is kept in the data folder under the first 12 hash characters, so a
            // copy that already matches is reused.
            string nuevo = Path.Combine(Programa.DirDatos, "DrateVio-" + Man.LauncherHash.Substring(0, 12) + ".exe");
            try
            {
                Poner("Updating the launcher...", "");
                if (!File.Exists(nuevo) || Hashes.Archivo(nuevo) != Man.LauncherHash)
                {
                    try { File.Delete(nuevo); } catch { }
                    Http.Archivo(Man.LauncherUrl, nuevo);
                }
                // Checked again after downloading. A mismatch deletes the file, and the current
                // launcher carries on.
                if (Hashes.Archivo(nuevo) != Man.LauncherHash)
                {
                    try { File.Delete(nuevo); } catch { }
                    Programa.Log("Launcher nuevo con hash distinto: se sigue con el actual.");
                    return false;
                }
            }
            catch (Exception x) { Programa.Log("Auto-actualizacion (descarga): " + x.Message); return false; }

            // First tries a direct swap. An access error falls through quietly to the elevated
            // path; other IO errors are logged first.
            try { Colocar(nuevo, yo); return Relanzar(yo); }
            catch (UnauthorizedAccessException) { }
            catch (IOException x) { Programa.Log("Auto-actualizacion: " + x.Message); }

            // Carpeta protegida: se pide permiso a Windows.
            try
            {
                Poner("Updating the launcher...", "Windows will ask for permission once: answer Yes.");
                // The new launcher is started elevated with --colocar-launcher and the current
                // path, with a wait of at most 60 s. Success is judged only by rehashing the
                // current executable.
                Process p = Process.Start(new ProcessStartInfo(nuevo, "--colocar-launcher \"" + yo + "\"") { UseShellExecute = true, Verb = "runas" });
                if (p != null) p.WaitForExit(60000);
                if (Hashes.Archivo(yo) == Man.LauncherHash) return Relanzar(yo);
                Programa.Log("Auto-actualizacion: la copia con permisos no termino bien.");
            }
            catch (System.ComponentModel.Win32Exception) { Programa.Log("Auto-actualizacion: permiso de Windows rechazado; se sigue con " + Programa.VERSION + "."); }
            catch (Exception x) { Programa.Log("Auto-actualizacion (permisos): " + x.Message); }
            return false;
        }

        // Deja el launcher nuevo en su sitio; si la copia falla, vuelve el anterior.
        public static void Colocar(string nuevo, string destino)
        {
            // An earlier backup is removed first because File.Move cannot overwrite it.
            try { File.Delete(destino + ".old"); } catch { }
            if (File.Exists(destino)) File.Move(destino, destino + ".old");
            try { File.Copy(nuevo, destino, true); }
            catch
            {
                // The backup is restored only if the copy left nothing at destino, then the error
                // is rethrown to the caller.
                try { if (!File.Exists(destino)) File.Move(destino + ".old", destino); } catch { }
                throw;
            }
        }

        // Arrancar el launcher nuevo.
        private bool Relanzar(string yo)
        {
            Programa.Log("Launcher actualizado a la version del manifiesto.");
            Fase = Fase.Reiniciando;
            // The same executable path now holds the new launcher. It starts with --sinauto added,
            // and the caller ends the job.
            Process.Start(new ProcessStartInfo(yo, Instalacion.ArgsConExtra("--sinauto")) { UseShellExecute = true });
            return true;
        }

        private bool PuedeEscribir()
        {
            try
            {
                // With a client present the probe goes into its system subfolder, otherwise into
                // the folder itself, which is created if needed. A random name avoids clashing
                // with real files.
                string raiz = HayCliente(Carpeta) ? Path.Combine(Carpeta, "system") : Carpeta;
                Directory.CreateDirectory(raiz);
                string prueba = Path.Combine(raiz, ".dratevio-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                File.WriteAllText(prueba, "ok");
                File.Delete(prueba);
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return false; }
        }

        private void PedirAdministrador(bool instalar)
        {
            try
            {
                // The folder and the install flag are passed so the elevated instance resumes the
                // same job.
                // A trailing backslash (a drive root such as C:\) is doubled so it doesn't escape the
                // closing quote.
                string args = "--elevado --carpeta \"" + (Carpeta.EndsWith("\\") ? Carpeta + "\\" : Carpeta) + "\"" + (instalar ? " --instalar" : "");
                // The elevated process takes over; this job ends with Reiniciando and downloads
                // nothing.
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, args) { UseShellExecute = true, Verb = "runas" });
                Fase = Fase.Reiniciando;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Has dicho que no: se queda explicado y se reintenta cuando quieras.
                Fase = Fase.Error;
                Poner("Windows didn't allow the update", "The game is in a protected folder. Click Retry and answer Yes in the Windows prompt.");
            }
        }

        private static bool JuegoAbierto()
        {
            // Any error while listing processes counts as the game not running, so it does not
            // hold up the update.
            try { return Process.GetProcessesByName("L2").Length > 0; }
            catch { return false; }
        }

        private static long EspacioLibre(string carpeta)
        {
            // -1 means the free space is unknown, which Trabajar treats as enough.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(carpeta))).AvailableFreeSpace; }
            catch { return -1; }
        }

        // Bytes por segundo, suavizado.
        public long Velocidad()
        {
            DateTime ahora = DateTime.UtcNow;
            double segundos = (ahora - ultimoMomento).TotalSeconds;
            // Samples at most every 0.5 s; calls in between return the previous value.
            if (segundos >= 0.5)
            {
                long hecho = System.Threading.Interlocked.Read(ref HechoBytes);
                long actual = (long)((hecho - ultimoBytes) / segundos);
                // With 2 MB/s smoothed and 3 MB/s measured: 2 × 0.7 + 3 × 0.3 = 2.3 MB/s. When
                // velocidad is zero, the measured value is taken as it is.
                velocidad = velocidad == 0 ? actual : (long)(velocidad * 0.7 + actual * 0.3);
                ultimoBytes = hecho;
                ultimoMomento = ahora;
            }
            return velocidad;
        }
    }
}
