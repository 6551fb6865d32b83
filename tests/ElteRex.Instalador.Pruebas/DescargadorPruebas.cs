/*
 * Tests the downloader against Drive-style pages. It parses a shared folder listing into file
 * names and ids, turns the virus-scan warning form into a direct download URL, and runs a full
 * download through a local server that follows that form and then checks size and SHA-256. A wrong
 * hash or a short download must raise InstaladorException and leave no file at the destination.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ElteRex.Instalador.Servicios;
using Xunit;

namespace ElteRex.Instalador.Pruebas
{
    public class DescargadorPruebas
    {
        /// <summary>
        /// Builds a warning page whose form targets the given action. Its hidden fields become the
        /// query string, while the submit button's name is not expected there.
        /// </summary>
        private static string Advertencia(string accion)
        {
            return "<html><body><p>No se puede analizar el archivo en busca de virus.</p>"
                 + "<form id=\"download-form\" action=\"" + accion + "\" method=\"get\">"
                 + "<input type=\"submit\" id=\"uc-download-link\" name=\"boton\" value=\"Descargar de todos modos\"/>"
                 + "<input type=\"hidden\" name=\"id\" value=\"1AbC\">"
                 + "<input type=\"hidden\" name=\"confirm\" value=\"t\">"
                 + "<input type=\"hidden\" name=\"uuid\" value=\"a&amp;b\"></form></body></html>";
        }

        [Fact]
        public void InterpretaLaCarpetaDeDrive()
        {
            var archivos = Descargador.InterpretarCarpetaDrive(
                "<div class=\"flip-entry\" id=\"entry-1AbC_x-9\"><a href=\"#\"><div class=\"flip-entry-title\">version.json</div></a></div>"
              + "<div class=\"flip-entry\" id=\"entry-2DeF\"><div class=\"flip-entry-title\"> Belvatec&amp;Lite_2026.zip </div></div>");

            // Entity-escaped titles are decoded and surrounding spaces trimmed. The id is whatever
            // follows the entry- prefix, dashes and underscores included.
            Assert.Equal(new[] { "version.json", "Belvatec&Lite_2026.zip" }, archivos.Select(a => a.Key));
            Assert.Equal(new[] { "1AbC_x-9", "2DeF" }, archivos.Select(a => a.Value));
        }

        [Fact]
        public void ResuelveElFormularioDeAdvertenciaDeDrive()
        {
            // The entity in the uuid value is decoded to an ampersand and then percent-encoded as
            // %26, so it cannot split the query.
            Assert.Equal("https://drive.usercontent.google.com/download?id=1AbC&confirm=t&uuid=a%26b",
                         Descargador.ResolverFormularioDrive(Advertencia("https://drive.usercontent.google.com/download")));
            // A page with no such form yields null rather than an exception.
            Assert.Null(Descargador.ResolverFormularioDrive("<html><body>Sin formulario</body></html>"));
        }

        [Fact]
        public void DescargaElPaqueteSiguiendoLaAdvertenciaYLoVerifica()
        {
            byte[] contenido = Encoding.UTF8.GetBytes("contenido del paquete BelvatecLite");
            string sha;
            // Lowercase hex digest, two characters per byte, used as the expected hash.
            using (var calculo = SHA256.Create()) sha = string.Concat(calculo.ComputeHash(contenido).Select(b => b.ToString("x2")));

            using (var servidor = new ServidorLocal())
            {
                servidor.Responder("/descarga", "text/html; charset=utf-8", Advertencia(servidor.Url + "archivo"));
                servidor.Responder("/archivo", "application/octet-stream", contenido);
                string destino = Path.Combine(Temporal.Carpeta(), "paquete.zip");

                // The first request gets the warning HTML. The downloader must submit its form to
                // reach the bytes, as the recorded request below confirms.
                Descargador.Descargar(servidor.Url + "descarga", destino, contenido.Length, sha, null);

                Assert.Equal(contenido, File.ReadAllBytes(destino));
                Assert.Contains("/archivo?id=1AbC&confirm=t&uuid=a%26b", servidor.Pedidos);

                // A wrong expected hash makes the download fail as damaged, and the written file
                // is deleted.
                var danado = Assert.Throws<InstaladorException>(() =>
                    Descargador.Descargar(servidor.Url + "descarga", destino, contenido.Length, new string('0', 64), null));
                Assert.Contains("dañado", danado.Message);
                Assert.False(File.Exists(destino));

                // Asking for one byte more than the server sends makes the size check fail. The
                // message is on the inner exception, and the partial file is removed as well.
                var incompleta = Assert.Throws<InstaladorException>(() =>
                    Descargador.Descargar(servidor.Url + "archivo", destino, contenido.Length + 1, null, null));
                Assert.Equal("La descarga quedó incompleta.", incompleta.InnerException.Message);
                Assert.False(File.Exists(destino));
            }
        }
    }
}
