/*
 * Checks that InstalacionArchivos copies a package folder over an installed one while keeping
 * client-owned files, and that Revertir restores the earlier contents.
 */
using System.IO;
using ElteRex.Instalador.Servicios;
using Xunit;

namespace ElteRex.Instalador.Pruebas
{
    public class InstalacionArchivosPruebas
    {
        /// <summary>
        /// Creates a fresh temporary folder and writes each name and content pair in turn.
        /// </summary>
        private static string Carpeta(params string[] archivosYContenidos)
        {
            string carpeta = Temporal.Carpeta();
            for (int i = 0; i < archivosYContenidos.Length; i += 2)
                File.WriteAllText(Path.Combine(carpeta, archivosYContenidos[i]), archivosYContenidos[i + 1]);
            return carpeta;
        }

        [Fact]
        public void CopiaConservandoLoDelClienteYRevierte()
        {
            string paquete = Carpeta("BelvatecLite.exe", "nuevo", "Reportes.dll", "nuevo",
                                     "Licencia_CAJA1_ANA.xml", "del paquete", "AnyDesk.exe", "del paquete");
            // The installed folder already holds a license file and the second executable, and
            // both must survive the copy.
            string instalado = Carpeta("BelvatecLite.exe", "viejo", "Licencia_CAJA1_ANA.xml", "del cliente", "AnyDesk.exe", "del cliente");

            var copia = new InstalacionArchivos(paquete, instalado);
            copia.Aplicar(null);

            Assert.Equal("nuevo", File.ReadAllText(Path.Combine(instalado, "BelvatecLite.exe")));
            Assert.Equal("nuevo", File.ReadAllText(Path.Combine(instalado, "Reportes.dll")));
            Assert.Equal("del cliente", File.ReadAllText(Path.Combine(instalado, "Licencia_CAJA1_ANA.xml")));
            Assert.Equal("del cliente", File.ReadAllText(Path.Combine(instalado, "AnyDesk.exe")));

            // Revertir puts back the replaced file and deletes the one the package added, leaving
            // exactly the three original entries.
            copia.Revertir();
            Assert.Equal("viejo", File.ReadAllText(Path.Combine(instalado, "BelvatecLite.exe")));
            Assert.False(File.Exists(Path.Combine(instalado, "Reportes.dll")));
            Assert.Equal(3, Directory.GetFileSystemEntries(instalado).Length);

            // In an empty target the second executable comes from the package, but the package's
            // license file is still not copied.
            string sinAnyDesk = Carpeta();
            new InstalacionArchivos(paquete, sinAnyDesk).Aplicar(null);
            Assert.Equal("del paquete", File.ReadAllText(Path.Combine(sinAnyDesk, "AnyDesk.exe")));
            Assert.False(File.Exists(Path.Combine(sinAnyDesk, "Licencia_CAJA1_ANA.xml")));
        }
    }
}
