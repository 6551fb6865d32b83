/*
 * Tests registry use in the 64-bit view of HKLM. A registered installation folder and version must
 * read back, and SQL Server instances are listed from the keys SQL Server setup keeps. Both tests
 * write real keys and delete them in finally, so they need write access to HKLM.
 */
using System.Linq;
using ElteRex.Instalador.Servicios;
using Microsoft.Win32;
using Xunit;

namespace ElteRex.Instalador.Pruebas
{
    public class RegistroPruebas
    {
        /// <summary>
        /// The explicit 64-bit view keeps a 32-bit test process from being redirected to the
        /// WOW6432Node keys.
        /// </summary>
        private static RegistryKey Hklm()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        [Fact]
        public void LaInstalacionRegistradaEsLaQueLeeLaActualizacion()
        {
            try
            {
                SistemaWindows.RegistrarInstalacion(@"D:\ElteRex", "2026.08.24-1");

                Assert.Equal(@"D:\ElteRex", SistemaWindows.CarpetaInstalada());
                Assert.Equal("2026.08.24-1", SistemaWindows.VersionInstalada());
            }
            finally
            {
                // Deleting the whole subtree in finally cleans up even if an assertion fails.
                // Passing false means a missing key raises no error.
                Hklm().DeleteSubKeyTree(@"SOFTWARE\ElteRex", false);
            }
            // Once the key is removed nothing is registered, so the folder reads as null.
            Assert.Null(SistemaWindows.CarpetaInstalada());
        }

        [Fact]
        public void ListaLasOtrasInstanciasDesdeLaVersionMinimaConLaPredeterminadaPrimero()
        {
            const string Raiz = @"SOFTWARE\Microsoft\Microsoft SQL Server";
            try
            {
                using (var nombres = Hklm().CreateSubKey(Raiz + @"\Instance Names\SQL"))
                {
                    // Each string holds a name, an instance id and a version. The name maps to the
                    // id under Instance Names, and the version goes under that id's Setup key.
                    foreach (var instancia in new[] { "ZETA:MSSQL16.ZETA:16.0.1000.6", "ELTEREX:MSSQL16.ELTEREX:16.0.1000.6",
                                                      "VIEJA:MSSQL15.VIEJA:15.0.2000.5", "MSSQLSERVER:MSSQL17.MSSQLSERVER:17.0.900.7",
                                                      "ALFA:MSSQL16.ALFA:16.0.4125.3" })
                    {
                        var partes = instancia.Split(':');
                        nombres.SetValue(partes[0], partes[1]);
                        using (var setup = Hklm().CreateSubKey(Raiz + @"\" + partes[1] + @"\Setup"))
                            setup.SetValue("Version", partes[2]);
                    }
                }

                // Of the five instances, the version-15 one is below the minimum of 16 and one
                // version-16 instance is excluded by name, which leaves three.
                var lista = SqlExpress.InstanciasExistentes(16);

                // The default instance comes first even though it does not sort first. The others
                // follow alphabetically.
                Assert.Equal(new[] { "MSSQLSERVER", "ALFA", "ZETA" }, lista.Select(i => i.Nombre));
                Assert.Equal(new[] { 17, 16, 16 }, lista.Select(i => i.VersionMayor));
                // Id is the registry instance id, not the display name.
                Assert.Equal("MSSQL16.ZETA", lista[2].Id);
            }
            finally
            {
                Hklm().DeleteSubKeyTree(Raiz, false);
            }
        }
    }
}
