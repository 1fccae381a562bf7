using System;
using Microsoft.Win32;

namespace DrateVio
{
    // Registra el protocolo dratevio:// para que los enlaces abran este programa.
    internal static class Protocolo
    {
        /// <summary>
        /// Writes under HKCU\Software\Classes, which needs no admin rights. The values are
        /// rewritten on every call, so if the executable has moved, the scheme points to its
        /// current path again. Any registry failure is only logged, and the launcher carries on
        /// without the link handler.
        /// </summary>
        public static void Registrar()
        {
            try
            {
                string exe = System.Windows.Forms.Application.ExecutablePath;
                using (RegistryKey raiz = Registry.CurrentUser.CreateSubKey(@"Software\Classes\dratevio"))
                {
                    raiz.SetValue("", "URL:DrateVio");
                    // The empty "URL Protocol" value is what makes Windows treat this class key as
                    // a link scheme rather than a file type.
                    raiz.SetValue("URL Protocol", "");
                    using (RegistryKey icono = raiz.CreateSubKey("DefaultIcon"))
                        icono.SetValue("", "\"" + exe + "\",0");
                    // The whole link is passed as one quoted "%1" argument, so a link that
                    // contains spaces still arrives as a single argument.
                    using (RegistryKey orden = raiz.CreateSubKey(@"shell\open\command"))
                        orden.SetValue("", "\"" + exe + "\" \"%1\"");
                }
            }
            catch (Exception ex) { Programa.Log("Protocolo: " + ex.Message); }
        }
    }

    internal class EstadoServidor
    {
        public bool Cargado;
        public bool Online;
        public int? Jugadores;
        public DateTime? Apertura;
        public int EpicosVivos;
        public int EpicosTotal;
        public string EpicosNombres;
        public string AsedioCastillo;
        public string AsedioDueno;
        public DateTime? Asedio;
        /// <summary>
        /// Abierto starts as true, while every other flag starts false and every nullable starts
        /// null.
        /// </summary>
        public bool Abierto = true;
    }

    internal static class Clave
    {
        public const string LAUNCHER = "LAUNCHER_KEY_PLACEHOLDER";
    }

    internal enum Fase { Iniciando, Revisando, Descargando, Listo, SinConexion, SinCliente, JuegoAbierto, Error, Reiniciando }
}
