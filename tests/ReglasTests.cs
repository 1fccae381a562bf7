using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace DrateVio.Tests
{
    // Reglas que no necesitan servidor, probadas con el codigo del propio launcher.
    public class ReglasTests
    {
        static readonly string H = new string('a', 64);

        // JSON con comillas simples para que se lea mejor aqui.
        static Manifiesto Leer(string json)
        {
            return Manifiesto.Leer(json.Replace('\'', '"'));
        }

        static Escaparate LeerEscaparate(string esc)
        {
            return Leer("{'version':1,'base':'https://cdn.x/','archivos':[],'escaparate':" + esc + "}").Escaparate;
        }

        [Fact]
        public void ManifiestoExigeVersionBaseYArchivos()
        {
            Assert.Throws<KeyNotFoundException>(() => Leer("{'base':'https://cdn.x/','archivos':[]}"));
            Assert.Throws<KeyNotFoundException>(() => Leer("{'version':1,'archivos':[]}"));
            Assert.Throws<KeyNotFoundException>(() => Leer("{'version':1,'base':'https://cdn.x/'}"));
        }

        [Fact]
        public void ManifiestoRechazaBaseSinHttps()
        {
            var e = Assert.Throws<Exception>(() => Leer("{'version':1,'base':'http://cdn.x/','archivos':[]}"));
            Assert.Equal("Bad manifest", e.Message);
        }

        [Fact]
        public void ManifiestoFiltraEntradasYArmaHistorialDesdeNotas()
        {
            var m = Leer("{'version':7,'base':'https://cdn.x/','archivos':[" +
                "['system/a.u',10,'" + H + "',5,1],['system/b.u',10,'" + H + "',5,0]," +
                "['../fuera.u',10,'" + H + "',5],['system/c.u',10,'abc',5]]," +
                "'notas':[{'version':6,'fecha':'2024-01-02','texto':'uno'},{'version':7,'texto':'dos'}]}");

            // La ruta insegura y el hash corto se caen; la marca 1 pide solo si falta.
            Assert.Equal(new[] { "system/a.u", "system/b.u" }, m.Archivos.ConvertAll(e => e.Ruta));
            Assert.True(m.Archivos[0].SoloSiFalta);
            Assert.False(m.Archivos[1].SoloSiFalta);

            // Sin changelog: un registro por nota con un cambio {"chore","",texto}.
            Assert.Equal(2, m.Registro.Count);
            Assert.Equal(6, m.Registro[0].Cliente);
            Assert.Equal("2024-01-02", m.Registro[0].Fecha);
            Assert.Equal(new[] { "chore", "", "uno" }, Assert.Single(m.Registro[0].Cambios));
            Assert.Equal(new[] { "chore", "", "dos" }, Assert.Single(m.Registro[1].Cambios));
        }

        [Fact]
        public void EscaparateDescartaLoInseguroYSinNadaEsNulo()
        {
            // Sin titulo ni fondo no hay escaparate.
            Assert.Null(LeerEscaparate("{'destacado':{'texto':'x'}}"));

            // Enlace http, blob con '?' y hash corto: se tiran, el titulo queda.
            var e = LeerEscaparate("{'destacado':{'titulo':'T','url':'http://a.x/'," +
                "'imagen':{'sha256':'" + H + "','blob':'img/a.png?v=1'}}," +
                "'fondo':{'imagen':{'sha256':'abc','blob':'img/f.png'}}}");
            Assert.Equal("T", e.Titulo);
            Assert.Null(e.Url);
            Assert.Null(e.ImgUrl);
            Assert.Null(e.FondoUrl);
            Assert.Equal("-|-", e.Clave);

            // Lo valido se conserva y la URL sale de la base.
            e = LeerEscaparate("{'destacado':{'titulo':'T','url':'https://a.x/'," +
                "'imagen':{'sha256':'" + H + "','blob':'img/a.png'}}}");
            Assert.Equal("https://a.x/", e.Url);
            Assert.Equal("https://cdn.x/img/a.png", e.ImgUrl);
            Assert.Equal(H + "|-", e.Clave);

            // Solo fondo tambien vale.
            e = LeerEscaparate("{'fondo':{'imagen':{'sha256':'" + H + "','blob':'img/f.png'}}}");
            Assert.Equal("-|" + H, e.Clave);
        }

        [Fact]
        public void CacheAciertaTrasGuardarYRecargar()
        {
            Comun.Preparar();
            string carpeta = Comun.Temporal();
            var fi = new FileInfo(Path.Combine(carpeta, "a.u"));
            File.WriteAllText(fi.FullName, "hola");
            var c = new Cache(carpeta);
            c.Poner("system/a.u", fi, H);
            c.Guardar();
            Assert.Equal(H, new Cache(carpeta).Hash("system/a.u", new FileInfo(fi.FullName)));
        }

        [Fact]
        public void CacheFallaSiCambiaTamanoOFecha()
        {
            Comun.Preparar();
            string carpeta = Comun.Temporal();
            string ruta = Path.Combine(carpeta, "a.u");
            // Fecha redonda: Mono la fija solo hasta el microsegundo.
            var fecha = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.WriteAllText(ruta, "hola");
            File.SetLastWriteTimeUtc(ruta, fecha);
            var c = new Cache(carpeta);
            c.Poner("a.u", new FileInfo(ruta), H);
            Assert.Equal(H, c.Hash("a.u", new FileInfo(ruta)));

            File.WriteAllText(ruta, "hola!");
            File.SetLastWriteTimeUtc(ruta, fecha);
            Assert.Null(c.Hash("a.u", new FileInfo(ruta)));

            File.WriteAllText(ruta, "hola");
            File.SetLastWriteTimeUtc(ruta, fecha.AddMinutes(1));
            Assert.Null(c.Hash("a.u", new FileInfo(ruta)));
        }

        [Fact]
        public void AjustesConservaElIgualDentroDelValor()
        {
            Comun.Preparar();
            Ajustes.Guardar("ruta", "a=b");
            Assert.Equal("a=b", Ajustes.Leer("ruta"));
            // Saving another key, or the same one again, keeps the rest of the file.
            Ajustes.Guardar("carpeta", "c");
            Ajustes.Guardar("carpeta", "d");
            Assert.Equal("a=b", Ajustes.Leer("ruta"));
            Assert.Equal("d", Ajustes.Leer("carpeta"));
        }

        [Fact]
        public void ArgsConExtraQuitaInternosYEntrecomilla()
        {
            Comun.Preparar("-x", "--sinauto", @"C:\a b", "--elevado");
            Assert.Equal("-x \"C:\\a b\" --elevado", Instalacion.ArgsConExtra("--elevado"));
        }

        [Fact]
        public void PuentePermiteSoloHttpsConHostExacto()
        {
            Assert.True(Puente.Permitida("https://dratevio.us/votar"));
            Assert.False(Puente.Permitida("https://yo:clave@dratevio.us/"));
            Assert.False(Puente.Permitida("http://dratevio.us/"));
            Assert.False(Puente.Permitida("https://shop.dratevio.us/"));
        }

        [Fact]
        public void PuenteTokenSeTomaUnaSolaVez()
        {
            Comun.Preparar();
            string t = new string('b', 64);
            Puente.GuardarToken(t);
            // Uno de largo malo no se guarda: no pisa al bueno.
            Puente.GuardarToken(t.Substring(1));
            Assert.Equal(t, Puente.TomarToken());
            Assert.Null(Puente.TomarToken());
        }

        [Fact]
        public void SesionWebSeRecuperaDelDisco()
        {
            Comun.Preparar();
            SesionWeb.Guardar(H, "Ana");
            SesionWeb.Token = null;
            SesionWeb.Nombre = null;
            SesionWeb.Cargar();
            Assert.Equal(H, SesionWeb.Token);
            Assert.Equal("Ana", SesionWeb.Nombre);
        }

        [Fact]
        public void SesionWebCorruptaSeBorra()
        {
            Comun.Preparar();
            // El token previo en memoria debe caer junto con el archivo.
            SesionWeb.Token = H;
            string ruta = Path.Combine(Programa.DirDatos, "sesion.dat");
            File.WriteAllBytes(ruta, new byte[] { 1, 2, 3, 4, 5 });
            SesionWeb.Cargar();
            Assert.Null(SesionWeb.Token);
            Assert.False(File.Exists(ruta));
        }

        [Fact]
        public void FirmaRechazaFirmaAjenaYBase64Roto()
        {
            Comun.Preparar();
            var datos = new byte[256];
            new Random().NextBytes(datos);
            byte[] firma;
            using (var rsa = new RSACryptoServiceProvider(2048))
                firma = rsa.SignData(datos, "SHA256");
            Assert.False(FirmaManifiesto.Valida(datos, Convert.ToBase64String(firma)));
            Assert.False(FirmaManifiesto.Valida(datos, "%%no-es-base64%%"));
        }

        static string Textura(string carpeta, long tam)
        {
            string dir = Path.Combine(carpeta, "SysTextures");
            Directory.CreateDirectory(dir);
            var b = new byte[tam];
            for (int i = 0; i < b.Length; i++) b[i] = (byte)(i * 7 + i / 253);
            File.WriteAllBytes(Path.Combine(dir, "DrateVioL.utx"), b);
            return Path.Combine(dir, "DrateVioR.utx");
        }

        [Fact]
        public void RotarIgnoraOtroTamano()
        {
            Comun.Preparar();
            string carpeta = Comun.Temporal();
            string copia = Textura(carpeta, 39782785);
            Presencia.Carga.Rotar(carpeta);
            Assert.False(File.Exists(copia));
            Directory.Delete(carpeta, true);
        }

        [Fact]
        public void RotarCopiaConCabeceraYXorConstante()
        {
            Comun.Preparar();
            string carpeta = Comun.Temporal();
            string copia = Textura(carpeta, 39782786);
            Presencia.Carga.Rotar(carpeta);
            byte[] o = File.ReadAllBytes(Path.Combine(carpeta, "SysTextures", "DrateVioL.utx"));
            byte[] r = File.ReadAllBytes(copia);
            Directory.Delete(carpeta, true);

            Assert.Equal(o.Length, r.Length);
            for (int i = 0; i < 28; i++) Assert.Equal(o[i], r[i]);
            // Lejos de los bloques intercambiados, todo va con el mismo XOR.
            int x = o[28] ^ r[28];
            Assert.NotEqual(0, x);
            for (int i = 28; i <= 1000; i++) Assert.Equal(x, o[i] ^ r[i]);
        }
    }
}
