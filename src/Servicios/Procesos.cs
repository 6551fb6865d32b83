/*
 * Starts an external program and waits for it up to a limit, reporting the elapsed time about once
 * a second. It returns the exit code, or kills the program and throws on timeout.
 */
using System;
using System.Diagnostics;

namespace ElteRex.Instalador.Servicios
{
    public static class Procesos
    {
        // Mientras corre se informa el tiempo transcurrido.
        public static int Ejecutar(string programa, string argumentos, int minutosMaximos = 5,
            ProcessWindowStyle? ventana = null, Action<TimeSpan> mientras = null)
        {
            Bitacora.Escribir("Ejecutando " + System.IO.Path.GetFileName(programa));

            // Shell execution is used only when a window style is requested; otherwise the program
            // runs with no window. The working directory is the program's own folder.
            using (var proceso = Process.Start(new ProcessStartInfo(programa, argumentos)
            {
                UseShellExecute = ventana != null,
                CreateNoWindow = ventana == null,
                WindowStyle = ventana ?? ProcessWindowStyle.Normal,
                WorkingDirectory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(programa))
            }))
            {
                var espera = Stopwatch.StartNew();
                TimeSpan limite = TimeSpan.FromMinutes(minutosMaximos);
                bool termino = false;
                // Each turn waits at most one second, so the callback fires about once a second:
                // roughly 300 turns under the default 5 minutes. An exception from the callback is
                // ignored so that it cannot end the wait.
                while (!termino && espera.Elapsed < limite)
                {
                    termino = proceso.WaitForExit(1000);
                    if (!termino && mientras != null)
                        try { mientras(espera.Elapsed); } catch (Exception) { }
                }
                if (!termino)
                {
                    try { proceso.Kill(); } catch (Exception) { }
                    throw new InstaladorException(System.IO.Path.GetFileName(programa) + " no terminó en el tiempo esperado.");
                }
                Bitacora.Escribir(System.IO.Path.GetFileName(programa) + " terminó con código " + proceso.ExitCode);
                return proceso.ExitCode;
            }
        }

        /// <summary>Código de salida de un proceso cerrado con la X de su ventana (STATUS_CONTROL_C_EXIT).</summary>
        public const int CodigoVentanaCerrada = unchecked((int)0xC000013A);
    }
}
