using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace ElteRex.Instalador.Servicios
{
    // Todo lo que toca el sistema operativo: acceso directo, permisos de carpeta,
    // fuentes, copia del instalador y datos de la instalacion existente en el registro.
    public static class SistemaWindows
    {
        private const string ClaveInstalacion = @"SOFTWARE\ElteRex\BelvatecLite";
        private const string NombreAcceso = "BelvatecLite.lnk";
        private const string NombreAccesoPro = "ElteRex - Pro.lnk";
        public const string NombreInstalador = "DorraRio.exe";

        // Para publicar fuentes nuevas sin reiniciar.
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern int AddFontResource(string archivo);
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessageTimeout(IntPtr ventana, int mensaje, IntPtr w, IntPtr l, int flags, int timeout, out IntPtr resultado);
        private const int HwndBroadcast = 0xFFFF;       // a todas las ventanas.
        private const int WmFontChange = 0x001D;        // "hay fuentes nuevas".

        private static string Escritorio
        {
            // Escritorio comun (Public\Desktop), no el del usuario que instala:
            // asi cualquier usuario del equipo ve el acceso.
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory); }
        }

        public static string RutaAcceso
        {
            get
            {
                string pro = Path.Combine(Escritorio, NombreAccesoPro);
                // The Pro shortcut wins when both exist. Otherwise the standard path is returned
                // even if no file is there.
                return File.Exists(pro) ? pro : Path.Combine(Escritorio, NombreAcceso);
            }
        }

        // Crea el acceso con el nombre de la edicion de la licencia y quita el de la otra.
        public static void CrearAcceso(string carpeta)
        {
            string ejecutable = Path.Combine(carpeta, "BelvatecLite.exe");
            bool esPro = EsPro(carpeta);
            string acceso = Path.Combine(Escritorio, esPro ? NombreAccesoPro : NombreAcceso);
            string otroAcceso = Path.Combine(Escritorio, esPro ? NombreAcceso : NombreAccesoPro);

            try
            {
                // A failure here is only logged and does not stop the new shortcut from being
                // created.
                if (File.Exists(otroAcceso)) File.Delete(otroAcceso);
            }
            catch (Exception error)
            {
                Bitacora.Escribir("No se pudo quitar el acceso " + Path.GetFileName(otroAcceso) + ": " + error.Message);
            }

            // Late-bound COM through WScript.Shell. Save replaces any shortcut already at that
            // path.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic accesoDirecto = shell.CreateShortcut(acceso);
            accesoDirecto.TargetPath = ejecutable;
            accesoDirecto.WorkingDirectory = carpeta;
            // ",0" selects the first icon inside the executable.
            accesoDirecto.IconLocation = ejecutable + ",0";
            accesoDirecto.Save();
        }

        // Reemplaza el permiso que la cuenta ya tuviera en la carpeta.
        public static void AgregarPermiso(string carpeta, IdentityReference cuenta, FileSystemRights derechos,
            InheritanceFlags herencia = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit)
        {
            var info = new DirectoryInfo(carpeta);
            DirectorySecurity permisos = info.GetAccessControl();
            permisos.SetAccessRule(new FileSystemAccessRule(cuenta, derechos,
                herencia,
                PropagationFlags.None, AccessControlType.Allow));
            info.SetAccessControl(permisos);
        }

        // La licencia se escribe con el usuario de Windows que tenga abierta la sesion,
        // y los usuarios comunes no pueden escribir en Archivos de programa: hay que
        // permitirles escribir en esa carpeta y en las licencias, pero no en los programas.
        public static void PermitirEscrituraUsuarios(string carpeta)
        {
            var usuarios = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            // With no inheritance, Modify applies to the folder itself only, so the program files
            // inside gain nothing. License files already present get their own rule below.
            AgregarPermiso(carpeta, usuarios, FileSystemRights.Modify, InheritanceFlags.None);
            foreach (string archivo in Directory.GetFiles(carpeta, "Licencia_*.xml"))
            {
                FileSecurity permisos = File.GetAccessControl(archivo);
                // This rule covers only files that exist now, and license files created later do
                // not receive it.
                permisos.SetAccessRule(new FileSystemAccessRule(usuarios, FileSystemRights.Modify, AccessControlType.Allow));
                File.SetAccessControl(archivo, permisos);
            }
        }

        // Usa el campo que el propio programa escribe en la licencia
        // (LicenciaTipo: Pro = "1").
        private static bool EsPro(string carpeta)
        {
            try
            {
                var licencia = LicenciaLocal.Buscar(carpeta, UsuarioSesion.Obtener());
                // Any value other than "1", a missing license or a read error gives the standard
                // edition.
                return licencia != null && licencia.LicenciaTipo == "1";
            }
            catch (Exception error)
            {
                Bitacora.Escribir("No se pudo leer el tipo de licencia para el acceso directo: " + error.Message);
                return false;
            }
        }

        // Publica las fuentes de la carpeta del programa para todos: se copian a la
        // carpeta de fuentes de Windows con su entrada de registro y AddFontResource
        // las deja disponibles sin reiniciar.
        public static void InstalarFuentes(string carpeta)
        {
            string fuentes = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            bool algunaNueva = false;
            foreach (string archivo in Directory.GetFiles(carpeta, "*.ttf"))
            {
                try
                {
                    string destino = Path.Combine(fuentes, Path.GetFileName(archivo));
                    // A font is skipped if a file with that name already exists, whatever its
                    // content, and it is then not registered again.
                    if (File.Exists(destino)) continue;

                    File.Copy(archivo, destino);
                    using (var clave = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Fonts", true))
                    {
                        // The value name is the file name without extension plus " (TrueType)", so
                        // "Foo.ttf" gives "Foo (TrueType)".
                        clave.SetValue(Path.GetFileNameWithoutExtension(archivo) + " (TrueType)", Path.GetFileName(archivo));
                    }
                    AddFontResource(destino);
                    algunaNueva = true;
                }
                catch (Exception error)
                {
                    // A failing font is logged and the loop goes on with the rest.
                    Bitacora.Escribir("Fuente " + Path.GetFileName(archivo) + ": " + error.Message);
                }
            }
            // Avisa una sola vez que hay fuentes nuevas.
            if (algunaNueva)
            {
                IntPtr resultado;
                // Flags 0 and a 1000 ms timeout per window keep a hung window from blocking the
                // installer indefinitely.
                SendMessageTimeout((IntPtr)HwndBroadcast, WmFontChange, IntPtr.Zero, IntPtr.Zero, 0, 1000, out resultado);
            }
        }

        // Guarda carpeta y version de la instalacion. Lo escribe en la vista de 64 bits
        // igual que el resto, sin importar desde donde se corre el instalador.
        public static void RegistrarInstalacion(string carpeta, string version)
        {
            // CreateSubKey also opens an existing key, so a reinstall overwrites Carpeta and
            // Version.
            using (var clave = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .CreateSubKey(ClaveInstalacion))
            {
                clave.SetValue("Carpeta", carpeta);
                clave.SetValue("Version", version);
            }
        }

        public static string CarpetaInstalada()
        {
            using (var clave = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(ClaveInstalacion))
            {
                // Null when the key or value is missing or the value is not a string.
                return clave == null ? null : clave.GetValue("Carpeta") as string;
            }
        }

        // Deja una copia de este instalador en la carpeta del programa, salvo que ya
        // se este ejecutando desde ahi.
        public static void CopiarInstalador(string carpeta)
        {
            try
            {
                string origen = Assembly.GetExecutingAssembly().Location;
                string destino = Path.Combine(carpeta, NombreInstalador);
                // The paths are compared in full form and ignoring case, so a different spelling
                // of the same path still skips the copy.
                if (string.Equals(Path.GetFullPath(origen), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase))
                    return;
                // An older copy is overwritten, and any failure is only logged.
                File.Copy(origen, destino, true);
            }
            catch (Exception error)
            {
                Bitacora.Escribir("No se pudo copiar el instalador a la carpeta del programa: " + error.Message);
            }
        }

        public static string VersionInstalada()
        {
            using (var clave = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(ClaveInstalacion))
            {
                return clave == null ? null : clave.GetValue("Version") as string;
            }
        }
    }
}
