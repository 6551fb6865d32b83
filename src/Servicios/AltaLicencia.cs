using System;

namespace ElteRex.Instalador.Servicios
{
    /// <summary>
    /// Datos que el cliente carga en el asistente (CUIT, razón social, teléfono) más los que el
    /// instalador recoge sobre la máquina.
    /// </summary>
    public class SolicitudAlta
    {
        public long Cuit { get; set; }
        public string RazonSocial { get; set; }
        public string Telefono { get; set; }
        public string Equipo { get; set; }
        public string UsuarioWindows { get; set; }
        public bool EsServidor { get; set; }
        /// <summary>Clave que este mismo equipo usa hoy para hablar con la central. Vacía en una instalación nueva.</summary>
        public string ClaveActual { get; set; }
    }

    /// <summary>Lo que la central asigna o confirma en el alta.</summary>
    public class ResultadoAlta
    {
        public int LicenciaId { get; set; }
        public int TerminalId { get; set; }
        public string RazonSocial { get; set; }
        public string NombreFantasia { get; set; }
        public byte CantidadPlc { get; set; }
        public byte LicenciaTipo { get; set; }
        public byte TipoMensualidad { get; set; }
        public string Clave { get; set; }
        /// <summary>Verdadero cuando alcanza para instalar pero quedan datos pendientes de cargar más adelante.</summary>
        public bool Pendiente { get; set; }
    }

    /// <summary>
    /// Registers this machine with the central. Network and HTTP failures come as
    /// InstaladorException from Enviar.
    /// </summary>
    public static class AltaLicencia
    {
        public static ResultadoAlta Solicitar(SolicitudAlta solicitud)
        {
            var respuesta = ServiciosElteRex.Enviar("POST", "central/alta/solicitar", new
            {
                cuit = solicitud.Cuit,
                razonSocial = solicitud.RazonSocial,
                telefono = solicitud.Telefono,
                equipo = solicitud.Equipo,
                usuarioWindows = solicitud.UsuarioWindows,
                esServidor = solicitud.EsServidor,
                claveActual = solicitud.ClaveActual
            }, "registrar la licencia");

            // Enviar returns null when the server body is the JSON literal null.
            if (respuesta == null) throw new InstaladorException("El servidor de licencias no devolvió datos.");

            // The indexer throws KeyNotFoundException if any key is absent, so the server must
            // send every field, even as null. A null licenciaID or terminalID becomes 0. Byte
            // fields throw OverflowException above 255. Pendiente stays false unless the JSON
            // value is the boolean true.
            return new ResultadoAlta
            {
                LicenciaId = Convert.ToInt32(respuesta["licenciaID"]),
                TerminalId = Convert.ToInt32(respuesta["terminalID"]),
                RazonSocial = respuesta["razonSocial"] as string,
                NombreFantasia = respuesta["nombreFantasia"] as string,
                CantidadPlc = respuesta["cantidadPLC"] == null ? (byte)0 : Convert.ToByte(respuesta["cantidadPLC"]),
                LicenciaTipo = respuesta["licenciaTipo"] == null ? (byte)0 : Convert.ToByte(respuesta["licenciaTipo"]),
                TipoMensualidad = respuesta["tipoMensualidad"] == null ? (byte)0 : Convert.ToByte(respuesta["tipoMensualidad"]),
                Clave = respuesta["clave"] as string,
                Pendiente = respuesta["pendiente"] is bool && (bool)respuesta["pendiente"]
            };
        }
    }
}
