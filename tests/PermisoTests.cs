using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

namespace DrateVio.Tests
{
    // La cuenta, el permiso y el puente contra el servidor suplente.
    public class PermisoTests
    {
        const string HEX = "^[a-f0-9]{64}$";
        const string CUENTAS = "{'uno@x.com':{'nombre':'Uno','clave':'clave123','cuenta':'unol2'}," +
            "'dos@x.com':{'nombre':'Dos','clave':'clave123','cuenta':'dosl2','codigo2fa':'123456'}," +
            "'sin@x.com':{'clave':'clave123','cuenta':''}," +
            "'ban@x.com':{'clave':'clave123','cuenta':'banl2','baneada':true}}";

        static Servidor ConCuentas(params string[] extra)
        {
            Comun.Preparar();
            SesionWeb.Borrar();
            var s = new Servidor(null, extra);
            s.Escribir("cuentas.json", CUENTAS);
            return s;
        }

        [Fact]
        public void PedirSegunSesionYCuenta()
        {
            using (var s = ConCuentas())
            {
                Assert.Equal("login", Permiso.Pedir());
                Assert.Equal("ok", Permiso.Entrar("uno@x.com", "clave123", null));
                Assert.Equal("ok", Permiso.Pedir());
                Assert.Matches(HEX, Puente.TomarToken());

                // La web ya no conoce el token: la sesion se borra, tambien del disco.
                s.Escribir("sesiones.json", "{}");
                Assert.Equal("login", Permiso.Pedir());
                Assert.Null(SesionWeb.Token);
                Assert.False(File.Exists(Path.Combine(Programa.DirDatos, "sesion.dat")));

                Permiso.Entrar("sin@x.com", "clave123", null);
                Assert.Equal("sincuenta", Permiso.Pedir());
                SesionWeb.Borrar();
                Permiso.Entrar("ban@x.com", "clave123", null);
                Assert.Equal("banned", Permiso.Pedir());
            }
            using (new Servidor(null, "--version-minima", "9.0"))
                Assert.Equal("update", Permiso.Pedir());
        }

        [Fact]
        public void EntrarConClaveYCodigo()
        {
            using (ConCuentas())
            {
                Assert.Equal("ok", Permiso.Entrar("uno@x.com", "clave123", null));
                // Queda guardada para el proximo arranque.
                SesionWeb.Token = SesionWeb.Nombre = null;
                SesionWeb.Cargar();
                Assert.Matches(HEX, SesionWeb.Token);
                Assert.Equal("Uno", SesionWeb.Nombre);
                SesionWeb.Borrar();

                Assert.Equal("code", Permiso.Entrar("dos@x.com", "clave123", ""));
                Assert.Equal("badcode", Permiso.Entrar("dos@x.com", "clave123", "000000"));
                Assert.Null(SesionWeb.Token);
                Assert.Equal("ok", Permiso.Entrar("dos@x.com", "clave123", "123456"));
                Assert.Equal("bad", Permiso.Entrar("uno@x.com", "otra", null));
            }
        }

        [Fact]
        public void RegistrarSenalaElCampoOEntra()
        {
            using (ConCuentas())
            {
                string campo, mensaje;
                Assert.Equal("invalid", Permiso.Registrar("Ana", "ana", "+34 600 000 000", "anal2", "clave123", true, out campo, out mensaje));
                Assert.Equal("email", campo);
                Assert.Equal("Enter a valid email address.", mensaje);
                Assert.Null(SesionWeb.Token);
                Assert.Equal("ok", Permiso.Registrar("Ana", "ana@x.com", "+34 600 000 000", "anal2", "clave123", true, out campo, out mensaje));
                Assert.Matches(HEX, SesionWeb.Token);
            }
        }

        // Lo que hace el navegador: la pagina social redirige a 127.0.0.1 con el codigo.
        static string Codigo(string verificador)
        {
            var q = (HttpWebRequest)WebRequest.Create(Programa.WEB + "launcher/social/google?challenge=" +
                Hashes.Texto(verificador) + "&redirect=http://127.0.0.1:5000/");
            q.AllowAutoRedirect = false;
            using (var r = q.GetResponse())
                return r.Headers["Location"].Split('=')[1];
        }

        [Fact]
        public void CanjearCodigoSocialConSuVerificador()
        {
            using (ConCuentas("--metodos", "google,discord"))
            {
                bool google, facebook, discord;
                Assert.True(Permiso.Metodos(out google, out facebook, out discord));
                Assert.Equal(new[] { true, false, true }, new[] { google, facebook, discord });

                string verificador = Hashes.Texto(Guid.NewGuid().ToString());
                Assert.Equal("ok", Permiso.Canjear(Codigo(verificador), verificador));
                Assert.Equal("google-user", SesionWeb.Nombre);
                SesionWeb.Borrar();
                Assert.StartsWith("error", Permiso.Canjear(Codigo(verificador), Hashes.Texto("otro")));
                Assert.Null(SesionWeb.Token);
            }
        }

        [Fact]
        public void OlvidoYSalir()
        {
            using (ConCuentas())
            {
                Assert.Equal("ok", Permiso.Olvido("uno@x.com"));
                Permiso.Entrar("uno@x.com", "clave123", null);
                Permiso.Salir(SesionWeb.Token);
                Assert.Equal("login", Permiso.Pedir());
            }
        }

        [Fact]
        public void PuenteLatidoEIntegridad()
        {
            // El juego servido y una copia que hace de cliente.
            string juego = Comun.Temporal(), carpeta = Comun.Temporal();
            foreach (string d in new[] { juego, carpeta })
            {
                Directory.CreateDirectory(Path.Combine(d, "system"));
                foreach (string n in new[] { "l2.exe", "core.dll", "engine.u" })
                    File.WriteAllText(Path.Combine(d, "system", n), n);
            }
            using (var s = ConCuentas("--juego", juego))
            {
                Permiso.Entrar("uno@x.com", "clave123", null);
                Assert.Equal("ok", Permiso.Pedir());
                string puente = Puente.TomarToken();
                s.Escribir("ordenes.json", "{'quedate':true,'orders':[{'t':'url','u':'https://dratevio.us/votar'}]}");
                var r = Puente.Latido(puente, "", "", "");
                Assert.Equal(true, r["quedate"]);
                var orden = (Dictionary<string, object>)Assert.Single((IEnumerable)r["orders"]);
                Assert.Equal("https://dratevio.us/votar", orden["u"]);
                // Cada orden llega una sola vez; un token desconocido no recibe nada.
                Assert.Empty((IEnumerable)Puente.Latido(puente, "", "", "")["orders"]);
                Assert.Null(Puente.Latido(new string('0', 64), "", "", ""));

                string mal;
                string bien = Puente.Integridad(carpeta, out mal);
                Assert.Matches(HEX, bien);
                Assert.Equal("", mal);
                File.WriteAllText(Path.Combine(carpeta, "system", "core.dll"), "otro");
                Assert.NotEqual(bien, Puente.Integridad(carpeta, out mal));
                Assert.Equal("core.dll", mal);
            }
        }

        [Fact]
        public void PermisoDesdeLaLineaDeOrdenes()
        {
            string xdg = Comun.Temporal();
            using (new Servidor(null))
            {
                var psi = new ProcessStartInfo("mono", "\"" + Servidor.Buscar("src/bin/Debug/net48/DrateVio.exe") + "\" --permiso")
                {
                    UseShellExecute = false
                };
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
                psi.EnvironmentVariables["XDG_DATA_HOME"] = xdg;
                using (var p = Process.Start(psi))
                    Assert.True(p.WaitForExit(60000));
            }
            Assert.Contains("Permiso (prueba): login", File.ReadAllText(Path.Combine(xdg, "DrateVio", "launcher.log")));
        }
    }
}
