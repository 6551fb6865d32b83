/*
 * Installs and prepares a dedicated SQL Server Express named instance, and lists the other SQL
 * Server instances already on the machine. Instalar chains three external processes: a small
 * downloader fetches the Core media, the self-extracting package is unpacked, and its SETUP.EXE
 * installs only the engine with SQL authentication and the fixed sa password. Separately,
 * EsperarDisponible retries until the instance accepts the sa login, DarPermisosCarpetaDatos gives
 * the service account full control of a data folder, and ConfigurarFirewall adds inbound rules
 * limited to the local subnet. Instance ids, service accounts and binary paths all come from the
 * 64-bit HKLM registry view.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace ElteRex.Instalador.Servicios
{
    public static class SqlExpress
    {
        // El instalador siempre deja esta instancia.
        // Si otro programa ya tiene la misma instancia no se puede reutilizar: habría
        // que conocer su clave de sa.
        public const string Instancia = "ELTEREX";
        public const string UsuarioSa = "sa";
        public const string PasswordSa = "<SA_PASSWORD>";
        const string Intercalacion = "Modern_Spanish_CI_AS";

        /// <summary>
        /// A named instance's service is MSSQL$ followed by the instance name, so here
        /// MSSQL$ELTEREX; EsperarDisponible uses it, and DarPermisosCarpetaDatos uses it when no
        /// service is given.
        /// </summary>
        static string NombreServicio => "MSSQL$" + Instancia;
        /// <summary>
        /// The dot means the local machine, so this becomes .\ELTEREX, the server name used for the
        /// sa connection.
        /// </summary>
        public static string ServidorLocal => ".\\" + Instancia;

        /// <summary>
        /// Fixed rule names let ConfigurarFirewall delete earlier copies before adding the rules
        /// again, so repeated runs do not pile up duplicate rules.
        /// </summary>
        const string ReglaMotor = "ElteRex SQL Server";
        const string ReglaBrowser = "ElteRex SQL Browser";

        // ERROR_SUCCESS_REBOOT_REQUIRED: SQL Server quedó instalado, pero necesita reiniciar.
        const int CodigoReinicioRequerido = 3010;

        // Tamaño aproximado de los medios que baja el asistente de SQL Server con
        // MediaType=Core.
        const long TamanoAproximadoMedios = 748683264L;

        /// <summary>
        /// Forces the 64-bit registry view so the SQL Server keys come from the native hive even
        /// when the process runs as 32-bit.
        /// </summary>
        static RegistryKey Hklm() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        /// <summary>
        /// Reads the instance id that SQL Server records under Instance Names\SQL for the instance
        /// name; it returns null when the key or the value is missing, which InstanciaExiste reads
        /// as not installed.
        /// </summary>
        static string IdInstancia()
        {
            using var instancias = Hklm().OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
            return instancias?.GetValue(Instancia) as string;
        }

        public static bool InstanciaExiste() => IdInstancia() != null;

        // Las otras instancias de SQL Server ya instaladas, desde la versión mínima pedida.
        // La instancia propia no se considera.
        public static List<InstanciaSql> InstanciasExistentes(int versionMinima = 16)
        {
            var lista = new List<InstanciaSql>();
            try
            {
                using var raiz = Hklm();
                using var instancias = raiz.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                if (instancias == null) return lista;

                foreach (var nombre in instancias.GetValueNames())
                {
                    if (string.Equals(nombre, Instancia, StringComparison.OrdinalIgnoreCase)) continue;
                    // Values that are not non-empty strings are skipped; the id is what locates
                    // the instance's own Setup key below.
                    if (instancias.GetValue(nombre) is not string id || string.IsNullOrEmpty(id)) continue;

                    string version;
                    using (var setup = raiz.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + id + @"\Setup"))
                        version = (setup?.GetValue("PatchLevel") ?? setup?.GetValue("Version")) as string;
                    if (string.IsNullOrEmpty(version)) continue;
                    // With versionMinima 16, a version of 15.0.2000.5 gives mayor 15 and is
                    // dropped, while 16.0.1000.6 is kept; an unparsable first part is dropped too.
                    if (!int.TryParse(version.Split('.')[0], out var mayor) || mayor < versionMinima) continue;

                    lista.Add(new InstanciaSql { Nombre = nombre, Id = id, Version = version, VersionMayor = mayor });
                }
            }
            catch (Exception ex) { Bitacora.Escribir("Búsqueda de instancias SQL: " + ex.Message); }
            // The default instance MSSQLSERVER comes first, the rest follow by name; after a
            // registry error the instances read before it are still returned, because the catch
            // only logs.
            return lista.OrderBy(i => i.Nombre == "MSSQLSERVER" ? 0 : 1).ThenBy(i => i.Nombre).ToList();
        }

        /// <summary>
        /// Checks whether the credentials can log in and create databases, and whether nombreBase
        /// already exists. SQL errors come back in Error instead of being thrown, while any other
        /// exception propagates.
        /// </summary>
        public static PruebaConexionSql ProbarConexion(string servidor, string usuario, string password, string nombreBase, string servicio)
        {
            // A stopped service is started and given up to 30 seconds to run. If it cannot be
            // started this is only logged, so the connection attempt still runs and reports its
            // own error.
            if (servicio != null)
            {
                try
                {
                    using var sc = new ServiceController(servicio);
                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    }
                }
                catch (Exception ex) { Bitacora.Escribir($"Servicio {servicio}: {ex.Message}"); }
            }

            try
            {
                using var conexion = new SqlConnection(BaseDatosServicio.ArmarConexion(servidor, usuario, password));
                // One round trip reads both server roles and the database id; IS_SRVROLEMEMBER
                // returns 1 for a member, and DB_ID returns NULL when no database has that name.
                using var comando = new SqlCommand(
                    "SELECT IS_SRVROLEMEMBER('sysadmin'), IS_SRVROLEMEMBER('dbcreator'), DB_ID(@nombre)", conexion);
                comando.Parameters.AddWithValue("@nombre", nombreBase);
                conexion.Open();
                using var lector = comando.ExecuteReader();
                // A role counts only when its column is exactly 1; NULL and 0 both mean no.
                bool Rol(int i) => lector[i] != DBNull.Value && Convert.ToInt32(lector[i]) == 1;
                lector.Read();
                // Membership in either sysadmin or dbcreator is enough for PuedeCrearBases.
                return new PruebaConexionSql { PuedeCrearBases = Rol(0) || Rol(1), BaseExiste = lector[2] != DBNull.Value };
            }
            catch (SqlException ex)
            {
                Bitacora.Escribir($"Prueba de conexión a {servidor}: {ex.Number} {ex.Message}");
                // The code treats 18456 as a rejected login and answers with a message that also
                // mentions mixed-mode authentication; any other SQL error returns the server's own
                // text.
                if (ex.Number == 18456)
                {
                    return new PruebaConexionSql
                    {
                        Error = "SQL Server rechazó el usuario o la contraseña. Revisalos y verificá que el servidor acepte autenticación de SQL Server (modo mixto)."
                    };
                }
                return new PruebaConexionSql { Error = "No se pudo conectar con " + servidor + ": " + ex.Message };
            }
        }

        /// <summary>
        /// Downloads, unpacks and installs SQL Server Express as the ELTEREX instance under
        /// temporal\sql and reports through progreso. It returns true when setup finished but asks
        /// for a restart and false on a plain success. Any failure throws InstaladorException, and
        /// the sql folder is removed after a failed download, a failed extraction, or once setup
        /// has run.
        /// </summary>
        public static bool Instalar(string url, string temporal, IProgreso progreso)
        {
            if (!Environment.Is64BitOperatingSystem)
                throw new InstaladorException("SQL Server Express requiere Windows de 64 bits.", null);

            var carpeta = Path.Combine(temporal, "sql");
            var medios = Path.Combine(carpeta, "medios");
            var extraido = Path.Combine(carpeta, "extraido");

            // Only medios is created here; extraido is the target given to the self-extractor's /X
            // option.
            Directory.CreateDirectory(medios);

            // One stopwatch spans every stage, so each progress line shows the total elapsed time.
            var reloj = Stopwatch.StartNew();

            // 1) El archivo pequeño que baja el asistente real de Microsoft.
            progreso.Estado("Descargando SQL Server Express...");
            var asistente = Path.Combine(carpeta, "SQL-SSEI-Expr.exe");
            Descargador.Descargar(url, asistente, 0, null, progreso);

            // 2) Que ese asistente baje SQL Server completo en silencio.
            progreso.Estado("Descargando los archivos de SQL Server (puede demorar varios minutos)...");
            progreso.Porcentaje(0);

            // The callback ignores the elapsed value it receives and measures the media folder
            // again each time it runs.
            var codigo = Procesos.Ejecutar(asistente,
                $"/ACTION=Download /MEDIAPATH=\"{medios}\" /MEDIATYPE=Core /LANGUAGE=en-US /QUIET", 60,
                ProcessWindowStyle.Minimized,
                transcurrido =>
                {
                    var descargado = TamanoCarpeta(medios);
                    // TamanoAproximadoMedios / 1048576 is 714 MB; the "of about" part shows only
                    // while the download is below that size.
                    var faltan = descargado < TamanoAproximadoMedios ? $" de unos {TamanoAproximadoMedios / 1048576} MB" : "";
                    progreso.Avance($"Descargando los archivos de SQL Server: {descargado / 1048576} MB{faltan} ({Minutos(reloj.Elapsed)} en total)");

                    // El porcentaje se calcula con lo que lleva bajado.
                    progreso.Porcentaje(Math.Min(99, descargado * 100.0 / TamanoAproximadoMedios));
                });

            // The Core media holds a SQLEXPR*.exe package somewhere below medios. The first match
            // is used, and if there is none the stage fails even with exit code 0.
            var archivo = Directory.GetFiles(medios, "SQLEXPR*.exe", SearchOption.AllDirectories).FirstOrDefault();

            if (codigo != 0 || archivo == null)
            {
                // No dejar la carpeta llena de un intento que no va a servir.
                try { Directory.Delete(carpeta, true); } catch { }
                throw new InstaladorException(MotivoFalla("descargar los archivos de SQL Server", codigo), null);
            }

            // 3) El archivo descargado es un autoextraíble: se descomprime, no se instala todavía.
            progreso.Estado("Preparando SQL Server...");
            // Null switches progress to indeterminate, since extraction has no size to measure
            // against.
            progreso.Porcentaje(null);
            // /Q extracts silently and /X sets the target folder; success needs exit code 0 and
            // SETUP.EXE present there.
            codigo = Procesos.Ejecutar(archivo, $"/Q /X:\"{extraido}\"", 15,
                ProcessWindowStyle.Minimized,
                transcurrido => progreso.Avance($"Preparando SQL Server ({Minutos(reloj.Elapsed)} en total)..."));
            var setup = Path.Combine(extraido, "SETUP.EXE");

            if (codigo != 0 || !File.Exists(setup))
            {
                try { Directory.Delete(carpeta, true); } catch { }
                throw new InstaladorException(MotivoFalla("descomprimir el instalador de SQL Server", codigo), null);
            }

            // 4) La instalación en sí.
            // /FEATURES=SQLENGINE y nada más: el aplicativo solo necesita el motor.
            progreso.Estado("Instalando SQL Server (suele tardar entre 5 y 10 minutos)...");
            // The local Administrators group is found from its well-known SID, so its name matches
            // the Windows display language, and is passed as the sysadmin accounts.
            var administradores = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
                .Translate(typeof(NTAccount)).Value;

            // Mixed-mode security with the fixed sa password, TCP on and named pipes off, and
            // automatic start for both the engine and SQL Browser, which the UDP 1434 firewall
            // rule serves.
            var parametros =
                "/Q /ACTION=Install /IACCEPTSQLSERVERLICENSETERMS /ENU /UPDATEENABLED=0 " +
                $"/FEATURES=SQLENGINE /INSTANCENAME={Instancia} /SQLCOLLATION={Intercalacion} " +
                $"/SECURITYMODE=SQL /SAPWD=\"{PasswordSa}\" /SQLSYSADMINACCOUNTS=\"{administradores}\" " +
                "/TCPENABLED=1 /NPENABLED=0 /BROWSERSVCSTARTUPTYPE=Automatic /SQLSVCSTARTUPTYPE=Automatic";

            codigo = Procesos.Ejecutar(setup, parametros, 60, ProcessWindowStyle.Minimized,
                transcurrido => progreso.Avance($"Instalando SQL Server, suele tardar entre 5 y 10 minutos ({Minutos(reloj.Elapsed)} en total)..."));

            // The temporary folder is removed whatever setup returned, and errors such as locked
            // files are ignored.
            try { Directory.Delete(carpeta, true); } catch { }

            switch (codigo)
            {
                case 0:
                case CodigoReinicioRequerido:
                    // Both 0 and 3010 count as installed; only 3010 returns true, telling the
                    // caller a restart is pending.
                    return codigo == CodigoReinicioRequerido;
                default:
                    throw new InstaladorException($"SQL Server no se pudo instalar (código {codigo}). El detalle está en Summary.txt, dentro de Microsoft SQL Server\\...\\Setup Bootstrap\\Log.", null);
            }
        }

        // Lo que hay bajado hasta ahora, archivo por archivo: el asistente baja varios.
        static long TamanoCarpeta(string carpeta)
        {
            // Sums the size of every file below carpeta, subfolders included. ReadWrite and Delete
            // sharing allows opening files the downloader still holds, and a missing folder or
            // unreadable files just add nothing, so the result can be 0.
            long total = 0;
            try
            {
                // Tolerante: si un archivo que todavía se está bajando no se puede abrir,
                // se toma el tamaño que informa el sistema de archivos.
                foreach (var archivo in Directory.EnumerateFiles(carpeta, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        using var flujo = new FileStream(archivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        total += flujo.Length;
                    }
                    catch (Exception) { try { total += new FileInfo(archivo).Length; } catch (Exception) { } }
                }
            }
            catch (Exception) { }
            return total;
        }

        /// <summary>
        /// For example, 125 seconds gives 2:05 min; TotalMinutes is truncated and hours keep
        /// counting as minutes, so 75 minutes shows as 75:00 min.
        /// </summary>
        static string Minutos(TimeSpan t) => $"{(int)t.TotalMinutes}:{t.Seconds:00} min";

        static string MotivoFalla(string tarea, int codigo)
        {
            // A window closed by the user gets its own message; any other code points to the
            // internet connection.
            if (codigo == Procesos.CodigoVentanaCerrada)
                return $"Se cerró la ventana de SQL Server antes de terminar y no se pudo {tarea}. Volvé a ejecutar el instalador y dejá que termine solo.";
            return $"No se pudo {tarea} (código {codigo}). Revisá la conexión a internet y volvé a ejecutar el instalador.";
        }

        // Recién instalado, el servicio a veces todavía no está arrancando cuando el resto
        // del instalador necesita conectarse.
        public static void EsperarDisponible()
        {
            // A stopped service is started but not waited on; the retry loop below covers the
            // start-up time.
            try
            {
                using var sc = new ServiceController(NombreServicio);
                if (sc.Status == ServiceControllerStatus.Stopped) sc.Start();
            }
            catch (Exception ex) { Bitacora.Escribir("Servicio SQL: " + ex.Message); }

            var cadena = BaseDatosServicio.ArmarConexion(ServidorLocal, UsuarioSa, PasswordSa);
            Exception ultima = null;
            // Up to 20 attempts with 3 seconds after each failed one, plus connection timeouts,
            // before giving up with the last SQL error as the inner exception; non-SQL exceptions
            // propagate at once.
            for (int intento = 0; intento < 20; intento++)
            {
                try
                {
                    using var conexion = new SqlConnection(cadena);
                    conexion.Open();
                    return;
                }
                catch (SqlException ex)
                {
                    ultima = ex;
                    // 18456: el motor ya estaba y responde, pero no con la contraseña esperada.
                    if (ex.Number == 18456)
                        throw new InstaladorException($"La instancia {Instancia} ya existe en esta PC, pero no acepta la contraseña de {UsuarioSa} esperada.", ex);
                    Thread.Sleep(3000);
                }
            }
            throw new InstaladorException("SQL Server se instaló, pero no responde.", ultima);
        }

        // SQL Server solo puede crear y ampliar las bases si la cuenta del servicio tiene control total.
        public static void DarPermisosCarpetaDatos(string carpeta, string servicio = null)
        {
            // The folder is created first so the permission can be applied to a path that did not
            // exist yet.
            Directory.CreateDirectory(carpeta);

            string cuenta;
            // The service key's ObjectName value is the account the service runs as; servicio
            // targets another instance's service, and otherwise the ELTEREX service is used.
            using (var clave = Hklm().OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + (servicio ?? NombreServicio)))
                cuenta = clave?.GetValue("ObjectName") as string;

            if (string.IsNullOrEmpty(cuenta))
                throw new InstaladorException("No se encontró el servicio de SQL Server.", null);

            SistemaWindows.AgregarPermiso(carpeta, new NTAccount(cuenta), FileSystemRights.FullControl);
        }

        // Reglas del firewall para que las PCs de la red del local puedan usarlo;
        // remoteip=LocalSubnet lo deja limitado a los equipos de la misma subred.
        public static void ConfigurarFirewall(string idInstancia = null)
        {
            string binarios;
            // SQLBinRoot in the instance's Setup key is the folder holding sqlservr.exe, which the
            // engine rule allows by program path instead of by port.
            using (var clave = Hklm().OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + (idInstancia ?? IdInstancia()) + @"\Setup"))
                binarios = clave?.GetValue("SQLBinRoot") as string;

            if (string.IsNullOrEmpty(binarios))
                throw new InstaladorException("No se encontró la carpeta de SQL Server.", null);

            var netsh = Path.Combine(Environment.SystemDirectory, "netsh.exe");

            // Se borran antes de volver a crearlas.
            foreach (var regla in new[] { ReglaMotor, ReglaBrowser })
                Procesos.Ejecutar(netsh, $"advfirewall firewall delete rule name=\"{regla}\"");

            // Exit codes of the deletes are ignored, since the rules may not exist yet; only the
            // two adds are checked, and their failure is only logged, not thrown.
            var motor = Procesos.Ejecutar(netsh,
                $"advfirewall firewall add rule name=\"{ReglaMotor}\" dir=in action=allow enable=yes profile=any remoteip=LocalSubnet program=\"{Path.Combine(binarios, "sqlservr.exe")}\"");
            // UDP 1434 is the SQL Browser port, which lets clients resolve the named instance's
            // connection port.
            var browser = Procesos.Ejecutar(netsh,
                $"advfirewall firewall add rule name=\"{ReglaBrowser}\" dir=in action=allow enable=yes profile=any remoteip=LocalSubnet protocol=UDP localport=1434");

            if (motor != 0 || browser != 0)
                Bitacora.Escribir("No se pudieron crear todas las reglas de firewall.");
        }
    }
}
