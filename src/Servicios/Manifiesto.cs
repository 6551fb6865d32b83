/*
 * Reads version.json, the description of a published release, and settles where the package comes
 * from. The file is either downloaded, from a URL or a listed folder, or taken from beside a local
 * zip. Both paths go through Leer, which requires a version and a SHA-256 value. Descargar then
 * sets UrlPaquete, while DesdePaqueteLocal checks the zip's hash and sets PaqueteLocal. The same
 * object supplies release notes for the wizard and download links for prerequisites, using
 * built-in links when the manifest leaves them blank.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ElteRex.Instalador.Servicios
{
    /// <summary>
    /// Notes for one release; entries without changes are never shown.
    /// </summary>
    public class NovedadesVersion
    {
        public string Version { get; set; }
        public List<string> Cambios { get; set; }
    }

    public class Manifiesto
    {
        public const string NombreArchivo = "version.json";

        // Enlaces públicos de Microsoft que se usan si el manifiesto no trae los suyos.
        private const string UrlSqlExpressPredeterminada = "https://go.microsoft.com/fwlink/p/?linkid=2216019&clcid=0x409&culture=en-us&country=us";
        private const string UrlNet48Predeterminada = "https://go.microsoft.com/fwlink/?linkid=2088631";
        private const string UrlWebView2Predeterminada = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
        private const string UrlVisualCX64Predeterminada = "https://aka.ms/vs/17/release/vc_redist.x64.exe";
        private const string UrlVisualCX86Predeterminada = "https://aka.ms/vs/17/release/vc_redist.x86.exe";

        /// <summary>
        /// Filled by JavaScriptSerializer from version.json, matching by property name.
        /// </summary>
        public string Version { get; set; }
        public long VersionBaseDatos { get; set; }
        public string PaqueteArchivo { get; set; }
        public string PaqueteUrl { get; set; }
        public long PaqueteTamano { get; set; }
        public string PaqueteSha256 { get; set; }
        public string SqlExpressUrl { get; set; }
        public string Net48Url { get; set; }
        public string WebView2Url { get; set; }
        public string VisualCX64Url { get; set; }
        public string VisualCX86Url { get; set; }
        public List<NovedadesVersion> Novedades { get; set; }

        // Solo la primera si es instalación nueva; las posteriores a la instalada si es actualización.
        public string TextoNovedades(string versionInstalada)
        {
            // Entries with an empty or missing change list are dropped first. A new install shows
            // only the first remaining entry in file order. An update shows every entry newer than
            // the installed version: installed 2026.08.24-9 shows -10 but not -9.
            List<NovedadesVersion> visibles = (Novedades ?? new List<NovedadesVersion>()).Where(n => n.Cambios != null && n.Cambios.Count > 0).ToList();
            visibles = string.IsNullOrEmpty(versionInstalada)
                ? visibles.Take(1).ToList()
                : visibles.Where(n => CompararVersiones(n.Version, versionInstalada) > 0).ToList();
            return string.Join("\n\n", visibles.Select(n =>
            {
                DateTime? fecha = Actualizaciones.FechaDeVersion(n.Version);
                return "Versión " + n.Version + (fecha == null ? "" : " (" + fecha.Value.ToString("dd/MM/yyyy") + ")")
                    + "\n" + string.Join("\n", n.Cambios.Select(c => "•  " + c));
            }));
        }

        // Compara las versiones por sus números y no como texto: "2026.08.24-9" es anterior a "2026.08.24-10".
        public static int CompararVersiones(string a, string b)
        {
            // Splitting on non-digits turns 2026.08.24-10 into 2026, 08, 24 and 10. A missing or
            // unparsable part counts as 0, so 1.2 and 1.2.0 compare equal.
            string[] partesA = Regex.Split(a ?? "", @"\D+"), partesB = Regex.Split(b ?? "", @"\D+");
            for (int i = 0; i < Math.Max(partesA.Length, partesB.Length); i++)
            {
                long numeroA = i < partesA.Length && long.TryParse(partesA[i], out var x) ? x : 0;
                long numeroB = i < partesB.Length && long.TryParse(partesB[i], out var y) ? y : 0;
                if (numeroA != numeroB) return numeroA.CompareTo(numeroB);
            }
            return 0;
        }

        /// <summary>
        /// Excluded from JSON so the file cannot set it; only Descargar assigns it.
        /// </summary>
        [ScriptIgnore]
        public string UrlPaquete { get; private set; }

        /// <summary>
        /// A blank or whitespace value in the manifest falls back to the built-in link.
        /// </summary>
        public string UrlSqlExpress => !string.IsNullOrWhiteSpace(SqlExpressUrl) ? SqlExpressUrl : UrlSqlExpressPredeterminada;
        public string UrlNet48 => !string.IsNullOrWhiteSpace(Net48Url) ? Net48Url : UrlNet48Predeterminada;
        public string UrlWebView2 => !string.IsNullOrWhiteSpace(WebView2Url) ? WebView2Url : UrlWebView2Predeterminada;
        public string UrlVisualCX64 => !string.IsNullOrWhiteSpace(VisualCX64Url) ? VisualCX64Url : UrlVisualCX64Predeterminada;
        public string UrlVisualCX86 => !string.IsNullOrWhiteSpace(VisualCX86Url) ? VisualCX86Url : UrlVisualCX86Predeterminada;

        public static Manifiesto Descargar(Configuracion configuracion, string carpetaTemporal)
        {
            // Without ManifiestoUrl, the configured folder is listed once, and that listing
            // resolves both version.json and the package.
            bool modoCarpeta = string.IsNullOrWhiteSpace(configuracion.ManifiestoUrl);
            var archivos = modoCarpeta ? Descargador.ListarCarpetaDrive(configuracion.CarpetaDriveId) : null;
            string destino = Path.Combine(carpetaTemporal, NombreArchivo);
            Descargador.Descargar(modoCarpeta ? UrlDeArchivo(archivos, NombreArchivo) : configuracion.ManifiestoUrl, destino, 0, null, null);

            var manifiesto = Leer(destino);
            // An explicit PaqueteUrl takes precedence. A PaqueteArchivo name is looked up only in
            // folder mode, and a manifest with no usable source for its mode is rejected.
            if (!string.IsNullOrWhiteSpace(manifiesto.PaqueteUrl))
                manifiesto.UrlPaquete = manifiesto.PaqueteUrl;
            else if (modoCarpeta && !string.IsNullOrWhiteSpace(manifiesto.PaqueteArchivo))
                manifiesto.UrlPaquete = UrlDeArchivo(archivos, manifiesto.PaqueteArchivo);
            else
                throw new InstaladorException("El archivo de versiones publicado no indica dónde está el paquete.");

            return manifiesto;
        }

        [ScriptIgnore]
        public string PaqueteLocal { get; private set; }

        /// <summary>
        /// The zip must sit next to a version.json. If PaqueteArchivo is given, it must equal the
        /// zip's file name, ignoring case, and the zip's hash must match the manifest.
        /// </summary>
        public static Manifiesto DesdePaqueteLocal(string zip)
        {
            string carpeta = Path.GetDirectoryName(zip) ?? "";
            string manifiestoLocal = Path.Combine(carpeta, NombreArchivo);
            if (!File.Exists(manifiestoLocal))
                throw new InstaladorException("Falta version.json en la misma carpeta que el paquete. Copiá los dos archivos que genera la publicación.");

            var manifiesto = Leer(manifiestoLocal);
            if (!string.IsNullOrWhiteSpace(manifiesto.PaqueteArchivo)
                && !string.Equals(manifiesto.PaqueteArchivo, Path.GetFileName(zip), StringComparison.OrdinalIgnoreCase))
                throw new InstaladorException("El version.json de esa carpeta corresponde a " + manifiesto.PaqueteArchivo + ", no a " + Path.GetFileName(zip) + ".");

            // The manifest value is trimmed and the comparison ignores case, so a difference only
            // in letter case or surrounding spaces still matches.
            if (!string.Equals(Descargador.CalcularSha256(zip), (manifiesto.PaqueteSha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InstaladorException("El paquete está dañado o no corresponde a su version.json (no coincide su verificación).");

            manifiesto.PaqueteLocal = zip;
            return manifiesto;
        }

        private static Manifiesto Leer(string archivo)
        {
            Manifiesto manifiesto;
            // Any parse error becomes the installer's own exception, with the original kept as the
            // inner exception.
            try { manifiesto = new JavaScriptSerializer().Deserialize<Manifiesto>(File.ReadAllText(archivo)); }
            catch (Exception error) { throw new InstaladorException("El archivo de versiones no es válido.", error); }

            // Only Version and PaqueteSha256 are required here; the package source is settled
            // afterwards by Descargar or DesdePaqueteLocal.
            if (manifiesto == null || string.IsNullOrWhiteSpace(manifiesto.Version) || string.IsNullOrWhiteSpace(manifiesto.PaqueteSha256))
                throw new InstaladorException("El archivo de versiones está incompleto.");

            return manifiesto;
        }

        private static string UrlDeArchivo(List<KeyValuePair<string, string>> archivos, string nombre)
        {
            // Each listing entry pairs a file name with the value that UrlDrive turns into a link.
            // Exactly one case-insensitive name match is accepted; none and duplicates both throw.
            var coincidencias = archivos.Where(a => string.Equals(a.Key, nombre, StringComparison.OrdinalIgnoreCase)).ToList();
            if (coincidencias.Count == 0) throw new InstaladorException("No se encontró " + nombre + " en la carpeta de instaladores.");
            if (coincidencias.Count > 1) throw new InstaladorException("Hay más de un archivo " + nombre + " en la carpeta de instaladores. Debe quedar uno solo.");
            return Descargador.UrlDrive(coincidencias[0].Value);
        }
    }
}
