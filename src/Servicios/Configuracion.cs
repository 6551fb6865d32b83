/*
 * Reads the embedded JSON resource into the two release-source settings, and rejects a build whose
 * resource is missing or names neither source.
 */
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;

namespace ElteRex.Instalador.Servicios
{
    /// <summary>
    /// Origen de las versiones publicadas, leído del recurso incrustado configuracion.local.json.
    /// </summary>
    public class Configuracion
    {
        public string CarpetaDriveId { get; set; }
        public string ManifiestoUrl { get; set; }

        public static Configuracion Cargar()
        {
            // The resource name must match exactly; GetManifestResourceStream returns null when it
            // does not.
            using (var recurso = Assembly.GetExecutingAssembly().GetManifestResourceStream("configuracion.local.json"))
            {
                if (recurso == null) throw new InstaladorException("Este instalador se compiló sin configuración. Falta configuracion.local.json.");
                using (var lector = new StreamReader(recurso))
                {
                    var cfg = new JavaScriptSerializer().Deserialize<Configuracion>(lector.ReadToEnd());
                    // At least one source is required. Manifiesto.Descargar uses ManifiestoUrl
                    // when it is set and otherwise lists the folder named by CarpetaDriveId.
                    if (string.IsNullOrWhiteSpace(cfg.CarpetaDriveId) && string.IsNullOrWhiteSpace(cfg.ManifiestoUrl))
                        throw new InstaladorException("La configuración no indica de dónde descargar las versiones.");
                    return cfg;
                }
            }
        }
    }
}
