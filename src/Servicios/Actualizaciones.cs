using System;
using System.Globalization;

namespace ElteRex.Instalador.Servicios
{
    /// <summary>
    /// La licencia cubre las versiones publicadas hasta una fecha, y lo que se instale depende de esa fecha.
    /// Todo lo que no se pueda consultar deja instalar, para avisar del problema y no trancar negocios.
    /// </summary>
    public static class Actualizaciones
    {
        public const string Contacto = "ElteRex (555-0100)";

        /// <summary>Fecha de una versión. La versión arranca con ella (2026.08.24-1).</summary>
        public static DateTime? FechaDeVersion(string version)
        {
            // Substring(0, 10) would throw on shorter text. Anything not starting with a
            // yyyy.MM.dd date returns null. For example, "2026.08.24-1" gives 24/08/2026.
            if (string.IsNullOrWhiteSpace(version) || version.Length < 10) return null;
            DateTime fecha;
            return DateTime.TryParseExact(version.Substring(0, 10), "yyyy.MM.dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha) ? (DateTime?)fecha : null;
        }

        /// <summary>Consulta el servidor de licencias. Si lo que se va a instalar es posterior
        /// a lo que la licencia cubre, frena con el motivo y no vuelve.</summary>
        public static void Verificar(string licenciaId, string cuit, string version)
        {
            DateTime? fecha = FechaDeVersion(version);
            int id;
            long cuitNumero;
            // Input that can't be read is logged and the install goes on without asking the
            // server. The CUIT keeps only its digits first, so "20-12345678-6" becomes
            // 20123456786.
            if (fecha == null || !int.TryParse(licenciaId, out id) || !long.TryParse(Cuit.Normalizar(cuit), out cuitNumero))
            {
                Bitacora.Escribir("Actualizaciones: no se controló (versión " + version + ", licencia " + licenciaId + ")");
                return;
            }

            object hasta;
            try
            {
                var respuesta = ServiciosElteRex.Enviar("GET",
                    "central/alta/actualizaciones?licencia=" + id + "&cuit=" + cuitNumero,
                    null, "consultar las actualizaciones");
                // A null response or a missing "hasta" leaves the value null, and the check below
                // treats that as having no limit.
                hasta = respuesta == null ? null : (respuesta.ContainsKey("hasta") ? respuesta["hasta"] : null);
            }
            catch (InstaladorException error)
            {
                // Sin respuesta: instalar no se frena, pero queda asentado por qué.
                Bitacora.Escribir("Actualizaciones: no se pudo consultar, " + error.Message);
                return;
            }

            DateTime inclusivo;
            if (!(hasta is string) || !DateTime.TryParseExact((string)hasta, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out inclusivo))
                return;                       // sin fecha límite
            // Only the date part is compared, and the limit is inclusive: a version dated the same
            // day as "hasta" installs.
            if (fecha.Value.Date <= inclusivo)
                return;

            // Throwing is the only path here that stops the install.
            throw new InstaladorException("Tu licencia incluye las actualizaciones publicadas hasta el "
                + inclusivo.ToString("dd/MM/yyyy") + ", y esta versión es del "
                + fecha.Value.ToString("dd/MM/yyyy")
                + ".\n\nNo se modificó nada: BelvatecLite sigue funcionando con la versión que tenías."
                + "\nPara actualizar, contactá a " + Contacto + ".");
        }
    }
}
