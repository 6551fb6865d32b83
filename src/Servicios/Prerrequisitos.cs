using System;
using System.IO;
using Microsoft.Win32;

namespace ElteRex.Instalador.Servicios
{
    // Los prerrequisitos del programa (.NET, WebView2, Visual C++): se comprueba
    // cada uno en el registro y se descarga e instala el que falta.
    public static class Prerrequisitos
    {
        // Release minimo de .NET Framework 4.8 (tabla oficial de Microsoft).
        private const int ReleaseNet48 = 528040;
        // Codigos con los que instaladores de .NET y del VC++ redist piden reinicio.
        private const int CodigoReinicioRequerido = 3010;
        private const int CodigoReinicioIniciado = 1641;

        // La clave de WebView2 puede estar bajo WOW6432Node o bajo la raiz
        // (segun quien lo instalo). Se prueban ambas.
        private const string ClaveWebView2 =
            @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        // Ya hay una version igual o mas nueva instalada.
        private const int CodigoVersionMasNuevaInstalada = 1638;

        // Minor minimo aceptado del runtime 14.x de Visual C++.
        private const int MinorMinimoVisualC = 30;

        public static bool Net48Instalado()
        {
            // The 64-bit view is opened explicitly so the answer does not depend on the bitness of
            // this process.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var clave = hklm.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                object valor = clave == null ? null : clave.GetValue("Release");
                // A missing key, a missing value or a non-integer value all count as not
                // installed.
                return valor is int && (int)valor >= ReleaseNet48;
            }
        }

        public static bool WebView2Instalado()
        {
            // Four places are checked: both hives, each with and without WOW6432Node. The first
            // one with a usable version wins.
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var subclave in new[]
                {
                    @"SOFTWARE\WOW6432Node\" + ClaveWebView2,
                    @"SOFTWARE\" + ClaveWebView2,
                })
            using (var raiz = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (var clave = raiz.OpenSubKey(subclave))
            {
                string version = clave == null ? null : clave.GetValue("pv") as string;
                if (!string.IsNullOrEmpty(version) && version != "0.0.0.0") return true;
            }
            return false;
        }

        public static bool VisualCInstalado(bool x64)
        {
            // Each architecture is looked up in its own registry view.
            var vista = x64 ? RegistryView.Registry64 : RegistryView.Registry32;
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, vista))
            using (var clave = hklm.OpenSubKey(
                @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + (x64 ? "x64" : "x86")))
            {
                // Installed must be the integer 1 and Minor at least 30. A missing key or value of
                // another type counts as not installed, so the runtime is installed again.
                if (!(clave?.GetValue("Installed") is int) || (int)clave.GetValue("Installed") != 1)
                    return false;
                return clave.GetValue("Minor") is int && (int)clave.GetValue("Minor") >= MinorMinimoVisualC;
            }
        }

        private static bool InstalarVisualC(bool x64, string url, string temporal, IProgreso progreso)
        {
            string arch = x64 ? "x64" : "x86";
            progreso.Estado("Descargando Visual C++ (" + arch + ")...");
            var destino = Path.Combine(temporal, "vc_redist." + arch + ".exe");
            Descargador.Descargar(url, destino, 0, null, progreso);

            progreso.Estado("Instalando Visual C++ (" + arch + ")...");
            progreso.Porcentaje(null);
            int codigo = Procesos.Ejecutar(destino, "/install /quiet /norestart", 15);
            // A reboot request counts as success, and the return value reports that a reboot is
            // pending.
            if (codigo == CodigoReinicioRequerido || codigo == CodigoReinicioIniciado)
                return true;
            // Any other nonzero code stops the whole installation.
            if (codigo != 0 && codigo != CodigoVersionMasNuevaInstalada)
                throw new InstaladorException(
                    "No se pudo instalar Visual C++ " + arch + " (código " + codigo + "). " +
                    "Sin este componente los comprobantes no se pueden imprimir.");
            return false;
        }

        // Devuelve true si algun instalador pidio o inicio un reinicio, para que
        // el llamador se lo avise al cliente.
        public static bool Instalar(Manifiesto manifiesto, string temporal, IProgreso progreso)
        {
            bool reinicio = false;

            if (!Net48Instalado())
            {
                progreso.Estado("Descargando .NET Framework 4.8...");
                var destino = Path.Combine(temporal, "ndp48.exe");
                Descargador.Descargar(manifiesto.UrlNet48, destino, 0, null, progreso);

                progreso.Estado("Instalando .NET Framework 4.8...");
                progreso.Porcentaje(null);
                // Unlike WebView2, a failed .NET install throws and stops everything that follows.
                int codigo = Procesos.Ejecutar(destino, "/q /norestart", 30);
                if (codigo == CodigoReinicioRequerido || codigo == CodigoReinicioIniciado)
                    reinicio = true;
                else if (codigo != 0)
                    throw new InstaladorException(
                        "No se pudo instalar .NET Framework 4.8 (código " + codigo + ").");
            }

            if (!WebView2Instalado())
            {
                // Una falla de WebView2 no frena la instalacion: se anota en la bitacora.
                progreso.Estado("Descargando componente WebView2...");
                var destino = Path.Combine(temporal, "MicrosoftEdgeWebview2Setup.exe");
                Descargador.Descargar(manifiesto.UrlWebView2, destino, 0, null, progreso);

                progreso.Estado("Instalando componente WebView2...");
                progreso.Porcentaje(null);
                int codigo = Procesos.Ejecutar(destino, "/silent /install", 15);
                // A nonzero code is only logged, and the component is not checked again.
                if (codigo != 0)
                    Bitacora.Escribir("WebView2 no se instaló, código " + codigo);
            }

            // The x64 runtime is installed only on 64-bit Windows, while the x86 one is checked on
            // every system.
            if (Environment.Is64BitOperatingSystem && !VisualCInstalado(true))
                reinicio |= InstalarVisualC(true, manifiesto.UrlVisualCX64, temporal, progreso);
            if (!VisualCInstalado(false))
                reinicio |= InstalarVisualC(false, manifiesto.UrlVisualCX86, temporal, progreso);

            return reinicio;
        }
    }
}
