/*
 * Creates and returns a new, uniquely named folder under the system temp path, so each test starts
 * from its own empty folder.
 */
using System;
using System.IO;

namespace ElteRex.Instalador.Pruebas
{
    public static class Temporal
    {
        public static string Carpeta()
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "DorraRioPruebas_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            return carpeta;
        }
    }
}
