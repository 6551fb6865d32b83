/*
 * Checks that ScriptsPendientes picks from a folder only the numbered update scripts above the
 * current database version, keyed by number.
 */
using System.IO;
using System.Linq;
using ElteRex.Instalador.Servicios;
using Xunit;

namespace ElteRex.Instalador.Pruebas
{
    public class BaseDatosPruebas
    {
        [Fact]
        public void SoloLosScriptsPosterioresEnOrdenNumerico()
        {
            string carpeta = Temporal.Carpeta();
            foreach (var nombre in new[] { "10update.sql", "8update.sql", "9update.sql", "7update.sql", "BaseDatos.sql" })
                File.WriteAllText(Path.Combine(carpeta, nombre), "SELECT 1");

            var pendientes = BaseDatosServicio.ScriptsPendientes(carpeta, 8);

            // Sorted as text, 10 would come before 9. The expected 9 then 10 proves numeric order.
            // The 7 and 8 scripts and the unnumbered one are left out.
            Assert.Equal(new long[] { 9, 10 }, pendientes.Select(p => p.Key));
            Assert.Equal(Path.Combine(carpeta, "9update.sql"), pendientes[0].Value);
        }
    }
}
