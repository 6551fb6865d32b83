/*
 * Installs the program for the first time or updates an existing installation. It coordinates the
 * package, the license, SQL Server, the file copy and the final Windows configuration.
 * DatosPrimeraInstalacion carries the form values and supplies defaults for the SQL user, password
 * and database. Both entry points check disk space and that the program is closed, extract the
 * package into the temporary folder, and copy files through InstalacionArchivos so a failed copy
 * can be reverted. Updates back up the database only when scripts are pending and offer to restore
 * it if those scripts fail, while RequiereReinicio accumulates reboot needs for the caller.
 */
using System;
using System.IO;

namespace ElteRex.Instalador.Servicios
{
  /// <summary>
  /// Form values for PrimeraInstalacion. ServidorSql is read only for terminals, and
  /// InstanciaExistente only for servers.
  /// </summary>
  public class DatosPrimeraInstalacion
  {
    public string Carpeta { get; set; }
    public string Cuit { get; set; }
    public string RazonSocial { get; set; }
    public string Telefono { get; set; }
    /// <summary>
    /// Used only in the company data written during a server install.
    /// </summary>
    public byte TipoResponsable { get; set; }
    public bool EsServidor { get; set; }
    public string ServidorSql { get; set; }

    /// <summary>Instancia existente a la que conectarse cuando EsServidor es true; si es null se instala SQL Server Express.</summary>
    public InstanciaSql InstanciaExistente { get; set; }

    /// <summary>Cuenta que TendraLite usa para entrar a SQL. Lo que se tipee en "Usuario" del formulario.</summary>
    public string UsuarioSql { get; set; }
    /// <summary>
    /// Read only when UsuarioSql has text; otherwise Password ignores it.
    /// </summary>
    public string PasswordSql { get; set; }

    /// <summary>Nombre de la base a usar. Lo que se tipee en "Base de datos" (por defecto TendraLite).</summary>
    public string NombreBaseDatos { get; set; }

    // Valores por defecto de TendraLite cuando no se indica otra cosa.
    public string Usuario => string.IsNullOrWhiteSpace(UsuarioSql) ? SqlExpress.UsuarioSa : UsuarioSql.Trim();
    /// <summary>
    /// Depends on UsuarioSql, not PasswordSql. A blank user gives the PasswordSa default even if a
    /// password was typed, while a typed user with an empty password keeps the empty password.
    /// </summary>
    public string Password => string.IsNullOrEmpty(UsuarioSql) || UsuarioSql.Trim() == "" ? SqlExpress.PasswordSa : PasswordSql;
    /// <summary>
    /// Example: "  Ventas " becomes "Ventas", and a blank or null name falls back to NombreBase.
    /// </summary>
    public string Base => string.IsNullOrWhiteSpace(NombreBaseDatos) ? Instalacion.NombreBase : NombreBaseDatos.Trim();
  }

  /// <summary>
  /// Instala o actualiza TendraLite. Tanto la primera instalación como la
  /// actualización usan el mismo zip, pero cada una maneja su base de forma
  /// distinta: la nueva crea la base si falta y aplica los scripts, la
  /// actualización hace backup y aplica solo los pendientes. Si un paso falla, revierte.
  /// </summary>
  public class Instalacion
  {
    /// <summary>
    /// Recorded as the backup location in the saved license, and also the folder whose permissions
    /// the SQL service receives.
    /// </summary>
    public const string CarpetaDatos = @"C:\ElteRex";
    public const string NombreBase = "BelvatecLite";

    /// <summary>
    /// 6 GiB for a server, which may also install SQL Server; a terminal needs 1 GiB.
    /// </summary>
    private const long EspacioMinimoServidor = 6L * 1024 * 1024 * 1024;
    private const long EspacioMinimoTerminal = 1L * 1024 * 1024 * 1024;

    private readonly Configuracion _configuracion;
    private readonly Manifiesto _manifiesto;
    private readonly IProgreso _progreso;
    /// <summary>
    /// Asks the user a yes/no question. It is used to wait until the program is closed and to
    /// decide whether to restore the database backup.
    /// </summary>
    private readonly Func<string, bool> _confirmar;
    /// <summary>
    /// Working folder for the downloaded zip and its extracted contents.
    /// </summary>
    private readonly string _temporal;

    /// <summary>
    /// Only ever set with |=, so a later step never clears a reboot that an earlier step asked for.
    /// </summary>
    public bool RequiereReinicio { get; private set; }

    /// <summary>
    /// Set from the license registration reply in PrimeraInstalacion; Actualizar leaves it
    /// untouched.
    /// </summary>
    public bool ClavePendiente { get; private set; }

    public Instalacion(Configuracion configuracion, Manifiesto manifiesto, string temporal,
                       IProgreso progreso, Func<string, bool> confirmar)
    {
      _configuracion = configuracion;
      _manifiesto = manifiesto;
      _temporal = temporal;
      _progreso = progreso;
      _confirmar = confirmar;
    }

    private string PrepararPaquete()
    {
      // Si el paquete ya viene descargado no se vuelve a bajar.
      var cacheado = _manifiesto.PaqueteLocal != null;
      // A cached package is used in place and never deleted. A downloaded one goes into the
      // temporary folder and is removed after extraction.
      var zip = cacheado ? _manifiesto.PaqueteLocal : Path.Combine(_temporal, "paquete.zip");
      if (!cacheado)
      {
        _progreso.Estado("Descargando BelvatecLite " + _manifiesto.Version + "...");
        Descargador.Descargar(_manifiesto.UrlPaquete, zip, _manifiesto.PaqueteTamano, _manifiesto.PaqueteSha256, _progreso);
      }
      _progreso.Estado("Descomprimiendo...");
      // Extraction reports no percentage, so null is passed.
      _progreso.Porcentaje(null);
      var carpeta = Path.Combine(_temporal, "paquete");
      InstalacionArchivos.Descomprimir(zip, carpeta);
      if (!cacheado) File.Delete(zip);
      // The executable's presence is the only check made on the extracted content.
      if (!File.Exists(Path.Combine(carpeta, "BelvatecLite.exe")))
        throw new InstaladorException("El paquete descargado no contiene BelvatecLite.exe.");
      return carpeta;
    }

    private static void VerificarEspacio(string carpeta, long minimo)
    {
      // Resolving the full path first lets a relative folder, or one not yet created, map to its
      // drive root.
      var disco = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(carpeta)));
      // The GB figure divides by 1 GiB, so the message says 6 for a server and 1 for a terminal.
      if (disco.AvailableFreeSpace < minimo)
        throw new InstaladorException("No hay espacio suficiente en el disco " + disco.Name +
                                      ". Se necesitan al menos " + (minimo / EspacioMinimoTerminal) + " GB libres.");
    }

    private void VerificarCerrado(string carpeta)
    {
      // Checks again after each confirmation, so answering yes while the program still runs asks
      // again. Only a no ends the loop, by throwing.
      while (InstalacionArchivos.TendraLiteAbierto(carpeta))
      {
        if (!_confirmar("BelvatecLite está abierto en esta PC. Cerralo y presioná Sí para continuar."))
          throw new InstaladorException("Instalación cancelada: BelvatecLite sigue abierto.");
      }
    }

    /// <summary>
    /// Runs on both paths, only after the copied files have been confirmed.
    /// </summary>
    private void Finalizar(string carpeta)
    {
      _progreso.Estado("Terminando la configuración...");
      _progreso.Porcentaje(null);
      SistemaWindows.PermitirEscrituraUsuarios(carpeta);
      SistemaWindows.InstalarFuentes(carpeta);
      SistemaWindows.CrearAcceso(carpeta);
      SistemaWindows.RegistrarInstalacion(carpeta, _manifiesto.Version);
      SistemaWindows.CopiarInstalador(carpeta);
    }

    /// <summary>
    /// Primera instalación. La licencia se resuelve antes de tocar archivos.
    /// </summary>
    public void PrimeraInstalacion(DatosPrimeraInstalacion datos)
    {
      // Space and open-program checks come before any download, so an install that cannot proceed
      // fails early.
      VerificarEspacio(datos.Carpeta, datos.EsServidor ? EspacioMinimoServidor : EspacioMinimoTerminal);
      VerificarCerrado(datos.Carpeta);
      var usuario = UsuarioSesion.Obtener();
      var paquete = PrepararPaquete();

      _progreso.Estado("Registrando la licencia...");
      _progreso.Porcentaje(null);
      // The normalized CUIT must parse as a 64-bit integer, otherwise Convert.ToInt64 throws. The
      // number is then turned back into text for comparison and storage.
      var cuit = Convert.ToInt64(Cuit.Normalizar(datos.Cuit));

      // Antes de pedir una licencia nueva se busca si la PC ya tiene una con
      // ese mismo CUIT, para reutilizar su clave de instalación.
      LicenciaLocal anterior = null;
      // An unreadable previous license is logged and treated as absent, so it does not stop the
      // install.
      try { anterior = LicenciaLocal.Buscar(datos.Carpeta, usuario); }
      catch (Exception ex) { Bitacora.Escribir("Licencia anterior ilegible: " + ex.Message); }
      // The earlier installation key is sent only when the stored CUIT matches the new one;
      // otherwise ClaveActual stays null.
      var claveAnterior = anterior != null && Cuit.Normalizar(anterior.CUIT) == cuit.ToString()
                          ? anterior.ClaveInstalacion : null;

      var alta = AltaLicencia.Solicitar(new SolicitudAlta
      {
        Cuit = cuit,
        RazonSocial = datos.RazonSocial,
        Telefono = datos.Telefono,
        Equipo = usuario.Equipo,
        UsuarioWindows = usuario.Usuario,
        EsServidor = datos.EsServidor,
        ClaveActual = claveAnterior
      });
      ClavePendiente = alta.Pendiente;
      // Runs with the license just obtained, before prerequisites, SQL Server and files are
      // touched.
      Actualizaciones.Verificar(alta.LicenciaId.ToString(), cuit.ToString(), _manifiesto.Version);

      RequiereReinicio |= Prerrequisitos.Instalar(_manifiesto, _temporal, _progreso);

      var scripts = Path.Combine(paquete, InstalacionArchivos.CarpetaScripts);

      // En el servidor se usa la instancia elegida o SQL Server Express; en una
      // terminal, el servidor indicado con el usuario y la contraseña tipeados.
      InstanciaSql instancia = datos.EsServidor ? datos.InstanciaExistente : null;
      var servidor = !datos.EsServidor ? datos.ServidorSql : (instancia != null ? instancia.Servidor : SqlExpress.ServidorLocal);
      var usuarioSql = instancia != null || !datos.EsServidor ? datos.Usuario : SqlExpress.UsuarioSa;
      var passwordSql = instancia != null || !datos.EsServidor ? datos.Password : SqlExpress.PasswordSa;
      var baseDatos = datos.Base;

      BaseDatosServicio sql;
      if (datos.EsServidor)
      {
        _progreso.Porcentaje(null);
        if (instancia != null)
        {
          _progreso.Estado("Configurando " + instancia.Descripcion + "...");
          // A failed test aborts before folder permissions and firewall rules are changed.
          var prueba = SqlExpress.ProbarConexion(servidor, usuarioSql, passwordSql, baseDatos, instancia.NombreServicio);
          if (prueba.Error != null) throw new InstaladorException(prueba.Error);
          SqlExpress.DarPermisosCarpetaDatos(CarpetaDatos, instancia.NombreServicio);
          SqlExpress.ConfigurarFirewall(instancia.Id);
        }
        else
        {
          // SQL Server Express is installed only when no instance exists, and its result can set
          // RequiereReinicio.
          if (!SqlExpress.InstanciaExiste())
            RequiereReinicio |= SqlExpress.Instalar(_manifiesto.UrlSqlExpress, _temporal, _progreso);
          _progreso.Estado("Configurando SQL Server...");
          _progreso.Porcentaje(null);
          // Waits for the engine before permissions, firewall rules and database work.
          SqlExpress.EsperarDisponible();
          SqlExpress.DarPermisosCarpetaDatos(CarpetaDatos, null);
          SqlExpress.ConfigurarFirewall(null);
        }
        sql = new BaseDatosServicio(BaseDatosServicio.ArmarConexion(servidor, usuarioSql, passwordSql), baseDatos);
        // A missing database is created from the scripts, pending scripts then run, and finally
        // the version must reach the manifest's minimum.
        if (!sql.Existe()) sql.Crear(scripts, _progreso);
        sql.AplicarActualizaciones(scripts, _progreso);
        VerificarVersionBase(sql);
      }
      else
      {
        _progreso.Estado("Conectando con el servidor " + servidor + "...");
        sql = new BaseDatosServicio(BaseDatosServicio.ArmarConexion(servidor, usuarioSql, passwordSql), baseDatos);
        // A terminal never changes the schema; it only confirms that the server's database is
        // already recent enough.
        VerificarServidorActualizado(sql, servidor);
      }

      _progreso.Estado("Copiando archivos...");
      var copia = new InstalacionArchivos(paquete, datos.Carpeta);
      try { copia.Aplicar(_progreso); }
      catch (Exception ex)
      {
        // Restores replaced files and deletes new ones before reporting the failure.
        copia.Revertir();
        throw new InstaladorException("No se pudieron copiar los archivos: " + ex.Message, ex);
      }
      // From here the copied files are kept and their backup folder is deleted; the steps that
      // follow do not undo the copy.
      copia.Confirmar();

      // The server, credentials and database chosen above are stored here, and Actualizar reads
      // them back to reconnect.
      var local = new LicenciaLocal
      {
        LicenciaID = alta.LicenciaId.ToString(),
        TerminalID = alta.TerminalId.ToString(),
        ServidorSQL = servidor,
        UsuarioSQL = usuarioSql,
        PasswordSQL = passwordSql,
        BaseDatosSQL = baseDatos,
        CantidadPLC = alta.CantidadPlc.ToString(),
        CUIT = cuit.ToString(),
        EsServidor = datos.EsServidor.ToString(),
        Telefono = datos.Telefono,
        Solicitante = "Instalador",
        UbicacionBackup = CarpetaDatos,
        BDPropia = "0",
        ConnecionServidor = "",
        LicenciaTipo = alta.LicenciaTipo.ToString(),
        TipoMensualidad = alta.TipoMensualidad.ToString(),
        Importe = "0",
        ClaveInstalacion = alta.Clave
      };
      local.Guardar(datos.Carpeta, usuario);

      if (datos.EsServidor)
      {
        // El servidor guarda en la base los datos de la empresa.
        sql.GuardarEmpresa(new DatosEmpresa
        {
          RazonSocial = alta.RazonSocial ?? datos.RazonSocial,
          NombreFantasia = alta.NombreFantasia,
          Cuit = cuit,
          TipoResponsable = datos.TipoResponsable,
          LicenciaId = alta.LicenciaId,
          TerminalId = alta.TerminalId
        });
      }

      Finalizar(datos.Carpeta);
    }

    /// <summary>
    /// Actualización de una instalación existente: verifica la licencia, hace
    /// backup de la base si hay scripts pendientes y revierte si algo falla.
    /// </summary>
    public void Actualizar(string carpeta)
    {
      var usuario = UsuarioSesion.Obtener();
      // Unlike PrimeraInstalacion, errors while reading the license propagate here; only a missing
      // license gets its own message.
      var local = LicenciaLocal.Buscar(carpeta, usuario);
      if (local == null)
        throw new InstaladorException("No se encontró una licencia en " + carpeta +
                                      ". Elegí la carpeta donde está instalado BelvatecLite.");

      _progreso.Estado("Verificando la licencia...");
      _progreso.Porcentaje(null);
      // Checked before disk space or downloads, so an invalid license stops the update early.
      Actualizaciones.Verificar(local.LicenciaID, local.CUIT, _manifiesto.Version);

      // Updates require only the 1 GiB minimum, whatever the machine's role.
      VerificarEspacio(carpeta, EspacioMinimoTerminal);
      VerificarCerrado(carpeta);

      var paquete = PrepararPaquete();
      RequiereReinicio |= Prerrequisitos.Instalar(_manifiesto, _temporal, _progreso);

      _progreso.Estado("Verificando la base de datos...");
      _progreso.Porcentaje(null);
      var sql = new BaseDatosServicio(BaseDatosServicio.ArmarConexion(local.ServidorSQL, local.UsuarioSQL, local.PasswordSQL), local.BaseDatosSQL);
      // When false, the machine only checks that the server's database is already updated. When
      // true, scripts may run here.
      var actualizaBase = local.DebeActualizarBase();
      if (!actualizaBase) VerificarServidorActualizado(sql, local.ServidorSQL);
      var scripts = Path.Combine(paquete, InstalacionArchivos.CarpetaScripts);
      string backup = null;
      // The backup is taken only if scripts are pending for the current version. Its path also
      // serves as the flag that scripts must run after the copy.
      if (actualizaBase && BaseDatosServicio.ScriptsPendientes(scripts, sql.Version()).Count > 0)
      {
        _progreso.Estado("Haciendo backup de la base de datos...");
        // Taken before files are copied, so restoring it returns the database to its state before
        // the update.
        backup = sql.Backup();
      }

      _progreso.Estado("Copiando archivos...");
      var copia = new InstalacionArchivos(paquete, carpeta);
      try { copia.Aplicar(_progreso); }
      catch (Exception ex)
      {
        copia.Revertir();
        throw new InstaladorException("No se pudieron copiar los archivos. La versión anterior quedó restaurada. " + ex.Message, ex);
      }

      if (backup != null)
      {
        try
        {
          _progreso.Porcentaje(null);
          sql.AplicarActualizaciones(scripts, _progreso);
          VerificarVersionBase(sql);
        }
        catch (Exception)
        {
          // Files are restored first. The database is restored only if the user agrees, because
          // that drops data other terminals wrote in the meantime.
          copia.Revertir();
          if (_confirmar("La actualización de la base falló y se restauraron los archivos del programa.\n\n" +
                         "¿Restaurar también la base al backup recién hecho? Se pierde lo cargado desde otras terminales en estos minutos."))
            sql.Restaurar(backup);
          // Rethrows the original script or version error once the rollback is done.
          throw;
        }
      }

      // The file backup is deleted only after the database step has succeeded.
      copia.Confirmar();
      Finalizar(carpeta);
    }

    private void VerificarVersionBase(BaseDatosServicio baseDatos)
    {
      var version = baseDatos.Version();
      // Only a lower version fails, and a newer database is accepted. Example: a version of 41
      // against a required 42 throws.
      if (version < _manifiesto.VersionBaseDatos)
        throw new InstaladorException("La base quedó en la versión " + version +
                                      " y esta versión del programa necesita la " + _manifiesto.VersionBaseDatos + ".");
    }

    /// <summary>
    /// La terminal no instala el motor: si el servidor todavía no recibió la
    /// actualización lo dice claro, en vez de dejar el error de SQL Server.
    /// </summary>
    private void VerificarServidorActualizado(BaseDatosServicio baseDatos, string servidor)
    {
      long version;
      // Any connection or query failure is reported as an unreachable server, with the original
      // kept as the inner exception.
      try { version = baseDatos.Version(); }
      catch (Exception ex)
      {
        throw new InstaladorException("No se pudo conectar con la base en " + servidor +
                                      ". Verificá que el servidor esté encendido y ya tenga BelvatecLite instalado.", ex);
      }
      if (version < _manifiesto.VersionBaseDatos)
        throw new InstaladorException("El servidor todavía no está actualizado. Ejecutá primero este instalador en la PC servidor.");
    }
  }
}
