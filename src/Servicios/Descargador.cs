/*
 * Downloads files and lists folders from Google Drive over HTTP. Each operation is tried up to
 * three times, with a growing pause between attempts, and every failed attempt is logged.
 * ListarCarpetaDrive fetches a folder's embeddable page, InterpretarCarpetaDrive extracts its name
 * and id pairs, and UrlDrive builds a direct link for an id. Descargar drives DescargarUnaVez,
 * which follows HTML warning pages by rebuilding their download form with ResolverFormularioDrive
 * and streams the file to disk; the result can then be checked with CalcularSha256. Failures reach
 * the caller as InstaladorException, either the last one as it was or a new one wrapping it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ElteRex.Instalador.Servicios
{
  /// <summary>
  /// Bajar archivos de Google Drive. El link directo del Drive de Google muestra
  /// una advertencia antivirus antes de entregar el archivo: la página trae su
  /// propio botón de descarga y lo resolvemos siguiéndolo.
  /// </summary>
  public static class Descargador
  {
    /// <summary>
    /// Attempts per operation. The waits between them grow linearly: listing pauses 2 s after the
    /// first failure and 4 s after the second, with no pause after the third.
    /// </summary>
    private const int Reintentos = 3;
    /// <summary>
    /// Limits the recursion depth in DescargarUnaVez. HTML at depth 0 and 1 is followed and HTML at
    /// depth 2 fails, so at most two intermediate pages are crossed.
    /// </summary>
    private const int MaximoPaginasIntermedias = 2;

    /// <summary>
    /// Runs once before the class is first used. The setting is process-wide because
    /// ServicePointManager is global.
    /// </summary>
    static Descargador()
    {
      // Se suma TLS 1.2 a los protocolos que ya estén activos.
      ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    }

    /// <summary>Link de descarga de un archivo compartido como "cualquier persona con el enlace".</summary>
    public static string UrlDrive(string id)
    {
      // A null id becomes an empty parameter instead of throwing, and the id is percent-encoded so
      // every character is passed literally.
      return "https://drive.usercontent.google.com/download?id=" +
             Uri.EscapeDataString(id ?? "") + "&export=download&confirm=t";
    }

    /// <summary>
    /// Lista los archivos de una carpeta de Drive como pares (nombre, id).
    /// Si la carpeta no puede listarse, el error queda para quien llama.
    /// </summary>
    public static List<KeyValuePair<string, string>> ListarCarpetaDrive(string carpetaId)
    {
      // "embeddedfolderview" es la vista de la carpeta pensada para incrustar en
      // un sitio: entrega los archivos en el HTML.
      var url = "https://drive.google.com/embeddedfolderview?id=" + Uri.EscapeDataString(carpetaId ?? "");
      // Only the last failure is kept, and it decides which exception is thrown at the end.
      Exception ultimo = null;
      for (var intento = 1; intento <= Reintentos; intento++)
      {
        try
        {
          using (var http = new WebClient { Encoding = Encoding.UTF8 })
          {
            http.Headers[HttpRequestHeader.UserAgent] = "DorraRio/1.0";
            // An empty list is turned into an exception inside the try, so it is retried and
            // logged just like a network error.
            var archivos = InterpretarCarpetaDrive(http.DownloadString(url));
            if (archivos.Count == 0)
              throw new InstaladorException("La carpeta de instaladores está vacía o no es pública.");
            return archivos;
          }
        }
        catch (Exception ex)
        {
          ultimo = ex;
          Bitacora.Escribir("Listado de Drive, intento " + intento + ": " + ex.Message);
          if (intento < Reintentos) Thread.Sleep(2000 * intento);
        }
      }
      // After three empty listings the caller gets the empty-folder message itself; any other last
      // error is wrapped with the connection message.
      if (ultimo is InstaladorException) throw ultimo;
      throw new InstaladorException("No se pudo consultar la carpeta de instaladores. Revisá la conexión a internet.", ultimo);
    }

    public static List<KeyValuePair<string, string>> InterpretarCarpetaDrive(string html)
    {
      // Singleline lets the lazy .*? cross line breaks, so each entry id is paired with the
      // nearest title that follows it. Each pair is (decoded and trimmed title, id), and null HTML
      // gives an empty list.
      return Regex.Matches(html ?? "", "id=\"entry-([^\"]+)\".*?class=\"flip-entry-title\">([^<]*)<", RegexOptions.Singleline)
                 .Cast<Match>()
                 .Select(m => new KeyValuePair<string, string>(WebUtility.HtmlDecode(m.Groups[2].Value).Trim(), m.Groups[1].Value))
                 .ToList();
    }

    public static void Descargar(string url, string destino, long tamanoEsperado, string sha256, IProgreso progreso)
    {
      Exception ultimo = null;
      for (var intento = 1; intento <= Reintentos; intento++)
      {
        try
        {
          // Each attempt starts with a fresh cookie container, so cookies from a failed attempt
          // are not carried over.
          DescargarUnaVez(url, destino, tamanoEsperado, progreso, new CookieContainer(), 0);
          // A blank expected hash skips verification. The comparison ignores case because
          // CalcularSha256 returns uppercase hex.
          if (!string.IsNullOrWhiteSpace(sha256) &&
              !string.Equals(CalcularSha256(destino), sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InstaladorException("El archivo descargado está dañado (no coincide su verificación).");
          return;
        }
        catch (Exception ex)
        {
          ultimo = ex;
          Bitacora.Escribir("Descarga, intento " + intento + ": " + ex.Message);
          // Deletes the partial or rejected file so neither a retry nor the caller sees it; a file
          // that is still locked is left in place.
          try { if (File.Exists(destino)) File.Delete(destino); } catch (IOException) { }
          if (intento < Reintentos) Thread.Sleep(3000 * intento);
        }
      }
      if (ultimo is InstaladorException) throw ultimo;
      throw new InstaladorException("No se pudo descargar el archivo. Revisá la conexión a internet.", ultimo);
    }

    private static void DescargarUnaVez(string url, string destino, long tamanoEsperado, IProgreso progreso,
                                        CookieContainer cookies, int profundidad)
    {
      var solicitud = (HttpWebRequest)WebRequest.Create(url);
      solicitud.UserAgent = "DorraRio/1.0";
      solicitud.AllowAutoRedirect = true;
      solicitud.CookieContainer = cookies;
      solicitud.Timeout = 60000;
      solicitud.ReadWriteTimeout = 60000;

      using (var respuesta = (HttpWebResponse)solicitud.GetResponse())
      using (var entrada = respuesta.GetResponseStream())
      {
        // Drive's warning page arrives as HTML while the file itself does not, so the content type
        // alone decides between following the page and saving the body.
        var html = (respuesta.ContentType ?? "").IndexOf("text/html", StringComparison.OrdinalIgnoreCase) >= 0;
        if (html)
        {
          string pagina;
          using (var lector = new StreamReader(entrada, Encoding.UTF8)) pagina = lector.ReadToEnd();
          var siguiente = ResolverFormularioDrive(pagina);
          if (siguiente == null || profundidad >= MaximoPaginasIntermedias)
            throw new InstaladorException(
              "Drive no entregó el archivo. Puede que el link no sea público o que se haya superado el límite de descargas del día.");
          // The same cookie container goes with the follow-up request, so it carries any cookies
          // the warning page set.
          DescargarUnaVez(siguiente, destino, tamanoEsperado, progreso, cookies, profundidad + 1);
          return;
        }

        // ContentLength is -1 when the server omits it, and the manifest size is then used for the
        // percentage. If neither size is known, no progress is reported.
        var total = respuesta.ContentLength > 0 ? respuesta.ContentLength : tamanoEsperado;
        // FileMode.Create truncates any previous content, so every attempt writes into an empty
        // file.
        using (var salida = new FileStream(destino, FileMode.Create, FileAccess.Write))
        {
          var buffer = new byte[81920];
          long recibido = 0;
          int leido;
          while ((leido = entrada.Read(buffer, 0, buffer.Length)) > 0)
          {
            salida.Write(buffer, 0, leido);
            recibido += leido;
            // Math.Min caps the percentage at 100 when the body is larger than the assumed total.
            if (progreso != null && total > 0)
              progreso.Porcentaje(Math.Min(100, recibido * 100.0 / total));
          }
          // Checked only when a size is expected. The IOException is caught by Descargar, which
          // deletes the file and retries.
          if (tamanoEsperado > 0 && recibido != tamanoEsperado)
            throw new IOException("La descarga quedó incompleta.");
        }
      }
    }

    /// <summary>
    /// La pantalla de advertencia de Drive es un formulario. Se arma a partir de
    /// sus campos ocultos (token incluido) en vez de adivinar el link.
    /// </summary>
    public static string ResolverFormularioDrive(string html)
    {
      // Only the form whose id is download-form counts. Group 1 is its inner HTML, which is
      // searched for inputs below.
      var form = Regex.Match(html ?? "", "<form[^>]*id=\"download-form\"[^>]*>(.*?)</form>",
                             RegexOptions.IgnoreCase | RegexOptions.Singleline);
      if (!form.Success) return null;
      var action = Regex.Match(form.Value, "action=\"([^\"]+)\"", RegexOptions.IgnoreCase);
      if (!action.Success) return null;

      var parametros = new List<string>();
      foreach (Match entrada in Regex.Matches(form.Groups[1].Value, "<input[^>]*>", RegexOptions.IgnoreCase))
      {
        var nombre = Regex.Match(entrada.Value, "name=\"([^\"]+)\"", RegexOptions.IgnoreCase);
        var valor = Regex.Match(entrada.Value, "value=\"([^\"]*)\"", RegexOptions.IgnoreCase);
        // An input needs both a name and a value, and submit buttons are skipped so their label is
        // not sent as a parameter. Names and values are HTML-decoded, then percent-encoded.
        if (nombre.Success && valor.Success
            && entrada.Value.IndexOf("type=\"submit\"", StringComparison.OrdinalIgnoreCase) < 0)
          parametros.Add(Uri.EscapeDataString(WebUtility.HtmlDecode(nombre.Groups[1].Value)) + "=" +
                         Uri.EscapeDataString(WebUtility.HtmlDecode(valor.Groups[1].Value)));
      }

      var url = WebUtility.HtmlDecode(action.Groups[1].Value);
      // Example: action "/download?x=1" with hidden inputs id=abc and confirm=t gives
      // "/download?x=1&id=abc&confirm=t". With no inputs, the decoded action is returned
      // unchanged.
      return parametros.Count > 0 ? url + (url.Contains("?") ? "&" : "?") + string.Join("&", parametros) : url;
    }

    public static string CalcularSha256(string archivo)
    {
      // Produces 64 uppercase hex characters: BitConverter writes "AB-CD-..." and the dashes are
      // removed.
      using (var sha = SHA256.Create())
      using (var stream = File.OpenRead(archivo))
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }
  }
}
