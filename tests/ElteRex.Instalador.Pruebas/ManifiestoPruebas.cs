/*
 * Tests the version manifest. Descargar reads version.json from the configured URL and requires a
 * version, a SHA-256 and a package URL. TextoNovedades builds release notes for versions newer
 * than the installed one. DesdePaqueteLocal accepts a local zip only when the version.json beside
 * it names that zip and its hash matches.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using ElteRex.Instalador.Servicios;
using Xunit;

namespace ElteRex.Instalador.Pruebas
{
    public class ManifiestoPruebas
    {
        /// <summary>
        /// Serves the given JSON on the local server and points a fresh configuration at it,
        /// passing a new temporary folder as the second argument.
        /// </summary>
        private static Manifiesto DescargarDe(ServidorLocal servidor, string versionJson)
        {
            servidor.Responder("/version.json", "application/json", versionJson);
            var configuracion = new Configuracion { ManifiestoUrl = servidor.Url + "version.json" };
            return Manifiesto.Descargar(configuracion, Temporal.Carpeta());
        }

        [Fact]
        public void ConsultaLaVersionPublicadaYElPaqueteSaleDePaqueteUrl()
        {
            using (var servidor = new ServidorLocal())
            {
                var manifiesto = DescargarDe(servidor, "{\"Version\":\"2026.08.24-1\",\"VersionBaseDatos\":42,"
                    + "\"PaqueteSha256\":\"AB12\",\"PaqueteUrl\":\"" + servidor.Url + "BelvatecLite_2026.08.24-1.zip\"}");

                Assert.Equal("2026.08.24-1", manifiesto.Version);
                Assert.Equal(42, manifiesto.VersionBaseDatos);
                Assert.Equal(servidor.Url + "BelvatecLite_2026.08.24-1.zip", manifiesto.UrlPaquete);
                // A package reached by URL has no local path.
                Assert.Null(manifiesto.PaqueteLocal);
            }
        }

        [Fact]
        public void UnVersionJsonSinPaqueteOIncompletoSeRechaza()
        {
            using (var servidor = new ServidorLocal())
            {
                // This manifest has a package file name but no PaqueteUrl, and a downloaded
                // manifest needs the URL, so it is refused.
                var sinPaquete = Assert.Throws<InstaladorException>(() =>
                    DescargarDe(servidor, "{\"Version\":\"2026.08.24-1\",\"PaqueteSha256\":\"AB12\",\"PaqueteArchivo\":\"p.zip\"}"));
                Assert.Contains("no indica dónde está el paquete", sinPaquete.Message);

                // A missing Version and a missing PaqueteSha256 give the same incomplete-file
                // message.
                foreach (var incompleto in new[] { "{\"PaqueteSha256\":\"AB12\",\"PaqueteUrl\":\"x\"}", "{\"Version\":\"2026.08.24-1\",\"PaqueteUrl\":\"x\"}" })
                    Assert.Equal("El archivo de versiones está incompleto.",
                        Assert.Throws<InstaladorException>(() => DescargarDe(servidor, incompleto)).Message);
            }
        }

        [Fact]
        public void LasNovedadesDependenDeLaVersionInstalada()
        {
            // Entries are listed newest first, and the newest has an empty change list.
            var manifiesto = new Manifiesto
            {
                Novedades = new List<NovedadesVersion>
                {
                    new NovedadesVersion { Version = "2026.09.01-1", Cambios = new List<string>() },
                    new NovedadesVersion { Version = "2026.08.24-2", Cambios = new List<string> { "Cobro con QR" } },
                    new NovedadesVersion { Version = "2026.08.24-1", Cambios = new List<string> { "Ticket nuevo" } },
                    new NovedadesVersion { Version = "2026.07.10-1", Cambios = new List<string> { "Arqueo" } }
                }
            };

            // With nothing installed, only the newest version that has changes is shown. The empty
            // entry is skipped and the date prints as day/month/year.
            Assert.Equal("Versión 2026.08.24-2 (24/08/2026)\n•  Cobro con QR", manifiesto.TextoNovedades(null));
            // With an older version installed, every newer version with changes is listed,
            // separated by a blank line, with each change bulleted.
            Assert.Equal("Versión 2026.08.24-2 (24/08/2026)\n•  Cobro con QR\n\nVersión 2026.08.24-1 (24/08/2026)\n•  Ticket nuevo",
                         manifiesto.TextoNovedades("2026.07.10-1"));
            // Installed at the newest noted version, nothing is listed.
            Assert.Equal("", manifiesto.TextoNovedades("2026.08.24-2"));
            // A suffix of 10 is not treated as older than 2. Compared as text, -10 would sort
            // first and show a note, so suffixes compare as numbers.
            Assert.Equal("", manifiesto.TextoNovedades("2026.08.24-10"));
        }

        [Fact]
        public void UsaUnPaqueteDescargadoSoloSiCoincideConSuVersionJson()
        {
            string carpeta = Temporal.Carpeta();
            string zip = Path.Combine(carpeta, "BelvatecLite_2026.08.24-1.zip");
            // A zip with a single entry, just enough to hash.
            using (var paquete = ZipFile.Open(zip, ZipArchiveMode.Create))
                paquete.CreateEntry("BelvatecLite.exe");
            string sha = Descargador.CalcularSha256(zip);
            string version = Path.Combine(carpeta, Manifiesto.NombreArchivo);

            // With no version.json next to the zip, the package is refused.
            var sinVersion = Assert.Throws<InstaladorException>(() => Manifiesto.DesdePaqueteLocal(zip));
            Assert.StartsWith("Falta version.json", sinVersion.Message);

            File.WriteAllText(version, "{\"Version\":\"2026.08.24-1\",\"PaqueteArchivo\":\"BelvatecLite_2026.08.24-1.zip\",\"PaqueteSha256\":\"" + sha.ToLower() + "\"}");
            // The version.json beside the zip names this zip and gives its hash, so the package is
            // accepted and its path and version come from it.
            var manifiesto = Manifiesto.DesdePaqueteLocal(zip);
            Assert.Equal(zip, manifiesto.PaqueteLocal);
            Assert.Equal("2026.08.24-1", manifiesto.Version);

            // A version.json naming a different zip is refused even with the right hash, and the
            // message names the expected file.
            File.WriteAllText(version, "{\"Version\":\"2026.09.01-1\",\"PaqueteArchivo\":\"BelvatecLite_2026.09.01-1.zip\",\"PaqueteSha256\":\"" + sha + "\"}");
            Assert.Contains("corresponde a BelvatecLite_2026.09.01-1.zip",
                Assert.Throws<InstaladorException>(() => Manifiesto.DesdePaqueteLocal(zip)).Message);

            File.WriteAllText(version, "{\"Version\":\"2026.08.24-1\",\"PaqueteSha256\":\"" + new string('0', 64) + "\"}");
            // A hash that does not match the zip rejects it as damaged.
            Assert.Contains("dañado", Assert.Throws<InstaladorException>(() => Manifiesto.DesdePaqueteLocal(zip)).Message);
        }
    }
}
