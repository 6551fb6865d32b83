using System;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ElteRex.Instalador.Servicios
{
    // Espejo de ElteRex.Dominio.LicenciaLocal del programa.
    // Si se agrega o quita un campo en el programa, sumarlo tambien aca:
    // el instalador lee ese archivo y lo escribe, pero con los campos que conoce.
    public class LicenciaLocal
    {
        public string LicenciaID { get; set; }
        public string TerminalID { get; set; }
        public string ServidorSQL { get; set; }
        public string UsuarioSQL { get; set; }
        public string PasswordSQL { get; set; }
        public string BaseDatosSQL { get; set; }
        public string CantidadPLC { get; set; }
        public string CUIT { get; set; }
        public string EsServidor { get; set; }
        public string Telefono { get; set; }
        public string Solicitante { get; set; }
        public string UbicacionBackup { get; set; }
        public string BDPropia { get; set; }
        public string ConnecionServidor { get; set; }
        public string LicenciaTipo { get; set; }
        public string TipoMensualidad { get; set; }
        public string Importe { get; set; }

        // Se protege con DPAPI: ligado a esta maquina.
        // Quien lea el XML en otro equipo no obtiene la clave.
        public string ClaveInstalacion { get; set; }

        private const string NodoClave = "ClaveInstalacion";

        // La entropia repite la del programa (LicenciaRepositorio): una cadena fija,
        // igual en ambos lados, para que este paquete pueda leer la licencia que el
        // programa escribe. No es un secreto: solo evita descifrar con otra entropia.
        private static readonly byte[] EntropiaClave =
            Encoding.UTF8.GetBytes("ElteRex.ClaveInstalacion");

        private static string Proteger(string clave)
        {
            // A null or empty key is written as an empty element, which Desproteger turns back
            // into null.
            if (string.IsNullOrEmpty(clave)) return "";
            var datos = Encoding.UTF8.GetBytes(clave);
            // LocalMachine scope lets any account on this machine decrypt it, so every user's
            // license file can share the key.
            var cifrado = ProtectedData.Protect(datos, EntropiaClave, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(cifrado);
        }

        // Null si no se puede descifrar: la clave no se conoce.
        private static string Desproteger(string texto)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(texto)) return null;
                var cifrado = Convert.FromBase64String(texto);
                var datos = ProtectedData.Unprotect(cifrado, EntropiaClave, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(datos);
            }
            catch (Exception)
            {
                // Un texto mal formado o cifrado en otra maquina: la clave queda como no grabada.
                return null;
            }
        }

        // Nombre unico por equipo y usuario: un equipo o un usuario de Windows distinto
        // encuentra su propio archivo y nunca se mezcla con el de otro.
        public static string NombreArchivo(UsuarioSesion sesion)
        {
            return "Licencia_" + sesion.Equipo + "_" + sesion.Usuario + ".xml";
        }

        /// <summary>
        /// Guardar writes the fields in this order, and each name must match a property of this
        /// class exactly, since GetProperty looks them up by this string.
        /// </summary>
        private static readonly string[] Campos = new[]
        {
            "LicenciaID", "TerminalID", "ServidorSQL", "UsuarioSQL", "PasswordSQL", "BaseDatosSQL",
            "CantidadPLC", "CUIT", "EsServidor", "Telefono", "Solicitante", "UbicacionBackup",
            "BDPropia", "ConnecionServidor", "LicenciaTipo", "TipoMensualidad", "Importe"
        };

        private static string Codificar(string valor)
        {
            // Stored as Base64 of UTF-16 bytes. For example, "A" becomes "QQA=". A null property
            // is written as empty and read back as "", not null.
            return Convert.ToBase64String(Encoding.Unicode.GetBytes(valor ?? ""));
        }

        private static string Decodificar(string valor)
        {
            // A value that is not valid Base64 becomes "" instead of failing the whole read.
            try { return Encoding.Unicode.GetString(Convert.FromBase64String(valor)); }
            catch (FormatException) { return ""; }
        }

        public void Guardar(string carpeta, UsuarioSesion sesion)
        {
            var tipo = typeof(LicenciaLocal);
            var campos = Campos.Select(c =>
                new XElement(c, Codificar((string)tipo.GetProperty(c).GetValue(this))));

            var xml = new XElement("LicenciaXML",
                new XElement("Licencia",
                    campos,
                    new XElement(NodoClave, Proteger(ClaveInstalacion))));

            // An existing file with the same name is overwritten.
            xml.Save(Path.Combine(carpeta, NombreArchivo(sesion)));
        }

        public static LicenciaLocal Leer(string archivo)
        {
            var licencia = new LicenciaLocal();
            var tipo = typeof(LicenciaLocal);

            // Takes the children of every second-level element. Repeated fields overwrite earlier
            // ones, unknown names are ignored, and fields absent from the file stay null.
            foreach (var campo in XDocument.Load(archivo).Root.Elements().SelectMany(e => e.Elements()))
            {
                if (Campos.Contains(campo.Name.LocalName))
                {
                    tipo.GetProperty(campo.Name.LocalName).SetValue(licencia, Decodificar(campo.Value));
                }
                else if (campo.Name.LocalName == NodoClave)
                {
                    // Null here means the key could not be recovered and must be asked for again.
                    licencia.ClaveInstalacion = Desproteger(campo.Value);
                }
            }

            return licencia;
        }

        // La licencia de este usuario, o, si no existe todavia, la de otro del mismo
        // equipo, para arrancar precargando los datos. Asi un segundo usuario no empieza
        // desde cero, pero su instalacion queda propia.
        public static LicenciaLocal Buscar(string carpeta, UsuarioSesion sesion)
        {
            var propia = Path.Combine(carpeta, NombreArchivo(sesion));
            if (File.Exists(propia)) return Leer(propia);

            // This takes the first license file in GetFiles order, which is not specified. Guardar
            // later writes it under this user's own name.
            string ajena = Directory.Exists(carpeta)
                ? Directory.GetFiles(carpeta, "Licencia_*.xml").FirstOrDefault()
                : null;

            // Null when the folder is missing or holds no license file.
            return ajena != null ? Leer(ajena) : null;
        }

        // La base se actualiza si este equipo es el servidor, si la licencia indica
        // base propia o si el servidor SQL es esta misma maquina.
        public bool DebeActualizarBase()
        {
            // EsServidor matches "True" in any case. BDPropia counts for any non-empty value other
            // than "0".
            return string.Equals(EsServidor, "True", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(BDPropia) && BDPropia != "0")
                || ServidorEsLocal(ServidorSQL);
        }

        // ".", "(local)", localhost, 127.0.0.1 y el nombre de este equipo son la
        // maquina actual; el nombre de otro equipo no lo es.
        public static bool ServidorEsLocal(string servidor)
        {
            // Only the host part is kept. For example, "tcp:srv\SQL,1433" splits to "tcp:srv" and
            // then becomes "srv". A null or empty server counts as local.
            string equipo = (servidor ?? "").Split('\\', ',')[0].Trim();
            if (equipo.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) equipo = equipo.Substring(4);

            return equipo == "." || equipo == "" || equipo.Equals("(local)", StringComparison.OrdinalIgnoreCase)
                || equipo.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || equipo == "127.0.0.1"
                || equipo.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
