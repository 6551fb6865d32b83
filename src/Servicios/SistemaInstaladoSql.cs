using System;
using System.Data.SqlClient;
using System.Net.NetworkInformation;

namespace ElteRex.Instalador.Servicios
{
    // Una instancia de SQL Server que figura en la lista de instalados.
    public class InstanciaSql
    {
        public const string Predeterminada = "MSSQLSERVER";

        public string Nombre { get; set; }              // MSSQLSERVER o el nombre de la instancia.
        public string Id { get; set; }                  // MSSQL16.MSSQLSERVER2019, etc. Identifica carpeta y servicio.
        public string Version { get; set; }             // 16.0.4125.1
        public int VersionMayor { get; set; }           // 16 = 2022, 17 = 2025.

        public string Servidor
        {
            // Case-sensitive comparison, so "mssqlserver" is treated as a named instance. A named
            // instance is reached as ".\Name", for example ".\SQLEXPRESS".
            get { return Nombre == Predeterminada ? "." : @".\" + Nombre; }
        }

        public string NombreServicio
        {
            // For a named instance the service is "MSSQL$" plus the name, for example
            // "MSSQL$SQLEXPRESS".
            get { return Nombre == Predeterminada ? "MSSQLSERVER" : "MSSQL$" + Nombre; }
        }

        public string Descripcion
        {
            get
            {
                // Only majors 16 and 17 map to a year. Any other shows as "versión N".
                var anio = VersionMayor == 16 ? "2022" : VersionMayor == 17 ? "2025" : "versión " + VersionMayor;
                var instancia = Nombre == Predeterminada
                    ? "instancia predeterminada"
                    : "instancia " + Nombre;
                return "SQL Server " + anio + " · " + instancia + " (" + Version + ")";
            }
        }
    }

    // Resultado de probar una instancia con una cuenta y una base concretas.
    public class PruebaConexionSql
    {
        public string Error { get; set; }                   // null si conecto.
        public bool PuedeCrearBases { get; set; }           // tiene el rol dbcreator.
        public bool BaseExiste { get; set; }                // la base ya existe y se ve.
    }
}
