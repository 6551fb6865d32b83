/*
 * Sends one JSON request to the license server and returns the reply as a dictionary, turning each
 * WebException into an InstaladorException whose message is meant for the user.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ElteRex.Instalador.Servicios
{
    /// <summary>
    /// Cliente del servidor de licencias: envía y recibe JSON.
    /// </summary>
    public static class ServiciosElteRex
    {
        public const string UrlBase = "https://licencias.example/api/";

        static ServiciosElteRex()
        {
            // The OR keeps the protocols already enabled and adds TLS 1.2 for all requests from
            // this process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <param name="accion">Qué se estaba haciendo, en infinitivo, para el mensaje de error (ej. "registrar la licencia").</param>
        public static Dictionary<string, object> Enviar(string metodo, string ruta, object cuerpo, string accion)
        {
            var json = new JavaScriptSerializer();
            try
            {
                var solicitud = (HttpWebRequest)WebRequest.Create(UrlBase + ruta);
                solicitud.Method = metodo;
                solicitud.Timeout = 60000;
                solicitud.Accept = "application/json";
                // A GET passes null and sends no body, as Actualizaciones.Verificar does.
                if (cuerpo != null)
                {
                    byte[] datos = Encoding.UTF8.GetBytes(json.Serialize(cuerpo));
                    solicitud.ContentType = "application/json; charset=utf-8";
                    solicitud.ContentLength = datos.Length;
                    using (var salida = solicitud.GetRequestStream()) salida.Write(datos, 0, datos.Length);
                }
                // Only WebException is caught, so a reply that is not a JSON object makes
                // Deserialize throw to the caller. AltaLicencia indexes keys directly, so a
                // missing key throws there.
                using (var respuesta = (HttpWebResponse)solicitud.GetResponse())
                using (var lector = new StreamReader(respuesta.GetResponseStream(), Encoding.UTF8))
                    return json.Deserialize<Dictionary<string, object>>(lector.ReadToEnd());
            }
            catch (WebException error)
            {
                // HTTP error statuses arrive with Response set. A connection failure leaves it
                // null, which gives code 0 and the connection message.
                var respuesta = error.Response as HttpWebResponse;
                string cuerpoError = null;
                int codigo = respuesta != null ? (int)respuesta.StatusCode : 0;
                if (respuesta != null)
                    using (respuesta)
                    using (var lector = new StreamReader(respuesta.GetResponseStream(), Encoding.UTF8))
                        cuerpoError = lector.ReadToEnd();
                Bitacora.Escribir("Servicio " + ruta + ": " + (respuesta != null ? codigo + " " : "") + (cuerpoError ?? error.Message));
                if (respuesta == null)
                    throw new InstaladorException("No se pudo conectar con el servidor de licencias. Revisá la conexión a internet y volvé a intentar.", error);
                // 400 y 429 traen el motivo del rechazo; el resto, infraestructura, se cuenta tal cual.
                if ((codigo == 400 || codigo == 429) && !string.IsNullOrWhiteSpace(cuerpoError))
                    throw new InstaladorException(cuerpoError, error);
                // Other statuses, and 400 or 429 with an empty body, get a generic message built
                // from accion with the status code in parentheses, for example (500).
                throw new InstaladorException("El servidor de licencias no pudo " + accion + " (" + codigo
                    + "). Volvé a intentar en unos minutos o contactá a soporte de ElteRex.", error);
            }
        }
    }
}
