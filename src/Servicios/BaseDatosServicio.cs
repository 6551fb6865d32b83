/*
 * Manages one SQL Server database across its whole life: checking that it exists and which version
 * it has, creating or upgrading it from .sql files, backing it up to a .bak and restoring it, and
 * writing the single company row. EjecutarScript is the shared path for Crear and
 * AplicarActualizaciones: it puts the target name in place of the template name, splits the script
 * on GO and stops at the first failing batch. Nothing here opens a transaction, so a failed
 * upgrade leaves the batches that already ran in place; Backup and Restaurar handle that case.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElteRex.Instalador.Servicios
{
    /// <summary>
    /// Values that GuardarEmpresa writes into the Empresa row with EmpresaID 1; only NombreFantasia
    /// may be null.
    /// </summary>
    public class DatosEmpresa
    {
        public string RazonSocial { get; set; }
        public string NombreFantasia { get; set; }
        public long Cuit { get; set; }
        public byte TipoResponsable { get; set; }
        public int LicenciaId { get; set; }
        public int TerminalId { get; set; }
    }

    /// <summary>
    /// Crea, actualiza, respalda y restaura la base de datos del sistema. Los scripts se ejecutan
    /// por lotes separados por GO y el primero que falla corta el proceso.
    /// </summary>
    public class BaseDatosServicio
    {
        /// <summary>
        /// Command timeout in seconds for each GO batch, so the limit applies per batch, not per
        /// script.
        /// </summary>
        private const int TiempoScriptSegundos = 600;
        /// <summary>
        /// One hour in seconds, used for BACKUP, RESTORE and both ALTER DATABASE commands.
        /// </summary>
        private const int TiempoBackupSegundos = 3600;

        /// <summary>Nombre de la base en los scripts; se reemplaza por el de la base destino.</summary>
        private const string NombrePlantilla = "Prueba";

        /// <summary>
        /// Server connection string with no initial catalog. It is used where the target database
        /// may not exist yet or is being replaced, as in Existe, the scripts, Backup and Restaurar.
        /// </summary>
        private readonly string _conexionServidor;
        private readonly string _nombreBase;

        public BaseDatosServicio(string conexionServidor, string nombreBase)
        {
            _conexionServidor = conexionServidor;
            _nombreBase = nombreBase;
        }

        /// <summary>
        /// Builds a SQL authentication connection string with a 15-second connect timeout and no
        /// database, which suits the constructor's first argument.
        /// </summary>
        public static string ArmarConexion(string servidor, string usuario, string password)
        {
            return new SqlConnectionStringBuilder
            {
                DataSource = servidor,
                UserID = usuario,
                Password = password,
                ConnectTimeout = 15
            }.ConnectionString;
        }

        /// <summary>
        /// Same server and credentials with the target database as the initial catalog, for
        /// commands that run inside it.
        /// </summary>
        private string ConexionBase => new SqlConnectionStringBuilder(_conexionServidor)
        {
            InitialCatalog = _nombreBase
        }.ConnectionString;

        /// <summary>
        /// BACKUP, RESTORE and ALTER DATABASE cannot take the database name as a parameter, so the
        /// name is bracket-quoted with each ] doubled: a]b becomes [a]]b].
        /// </summary>
        private string NombreEntreCorchetes => "[" + _nombreBase.Replace("]", "]]") + "]";

        public bool Existe()
        {
            using (var con = new SqlConnection(_conexionServidor))
            using (var cmd = new SqlCommand("SELECT DB_ID(@nombre)", con))
            {
                cmd.Parameters.AddWithValue("@nombre", _nombreBase);
                con.Open();
                // DB_ID yields NULL for an unknown name, and ExecuteScalar returns that NULL as
                // DBNull.Value, so both null and DBNull.Value mean the database is absent.
                object id = cmd.ExecuteScalar();
                return id != null && id != DBNull.Value;
            }
        }

        public long Version()
        {
            // Reads the schema number through the GetDB_Version stored procedure;
            // ScriptsPendientes compares the files against this number.
            using (var con = new SqlConnection(ConexionBase))
            using (var cmd = new SqlCommand("GetDB_Version", con) { CommandType = CommandType.StoredProcedure })
            {
                con.Open();
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>Base nueva desde cero: la base, su estructura y los datos iniciales.</summary>
        public void Crear(string carpetaScripts, IProgreso progreso)
        {
            // The order matters: the database first, then its structure, then its initial rows. A
            // failure in any script throws and the later scripts do not run.
            foreach (string script in new[] { "BaseDatos.sql", "Estructura.sql", "DatosIniciales.sql" })
            {
                if (progreso != null) progreso.Estado("Creando base de datos: " + script);
                EjecutarScript(Path.Combine(carpetaScripts, script));
            }
        }

        /// <summary>Scripts de actualización posteriores a la versión actual, ordenados por versión.</summary>
        public static List<KeyValuePair<long, string>> ScriptsPendientes(string carpetaScripts, long versionActual)
        {
            // Files are named <number>update.sql, and the number left after the suffix is removed
            // is the version. If that prefix is not a plain number, Convert.ToInt64 throws.
            // Example: current version 5 with 4, 6 and 7 on disk returns 6 and then 7.
            return Directory.GetFiles(carpetaScripts, "*update.sql")
                .Select(archivo => new KeyValuePair<long, string>(
                    Convert.ToInt64(Path.GetFileName(archivo).Replace("update.sql", "")), archivo))
                .Where(s => s.Key > versionActual)
                .OrderBy(s => s.Key)
                .ToList();
        }

        /// <summary>Aplica en orden cada script pendiente y devuelve cuántos se aplicaron.</summary>
        public int AplicarActualizaciones(string carpetaScripts, IProgreso progreso)
        {
            // The version is read once, before any script runs, so a script's own change to the
            // stored version does not alter the list. The count returned equals the number of
            // scripts run, because any failure throws first.
            var pendientes = ScriptsPendientes(carpetaScripts, Version());
            foreach (var pendiente in pendientes)
            {
                if (progreso != null) progreso.Estado("Actualizando base de datos: versión " + pendiente.Key);
                EjecutarScript(pendiente.Value);
            }
            return pendientes.Count;
        }

        private void EjecutarScript(string archivo)
        {
            string nombre = Path.GetFileName(archivo);
            // Scripts name the database as NombrePlantilla does, and every occurrence of that text
            // is replaced with the target name.
            string texto = File.ReadAllText(archivo).Replace(NombrePlantilla, _nombreBase);
            Bitacora.Escribir("Script " + nombre);
            using (var con = new SqlConnection(_conexionServidor))
            {
                con.Open();
                // With Multiline, ^ and $ match at each line, so only a line holding GO alone, in
                // any case and with surrounding spaces, separates batches. GO is not T-SQL, so it
                // is never sent to the server.
                foreach (string lote in Regex.Split(texto, @"^\s*GO\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                {
                    // Blank pieces, such as the one after a final GO, are skipped.
                    if (lote.Trim() == "") continue;
                    try
                    {
                        var cmd = new SqlCommand(lote, con);
                        cmd.CommandTimeout = TiempoScriptSegundos;
                        using (cmd) cmd.ExecuteNonQuery();
                    }
                    catch (SqlException error)
                    {
                        // The log gets at most the first 400 characters of the failing batch; the
                        // user message carries only the script name and the SQL error.
                        string sentencia = lote.Trim();
                        Bitacora.Escribir("Falló " + nombre + ": " + error.Message + Environment.NewLine
                            + sentencia.Substring(0, Math.Min(400, sentencia.Length)));
                        throw new InstaladorException("Falló la actualización de la base (" + nombre + "): " + error.Message, error);
                    }
                }
            }
        }

        /// <summary>Antes de actualizar: un .bak restaurable queda en el servidor.</summary>
        public string Backup()
        {
            // The timestamp, down to the second, keeps successive backup names distinct; WITH INIT
            // overwrites any file with the same name.
            string respaldo = _nombreBase + "_preactualizacion_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak";
            using (var con = new SqlConnection(_conexionServidor))
            {
                var cmd = new SqlCommand("BACKUP DATABASE " + NombreEntreCorchetes + " TO DISK = @archivo WITH INIT", con);
                cmd.CommandTimeout = TiempoBackupSegundos;
                using (cmd)
                {
                    cmd.Parameters.AddWithValue("@archivo", respaldo);   // el servicio de SQL Server lo resuelve en su carpeta Backup
                    con.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            Bitacora.Escribir("Backup generado: " + respaldo);
            return respaldo;
        }

        /// <summary>Vuelve la base al .bak recién generado si una actualización quedó a mitad.</summary>
        public void Restaurar(string archivo)
        {
            using (var con = new SqlConnection(_conexionServidor))
            {
                con.Open();
                // SINGLE_USER WITH ROLLBACK IMMEDIATE ends other sessions so that RESTORE can
                // replace the database.
                var cmd = new SqlCommand("ALTER DATABASE " + NombreEntreCorchetes + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE", con);
                cmd.CommandTimeout = TiempoBackupSegundos;
                using (cmd) cmd.ExecuteNonQuery();
                try
                {
                    var restore = new SqlCommand("RESTORE DATABASE " + NombreEntreCorchetes + " FROM DISK = @archivo WITH REPLACE", con);
                    restore.CommandTimeout = TiempoBackupSegundos;
                    using (restore)
                    {
                        restore.Parameters.AddWithValue("@archivo", archivo);
                        restore.ExecuteNonQuery();
                    }
                }
                finally
                {
                    // Runs even when RESTORE throws, so the database does not stay in single-user
                    // mode.
                    var modo = new SqlCommand("ALTER DATABASE " + NombreEntreCorchetes + " SET MULTI_USER", con);
                    modo.CommandTimeout = TiempoBackupSegundos;
                    using (modo) modo.ExecuteNonQuery();
                }
            }
        }

        public void GuardarEmpresa(DatosEmpresa datos)
        {
            // Keeps exactly one company row, with EmpresaID 1: it is updated if present and
            // inserted otherwise. BDDesentralizada is always written as 0.
            using (var con = new SqlConnection(ConexionBase))
            using (var cmd = new SqlCommand(@"
IF EXISTS (SELECT 1 FROM Empresa WHERE EmpresaID = 1)
    UPDATE Empresa SET RazonSocial = @razon, NombreFantasia = @fantasia, CUIT = @cuit, TipoResponsable = @tipo,
                       BDDesentralizada = 0, LicenciaID = @licencia, TerminalID = @terminal
    WHERE EmpresaID = 1
ELSE
    INSERT Empresa (EmpresaID, RazonSocial, NombreFantasia, CUIT, TipoResponsable, BDDesentralizada, LicenciaID, TerminalID)
    VALUES (1, @razon, @fantasia, @cuit, @tipo, 0, @licencia, @terminal)", con))
            {
                cmd.Parameters.AddWithValue("@razon", datos.RazonSocial);
                // A parameter added with a null value counts as not supplied, so a missing trade
                // name is sent as DBNull.
                cmd.Parameters.AddWithValue("@fantasia", (object)datos.NombreFantasia ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@cuit", datos.Cuit);
                cmd.Parameters.AddWithValue("@tipo", datos.TipoResponsable);
                cmd.Parameters.AddWithValue("@licencia", datos.LicenciaId);
                cmd.Parameters.AddWithValue("@terminal", datos.TerminalId);

                con.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
