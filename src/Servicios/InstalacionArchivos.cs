using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace ElteRex.Instalador.Servicios
{
  /// <summary>
  /// Copia el contenido del paquete reemplazando los archivos que ya existen
  /// en la carpeta de TendraLite y conservando las licencias, el AnyDesk ya
  /// instalado y la configuración del proxy fiscal.
  /// </summary>
  public class InstalacionArchivos
  {

    public const string CarpetaScripts = "_bd";

    private readonly string _origen;
    private readonly string _destino;
    private readonly string _respaldo;
    private readonly List<string> _reemplazados = new List<string>();
    private readonly List<string> _nuevos = new List<string>();

    public InstalacionArchivos(string origen, string destino)
    {
      _origen = Path.GetFullPath(origen);
      _destino = Path.GetFullPath(destino);
      // The backup folder sits inside the destination and is named with a timestamp down to the
      // second.
      _respaldo = Path.Combine(_destino, "_respaldo_" + DateTime.Now.ToString("yyyyMMddHHmmss"));
    }

    /// <summary>
    /// Extrae archivo por archivo validando cada ruta contra la carpeta destino.
    /// </summary>
    public static void Descomprimir(string zip, string carpeta)
    {
      // The trailing backslash stops the prefix check from accepting a sibling folder such as
      // "paquete2" when the target is "paquete".
      var destino = Path.GetFullPath(carpeta).TrimEnd('\\') + "\\";
      using (var paquete = ZipFile.OpenRead(zip))
        foreach (var entrada in paquete.Entries)
        {
          var relativo = entrada.FullName.Replace('/', '\\');
          var final = Path.GetFullPath(Path.Combine(destino, relativo));
          if (!final.StartsWith(destino, StringComparison.OrdinalIgnoreCase))
            throw new InstaladorException("El paquete descargado contiene rutas no permitidas.");
          // Zip entries ending in a separator are directories, so they are only created.
          if (relativo.EndsWith("\\")) Directory.CreateDirectory(final);
          else
          {
            Directory.CreateDirectory(Path.GetDirectoryName(final));
            entrada.ExtractToFile(final, true);
          }
        }
    }

    /// <summary>
    /// Detecta el proceso TendraLite.exe de esta carpeta por ruta, no solo por nombre.
    /// </summary>
    public static bool TendraLiteAbierto(string carpeta)
    {
      var ruta = Path.Combine(Path.GetFullPath(carpeta), "BelvatecLite.exe");
      foreach (var proceso in Process.GetProcessesByName("BelvatecLite"))
      {
        try
        {
          // Matching by full path means a copy running from another folder does not block this
          // one.
          if (string.Equals(proceso.MainModule.FileName, ruta, StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch (Exception)
        {
          // Sin permiso para consultar la ruta: igual puede ser el nuestro.
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// True means the package file is skipped. License XML files are never copied. AnyDesk.exe and
    /// the fiscal proxy config are copied only when they are missing at the destination.
    /// </summary>
    private bool SeConserva(string relativo)
    {
      var nombre = Path.GetFileName(relativo);
      // Sobreescribir las licencias pisaría la licencia real del cliente.
      if (nombre.StartsWith("Licencia_", StringComparison.OrdinalIgnoreCase) &&
          nombre.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) return true;
      // AnyDesk: al actualizar no se toca, salvo cuando no existe todavía.
      if (string.Equals(relativo, "AnyDesk.exe", StringComparison.OrdinalIgnoreCase))
        return File.Exists(Path.Combine(_destino, relativo));
      // Cada PC con su impresora fiscal tiene su propio puerto.
      return string.Equals(relativo, @"ProxiFiscalHasar\proxyconfig.xml", StringComparison.OrdinalIgnoreCase) &&
             File.Exists(Path.Combine(_destino, relativo));
    }

    public void Aplicar(IProgreso progreso)
    {
      Directory.CreateDirectory(_destino);
      var raiz = _origen.TrimEnd('\\') + "\\";
      // Paths are made relative to the package root. The _bd scripts folder is never copied into
      // the program folder.
      var archivos = Directory.GetFiles(_origen, "*", SearchOption.AllDirectories)
        .Select(a => a.Substring(raiz.Length))
        .Where(a => !a.StartsWith(CarpetaScripts + "\\", StringComparison.OrdinalIgnoreCase) && !SeConserva(a))
        .ToList();

      for (var i = 0; i < archivos.Count; i++)
      {
        var relativo = archivos[i];
        var destino = Path.Combine(_destino, relativo);
        Directory.CreateDirectory(Path.GetDirectoryName(destino));

        // The existing file is backed up and recorded before it is overwritten. That way a failure
        // during the copy itself can still be reverted.
        if (File.Exists(destino))
        {
          var respaldo = Path.Combine(_respaldo, relativo);
          Directory.CreateDirectory(Path.GetDirectoryName(respaldo));
          File.Copy(destino, respaldo, true);
          _reemplazados.Add(relativo);
        }
        else _nuevos.Add(relativo);

        File.Copy(Path.Combine(_origen, relativo), destino, true);
        // Example: after the 3rd of 200 files, progress is 1.5%. With no files the loop never
        // runs, so there is no division by zero.
        if (progreso != null) progreso.Porcentaje((i + 1) * 100.0 / archivos.Count);
      }
    }

    /// <summary>
    /// Restores the replaced files, deletes the added ones, then drops the backup folder.
    /// </summary>
    public void Revertir()
    {
      foreach (var relativo in _reemplazados)
        File.Copy(Path.Combine(_respaldo, relativo), Path.Combine(_destino, relativo), true);
      foreach (var relativo in _nuevos)
      {
        var destino = Path.Combine(_destino, relativo);
        if (File.Exists(destino)) File.Delete(destino);
      }
      Confirmar();
    }

    public void Confirmar()
    {
      // A backup folder that cannot be deleted is only logged, so it never fails a finished
      // installation.
      try { if (Directory.Exists(_respaldo)) Directory.Delete(_respaldo, true); }
      catch (Exception ex) { Bitacora.Escribir("No se pudo borrar el respaldo: " + ex.Message); }
    }
  }
}
