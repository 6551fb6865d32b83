/*
 * Finds the user and machine or domain name of the Windows session running the installer, and
 * declares the progress interface that Instalar reports through. Obtener asks Terminal Services
 * for the session's user and domain names. If either comes back blank it uses the process identity
 * instead, and both results are uppercased and trimmed.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace ElteRex.Instalador.Servicios
{
    // Quién está usando el equipo.
    public class UsuarioSesion
    {
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool WTSQuerySessionInformation(IntPtr servidor, int sesion, int clase, out IntPtr buffer, out int bytes);

        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr memoria);

        /// <summary>
        /// Information classes for WTSQuerySessionInformation: 5 asks for the user name, 7 for the
        /// domain name.
        /// </summary>
        const int WtsUserName = 5;
        const int WtsDomainName = 7;

        public string Equipo { get; private set; }
        public string Usuario { get; private set; }

        public static UsuarioSesion Obtener()
        {
            // La sesión en la que corre el instalador.
            var sesion = Process.GetCurrentProcess().SessionId;

            var usuario = Consultar(sesion, WtsUserName);
            var equipo = Consultar(sesion, WtsDomainName);

            if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(equipo))
            {
                // Mejor esto que nada: la identidad del proceso.
                var partes = WindowsIdentity.GetCurrent().Name.Split('\\');
                equipo = partes[0];
                usuario = partes[1];
            }

            return new UsuarioSesion { Equipo = equipo.ToUpper().Trim(), Usuario = usuario.ToUpper().Trim() };
        }

        static string Consultar(int sesion, int clase)
        {
            // IntPtr.Zero means the local server. On failure null is returned so Obtener falls
            // back, and on success the buffer allocated by the API is released through
            // WTSFreeMemory even if the string copy throws.
            if (!WTSQuerySessionInformation(IntPtr.Zero, sesion, clase, out var buffer, out _))
                return null;
            try { return Marshal.PtrToStringUni(buffer); }
            finally { WTSFreeMemory(buffer); }
        }
    }

    /// <summary>
    /// Receives progress from Instalar: Estado sets the stage text, Porcentaje sets the bar value
    /// or makes it indeterminate, and Avance sets a running detail line.
    /// </summary>
    public interface IProgreso
    {
        void Estado(string mensaje);
        void Porcentaje(double? valor);  // null = indeterminado
        void Avance(string mensaje);
    }
}
