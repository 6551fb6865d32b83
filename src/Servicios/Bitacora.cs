/*
 * Appends timestamped lines to a daily log file under the common application data folder, and
 * defines the exception type whose message the installer passes to the user.
 */
using System;
using System.IO;

namespace ElteRex.Instalador.Servicios
{
    public class InstaladorException : Exception
    {
        public InstaladorException(string mensaje, Exception interna = null) : base(mensaje, interna) { }
    }

    public static class Bitacora
    {
        private static readonly object Bloqueo = new object();

        public static string Carpeta
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElteRex", "Instalador"); }
        }

        public static string Archivo
        {
            // Recomputed on every write, so entries written after midnight go to the next day's
            // file.
            get { return Path.Combine(Carpeta, "instalador_" + DateTime.Now.ToString("yyyyMMdd") + ".log"); }
        }

        public static void Escribir(string mensaje)
        {
            try
            {
                // The lock serializes writers within this process; creating the folder on each
                // call covers its first use.
                lock (Bloqueo)
                {
                    Directory.CreateDirectory(Carpeta);
                    File.AppendAllText(Archivo, DateTime.Now.ToString("HH:mm:ss") + "  " + mensaje + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // El log nunca debe impedir la instalación.
            }
        }
    }
}
