/*
 * Drives a three-step installer window: it loads settings, fetches a release manifest or accepts a
 * local package, and detects an existing install folder and SQL Server instances. It then collects
 * either an update choice or first-install data and hands the work to an Instalacion object on a
 * background thread. The window is also that object's IProgreso sink and its confirmation
 * callback, so progress and yes/no questions from the worker thread are sent back through the
 * Dispatcher. When launched with "/actualizar" the window skips the first-install path, checks
 * version and license first, and reopens the calling program when it closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.IO.Path;
using Microsoft.Win32;
using ElteRex.Instalador.Servicios;

namespace ElteRex.Instalador
{
    public partial class MainWindow : Window, IProgreso
    {
        private const string Titulo = "Instalador ElteRex";
        /// <summary>
        /// Shared brushes for the step indicators: finished steps, the current step, and steps not
        /// yet reached.
        /// </summary>
        private static readonly Brush PasoActivo = new SolidColorBrush(Color.FromRgb(0x2F, 0x80, 0xED));
        private static readonly Brush PasoHecho = new SolidColorBrush(Color.FromRgb(0x1E, 0x8E, 0x5A));
        private static readonly Brush PasoPendiente = new SolidColorBrush(Color.FromRgb(0x2A, 0x4D, 0x74));

        private Configuracion _configuracion;
        private Manifiesto _manifiesto;
        /// <summary>
        /// A unique scratch folder for each run: a new GUID keeps two installers from sharing
        /// downloads, and Window_Closing deletes it recursively.
        /// </summary>
        private readonly string _temporal = Path.Combine(Path.GetTempPath(), "BelvatecInstalador_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Starts empty rather than null, so the Count checks in the SQL panel logic work before
        /// detection finishes.
        /// </summary>
        private List<InstanciaSql> _instancias = new List<InstanciaSql>();
        /// <summary>
        /// True only while Ejecutar's background work runs; it blocks closing the window and
        /// loading a different package mid-install.
        /// </summary>
        private bool _trabajando;
        /// <summary>
        /// Set after a successful install, turning the next click on btnSiguiente into "open the
        /// program and close".
        /// </summary>
        private bool _terminado;

        private readonly string _carpetaDesdeBelvatecLite;
        private readonly string _versionDesdeBelvatecLite;
        /// <summary>
        /// Cleared whenever the program gets opened some other way or needs a reboot, so
        /// Window_Closing never launches it twice.
        /// </summary>
        private bool _reabrirBelvatecLite;
        private string _versionInstalada;

        public MainWindow()
        {
            InitializeComponent();
            string[] args = Environment.GetCommandLineArgs();
            // The loop stops one before the end because each flag takes the following argument as
            // its value; a flag given last is ignored, and a repeated flag keeps its last value.
            // Example: "/actualizar C:\X\" sets the folder to "C:\X".
            for (int posicion = 1; posicion < args.Length - 1; posicion++)
            {
                if (string.Equals(args[posicion], "/actualizar", StringComparison.OrdinalIgnoreCase))
                    _carpetaDesdeBelvatecLite = args[posicion + 1].TrimEnd('\\');
                if (string.Equals(args[posicion], "/version", StringComparison.OrdinalIgnoreCase))
                    _versionDesdeBelvatecLite = args[posicion + 1];
            }
            // Reopening on close applies only when the caller passed a folder, meaning this is an
            // update started from the installed program.
            _reabrirBelvatecLite = _carpetaDesdeBelvatecLite != null;

            // Each item pairs a byte code with its label; the combo's SelectedValue is later cast
            // straight to byte, so the keys must stay byte-typed.
            cmbResponsable.ItemsSource = new List<KeyValuePair<byte, string>>
            {
                new KeyValuePair<byte, string>(1, "Responsable Inscripto"),
                new KeyValuePair<byte, string>(4, "Responsable Monotributo"),
                new KeyValuePair<byte, string>(13, "Monotributo Social"),
                new KeyValuePair<byte, string>(5, "Sujeto Exento"),
                new KeyValuePair<byte, string>(6, "No Alcanzado"),
                new KeyValuePair<byte, string>(7, "No Categorizado"),
                new KeyValuePair<byte, string>(3, "Consumidor Final")
            };

            txtSoporte.Text = "¿Ayuda? ElteRex (0800-555-0100)";
            MarcarPaso(1);
        }

        private void MarcarPaso(int paso)
        {
            // Step 4 is passed after a successful install, so every indicator shows as finished;
            // any step from 1 to 3 makes earlier ones finished, that one active and later ones
            // pending.
            Border[] bordes = { paso1, paso2, paso3 };
            TextBlock[] rotulos = { txtPaso1, txtPaso2, txtPaso3 };
            for (int posicion = 0; posicion < 3; posicion++)
            {
                bordes[posicion].Background = posicion + 1 < paso ? PasoHecho
                                            : posicion + 1 == paso ? PasoActivo : PasoPendiente;
                // A new brush is built on each call for inactive labels; only the active step gets
                // white, semibold text.
                rotulos[posicion].Foreground = posicion + 1 == paso ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x8F, 0xA6, 0xBF));
                rotulos[posicion].FontWeight = posicion + 1 == paso ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }

        private void MostrarResultado(int resultado)
        {
            // The sign of resultado picks the state: positive is success, negative is failure,
            // zero is in progress.
            string icono = resultado > 0 ? "\uE73E" : resultado < 0 ? "\uE711" : "\uE896";
            Brush color = resultado > 0 ? (Brush)FindResource("Exito")
                        : resultado < 0 ? (Brush)FindResource("Error") : (Brush)FindResource("Acento");
            iconoEstado.Text = icono;
            iconoEstado.Foreground = color;
            // The cast assumes the Exito, Error and Acento resources are SolidColorBrush; copying
            // the color into a new brush keeps the 12% opacity on the circle without changing the
            // shared resource.
            circuloEstado.Fill = new SolidColorBrush(((SolidColorBrush)color).Color) { Opacity = 0.12 };
            // The progress bar is shown only in the in-progress state and hidden once a result is
            // known.
            barra.Visibility = resultado == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The scratch folder must exist before the manifest download writes into it.
                Directory.CreateDirectory(_temporal);
                _configuracion = Configuracion.Cargar();

                try
                {
                    // The download runs on the thread pool so the window stays responsive; if it
                    // fails, the user can pick a local ZIP or the window closes.
                    _manifiesto = await Task.Run(() => Manifiesto.Descargar(_configuracion, _temporal));
                }
                catch (Exception ex)
                {
                    Bitacora.Escribir(ex.ToString());
                    txtVersion.Text = "No se pudo consultar la versión disponible";
                    bool tienePaquete = MessageBox.Show(this, MensajeDe(ex) + "\n\n¿Tenés el paquete ya descargado? Presioná Sí para elegir el archivo BelvatecLite_*.zip.",
                                                        Titulo, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
                    // Short-circuiting skips the file dialog when the user answers No, and a
                    // cancelled or rejected package also closes the window.
                    if (!tienePaquete || !await ElegirPaqueteLocal())
                    {
                        Close();
                        return;
                    }
                }

                // Si BelvatecLite pasó la ruta por línea de comandos, es una actualización desde el programa.
                string carpeta = _carpetaDesdeBelvatecLite ?? SistemaWindows.CarpetaInstalada();
                // Falls back to the default folder only when it actually contains the program's
                // executable.
                if (carpeta == null && File.Exists(Path.Combine("C:\\ElteRex", "BelvatecLite.exe")))
                    carpeta = "C:\\ElteRex";
                txtCarpeta.Text = carpeta ?? "C:\\ElteRex";
                // Finding an existing install preselects the update option; otherwise the text box
                // just proposes the default folder for a first install.
                if (carpeta != null) rbActualizar.IsChecked = true;

                // The version passed on the command line wins; the installed version is only read
                // from the system when an install folder was found, and stays null otherwise.
                _versionInstalada = _versionDesdeBelvatecLite
                                    ?? (carpeta == null ? null : SistemaWindows.VersionInstalada());
                MostrarManifiesto();

                // Instance detection also runs off the UI thread; the first instance found is
                // preselected so the existing-SQL path has a value.
                _instancias = await Task.Run(() => SqlExpress.InstanciasExistentes(16));
                cmbInstancia.ItemsSource = _instancias;
                if (_instancias.Count > 0) cmbInstancia.SelectedIndex = 0;
                ActualizarPanelesSql();

                // When the update is refused, the window has already been closed, so the loading
                // panel is left as it is and the start panel never appears.
                if (_carpetaDesdeBelvatecLite != null && !await PrepararActualizacionDesdeBelvatecLite(_versionInstalada))
                    return;

                // The start panel and the Next button appear only after the manifest, folder and
                // SQL data are all ready.
                pnlCargando.Visibility = Visibility.Collapsed;
                pnlInicio.Visibility = Visibility.Visible;
                btnSiguiente.IsEnabled = true;
            }
            catch (Exception ex)
            {
                Bitacora.Escribir(ex.ToString());
                txtVersion.Text = "No se pudo consultar la versión disponible";
                MessageBox.Show(this, MensajeDe(ex), Titulo, MessageBoxButton.OK, MessageBoxImage.Error);
                // Closing here still runs Window_Closing, which removes the scratch folder and, in
                // update mode, reopens the calling program.
                Close();
            }
        }

        private async Task<bool> PrepararActualizacionDesdeBelvatecLite(string versionInstalada)
        {
            // An update started from the program may not switch to a first install.
            rbPrimera.IsEnabled = false;
            btnSiguiente.Content = "Actualizar";

            // CompararVersiones returning zero or more means the installed version is already
            // current or newer, so there is nothing to do and the window closes.
            if (versionInstalada != null && Manifiesto.CompararVersiones(versionInstalada, _manifiesto.Version) >= 0)
            {
                MessageBox.Show(this, "Ya tenés la última versión de BelvatecLite (" + _manifiesto.Version + ").",
                                Titulo, MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
                return false;
            }

            string carpeta = _carpetaDesdeBelvatecLite;
            // The license check runs in the background and returns a message only when it should
            // stop the update; null lets the update go on.
            string aviso = await Task.Run(() =>
            {
                try
                {
                    LicenciaLocal licencia = LicenciaLocal.Buscar(carpeta, UsuarioSesion.Obtener());
                    if (licencia != null)
                        Actualizaciones.Verificar(licencia.LicenciaID, licencia.CUIT, _manifiesto.Version);
                    return null;
                }
                catch (InstaladorException ex)
                {
                    // An InstaladorException is treated as a deliberate refusal, and its message
                    // is shown to the user before closing.
                    return ex.Message;
                }
                catch (Exception ex)
                {
                    Bitacora.Escribir("Control de licencia previo: " + ex);
                    // Any other failure is logged but does not block the update.
                    return null;                                 // no se pudo consultar: se sigue
                }
            });

            if (aviso == null) return true;
            MessageBox.Show(this, aviso, Titulo, MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
            return false;
        }

        // Lo que el usuario está por instalar: versión, paquete y novedades respecto de la PC.
        private void MostrarManifiesto()
        {
            // A non-null PaqueteLocal means the manifest came from a ZIP picked by the user rather
            // than from the download.
            bool local = _manifiesto.PaqueteLocal != null;
            txtVersion.Text = (local ? "Paquete local, versión " : "Versión disponible: ") + _manifiesto.Version;
            txtPaquete.Text = local ? _manifiesto.PaqueteLocal : "Se descarga de internet";
            txtPaquete.ToolTip = local ? _manifiesto.PaqueteLocal : null;

            string novedades = _manifiesto.TextoNovedades(_versionInstalada);
            txtNovedades.Text = novedades;
            // An empty changes text, for example when nothing is new since the installed version,
            // hides the panel.
            pnlNovedades.Visibility = novedades == "" ? Visibility.Collapsed : Visibility.Visible;
        }

        // El paquete ZIP de una actualización puede estar ya en la PC
        // y no hay por qué bajarlo de internet de nuevo.
        private async Task<bool> ElegirPaqueteLocal()
        {
            OpenFileDialog dialogo = new OpenFileDialog
            {
                Title = "Elegí el paquete de BelvatecLite",
                Filter = "Paquete de BelvatecLite (BelvatecLite_*.zip)|BelvatecLite_*.zip|Archivos ZIP (*.zip)|*.zip",
                CheckFileExists = true
            };
            // Returns false when the dialog is cancelled, leaving the current manifest untouched.
            if (dialogo.ShowDialog(this) != true) return false;

            string anterior = txtVersion.Text;
            txtVersion.Text = "Verificando el paquete...";
            btnPaqueteLocal.IsEnabled = false;
            try
            {
                string zip = dialogo.FileName;
                // _manifiesto is replaced only when the package reads successfully, so a bad ZIP
                // keeps the previous manifest in use.
                _manifiesto = await Task.Run(() => Manifiesto.DesdePaqueteLocal(zip));
                return true;
            }
            catch (Exception ex)
            {
                Bitacora.Escribir("Paquete local: " + ex);
                // On failure the previous version text is restored, so the screen still describes
                // the manifest that is actually in use.
                txtVersion.Text = anterior;
                MessageBox.Show(this, MensajeDe(ex), Titulo, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                // Re-enabled in finally so the button works again after success, failure or an
                // exception.
                btnPaqueteLocal.IsEnabled = true;
            }
        }

        private async void btnPaqueteLocal_Click(object sender, RoutedEventArgs e)
        {
            // An install already holds the current manifest, so swapping packages mid-run is
            // refused.
            if (_trabajando) return;                             // ya hay instalación corriendo
            if (await ElegirPaqueteLocal())
                MostrarManifiesto();
        }

        private static string MensajeDe(Exception ex)
        {
            // InstaladorException messages are written for the user and shown as is; anything else
            // gets a generic prefix.
            return ex is InstaladorException ? ex.Message : "Ocurrió un error inesperado: " + ex.Message;
        }

        private void btnExaminar_Click(object sender, RoutedEventArgs e)
        {
            using (var dialogo = new System.Windows.Forms.FolderBrowserDialog())
            {
                // Starts browsing from whatever is typed in the folder box.
                dialogo.SelectedPath = txtCarpeta.Text;
                if (dialogo.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    txtCarpeta.Text = dialogo.SelectedPath;
            }
        }

        private void Rol_Changed(object sender, RoutedEventArgs e) { ActualizarPanelesSql(); }
        private void Sql_Changed(object sender, RoutedEventArgs e) { ActualizarPanelesSql(); }

        private bool UsaSqlExistente
        {
            // True only for the server role, with at least one detected instance and the
            // existing-SQL option chosen.
            get { return rbServidor.IsChecked == true && _instancias.Count > 0 && rbSqlExistente.IsChecked == true; }
        }

        private void ActualizarPanelesSql()
        {
            // These handlers can fire while InitializeComponent is still building the window,
            // before the later named elements are assigned; the guard skips that early call.
            if (pnlServidorRemoto == null || pnlSqlExistente == null || pnlCredenciales == null || rbServidor == null) return;

            bool servidor = rbServidor.IsChecked == true;
            // The remote server box is only for a terminal, which connects to another PC's SQL
            // Server.
            pnlServidorRemoto.Visibility = servidor ? Visibility.Collapsed : Visibility.Visible;
            pnlSqlExistente.Visibility = servidor && _instancias.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            cmbInstancia.IsEnabled = rbSqlExistente.IsChecked == true;

            // Credentials are asked for on a terminal, or on a server that uses an existing SQL
            // Server; a server getting a new SQL Server needs none.
            bool credenciales = !servidor || UsaSqlExistente;
            pnlCredenciales.Visibility = credenciales ? Visibility.Visible : Visibility.Collapsed;
            txtAyudaCredenciales.Text = servidor ? "Usuario de SQL Server con permiso para crear bases (por ejemplo sa). Si no indicás un nombre, la base se llama BelvatecLite."
                                                 : "Dejá usuario y contraseña vacíos si el servidor usa el SQL de ElteRex. La base es BelvatecLite salvo que el servidor use otro nombre.";
        }

        /// <summary>
        /// Goes back from the data panel to the start panel and restores the step 1 look.
        /// </summary>
        private void btnAtras_Click(object sender, RoutedEventArgs e)
        {
            pnlDatos.Visibility = Visibility.Collapsed;
            pnlInicio.Visibility = Visibility.Visible;
            btnAtras.Visibility = Visibility.Collapsed;
            btnSiguiente.Content = "Siguiente";
            MarcarPaso(1);
        }

        private async void btnSiguiente_Click(object sender, RoutedEventArgs e)
        {
            // After a finished install the button opens the program; clearing the flag first keeps
            // Window_Closing from opening it a second time.
            if (_terminado)
            {
                AbrirBelvatecLite(txtCarpeta.Text.Trim());
                _reabrirBelvatecLite = false;
                Close();
                return;
            }

            // The start panel being visible means this click is the step 1 choice; otherwise the
            // data panel is showing and its values are installed.
            if (pnlInicio.Visibility == Visibility.Visible)
            {
                string carpeta = txtCarpeta.Text.Trim();
                if (!CarpetaValida(carpeta)) return;

                if (rbPrimera.IsChecked == true)
                {
                    pnlInicio.Visibility = Visibility.Collapsed;
                    pnlDatos.Visibility = Visibility.Visible;
                    btnAtras.Visibility = Visibility.Visible;
                    btnSiguiente.Content = "Instalar";
                    MarcarPaso(2);
                    txtCuit.Focus();
                }
                else
                {
                    // An update needs the program's executable already in the chosen folder.
                    if (!File.Exists(Path.Combine(carpeta, "BelvatecLite.exe")))
                    {
                        Avisar("En esa carpeta no está instalado BelvatecLite.");
                        return;
                    }
                    await Ejecutar(instalacion => instalacion.Actualizar(carpeta));
                }
                return;
            }

            // Validation stops on the first problem found, so only one warning is shown per click.
            if (!DatosValidos()) return;

            // Credentials and database name are taken only while their panel is visible; hidden
            // fields are sent as empty strings even if something was typed earlier.
            var datos = new DatosPrimeraInstalacion
            {
                Carpeta = txtCarpeta.Text.Trim(),
                Cuit = txtCuit.Text,
                RazonSocial = txtRazonSocial.Text.Trim(),
                Telefono = txtTelefono.Text.Trim(),
                TipoResponsable = (byte)cmbResponsable.SelectedValue,
                EsServidor = rbServidor.IsChecked == true,
                ServidorSql = txtServidorSql.Text.Trim(),
                InstanciaExistente = UsaSqlExistente ? cmbInstancia.SelectedItem as InstanciaSql : null,
                UsuarioSql = pnlCredenciales.Visibility == Visibility.Visible ? txtUsuarioSql.Text.Trim() : "",
                PasswordSql = pnlCredenciales.Visibility == Visibility.Visible ? txtPasswordSql.Password : "",
                NombreBaseDatos = pnlCredenciales.Visibility == Visibility.Visible ? txtNombreBase.Text.Trim() : ""
            };

            // An existing SQL Server is probed before installing, and the user can stop there.
            if (datos.InstanciaExistente != null && !await SqlExistenteListo(datos))
                return;

            await Ejecutar(instalacion => instalacion.PrimeraInstalacion(datos));
        }

        private bool CarpetaValida(string carpeta)
        {
            try
            {
                // A rooted path whose full form is longer than 3 characters is required, which
                // rules out a bare drive root: "C:\" (3 characters) is refused and "C:\X" (4) is
                // accepted.
                if (carpeta != "" && Path.IsPathRooted(carpeta) && Path.GetFullPath(carpeta).Length > 3)
                    return true;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) { }
            // Empty, relative or malformed paths, including those that throw inside the Path
            // methods, all end in this warning.
            Avisar("Indicá una carpeta válida, por ejemplo C:\\ElteRex.");
            return false;
        }

        private bool DatosValidos()
        {
            // The checks run in screen order, and each one focuses the offending field.
            if (!Cuit.EsValido(txtCuit.Text))
            {
                Avisar("El CUIT no es válido. Revisá los 11 dígitos.");
                txtCuit.Focus();
                return false;
            }
            if (txtRazonSocial.Text.Trim() == "")
            {
                Avisar("Ingresá la razón social.");
                txtRazonSocial.Focus();
                return false;
            }
            if (cmbResponsable.SelectedValue == null)
            {
                Avisar("Elegí el tipo de responsable frente al IVA.");
                cmbResponsable.Focus();
                return false;
            }
            if (rbTerminal.IsChecked == true && txtServidorSql.Text.Trim() == "")
            {
                Avisar("Ingresá el nombre del servidor SQL.");
                txtServidorSql.Focus();
                return false;
            }

            // When instances were found, the server role must pick existing or new SQL explicitly,
            // since neither option may be checked.
            if (rbServidor.IsChecked == true && _instancias.Count > 0
                && rbSqlExistente.IsChecked != true && rbSqlNuevo.IsChecked != true)
            {
                Avisar("Elegí dónde crear la base de datos: en el SQL Server que ya tiene esta PC o en uno nuevo de ElteRex.");
                return false;
            }

            if (UsaSqlExistente)
            {
                if (cmbInstancia.SelectedItem == null)
                {
                    Avisar("Elegí la instancia de SQL Server.");
                    cmbInstancia.Focus();
                    return false;
                }
                if (txtUsuarioSql.Text.Trim() == "")
                {
                    Avisar("Ingresá el usuario de SQL Server.");
                    txtUsuarioSql.Focus();
                    return false;
                }
                if (txtPasswordSql.Password == "")
                {
                    Avisar("Ingresá la contraseña de SQL Server.");
                    txtPasswordSql.Focus();
                    return false;
                }
            }

            // A user name without a password is rejected, but leaving both empty is allowed, which
            // the help text offers to a terminal.
            if (pnlCredenciales.Visibility == Visibility.Visible)
            {
                if (txtUsuarioSql.Text.Trim() != "" && txtPasswordSql.Password == "")
                {
                    Avisar("Ingresá la contraseña de SQL Server.");
                    txtPasswordSql.Focus();
                    return false;
                }
                string nombreBase = txtNombreBase.Text.Trim();
                // The name must start with a letter and be 1 to 100 letters, digits or
                // underscores: "Base_2" passes and "2Base" fails; empty keeps the default name.
                if (nombreBase != "" && !System.Text.RegularExpressions.Regex.IsMatch(nombreBase, "^[A-Za-z][A-Za-z0-9_]{0,99}$"))
                {
                    Avisar("El nombre de la base solo puede tener letras, números y guión bajo, y empezar con una letra.");
                    txtNombreBase.Focus();
                    return false;
                }
            }
            return true;
        }

        // Con SQL Server propio se comprueba el acceso y qué pasará con la base antes de instalar.
        private async Task<bool> SqlExistenteListo(DatosPrimeraInstalacion datos)
        {
            InstanciaSql instancia = datos.InstanciaExistente;
            // Both buttons stay disabled during the probe so the user cannot start it twice or go
            // back in the meantime.
            btnSiguiente.IsEnabled = false;
            btnAtras.IsEnabled = false;
            object textoBoton = btnSiguiente.Content;
            btnSiguiente.Content = "Verificando...";
            PruebaConexionSql prueba;
            try
            {
                prueba = await Task.Run(() => SqlExpress.ProbarConexion(instancia.Servidor, datos.Usuario,
                                                                             datos.Password, datos.Base, instancia.NombreServicio));
            }
            finally
            {
                btnSiguiente.Content = textoBoton;
                btnSiguiente.IsEnabled = true;
                btnAtras.IsEnabled = true;
            }

            if (prueba.Error != null)
            {
                Avisar(prueba.Error);
                txtUsuarioSql.Focus();
                return false;
            }
            // An existing database is checked before create permission, so a user without that
            // permission can still reuse it once confirmed.
            if (prueba.BaseExiste)
            {
                return MessageBox.Show(this, "Ya existe la base " + datos.Base + " en " + instancia.Descripcion +
                                       ".\n\nSe va a usar esa base y actualizar a la versión nueva. ¿Continuar?",
                                       Titulo, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            }
            // Without an existing database the install has to create one, which needs permission
            // to create databases.
            if (!prueba.PuedeCrearBases)
            {
                Avisar("El usuario " + datos.Usuario + " no tiene permiso para crear bases en ese SQL Server. Usá sa u otro usuario con el rol dbcreator.");
                return false;
            }
            return true;
        }

        private void Avisar(string mensaje)
        {
            MessageBox.Show(this, mensaje, Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private async Task Ejecutar(Action<Instalacion> trabajo)
        {
            // Switches to the progress panel, step 3 and the in-progress state before any work
            // starts.
            pnlInicio.Visibility = Visibility.Collapsed;
            pnlDatos.Visibility = Visibility.Collapsed;
            pnlProgreso.Visibility = Visibility.Visible;
            btnAtras.Visibility = Visibility.Collapsed;
            btnSiguiente.IsEnabled = false;
            _trabajando = true;
            MarcarPaso(3);
            MostrarResultado(0);

            // The window passes itself as the progress sink and Confirmar as the yes/no callback,
            // both of which the worker thread uses.
            var instalacion = new Instalacion(_configuracion, _manifiesto, _temporal, this, Confirmar);
            try
            {
                // The work runs on the thread pool, so the progress methods below marshal back to
                // the UI thread.
                await Task.Run(() => trabajo(instalacion));
                _terminado = true;
                barra.IsIndeterminate = false;
                barra.Value = 100;
                MostrarResultado(1);
                MarcarPaso(4);
                txtEstado.Text = "Listo. BelvatecLite " + _manifiesto.Version + " quedó instalado.";
                // When a reboot is needed the button's handler is swapped so it only closes, and
                // the program is not reopened.
                if (instalacion.RequiereReinicio)
                {
                    _reabrirBelvatecLite = false;
                    txtDetalle.Text = "Reiniciá Windows antes de abrir BelvatecLite.";
                    btnSiguiente.Content = "Cerrar";
                    btnSiguiente.Click -= btnSiguiente_Click;
                    btnSiguiente.Click += (s, a) => Close();
                }
                else
                {
                    txtDetalle.Text = "También podés abrirlo desde el acceso directo del escritorio.";
                    btnSiguiente.Content = "Abrir BelvatecLite";
                }
                // This notice is added to whichever detail text was set above.
                if (instalacion.ClavePendiente)
                    txtDetalle.Text += "\n\nEsta PC quedó registrada y pendiente de aprobación de ElteRex. Hasta que la aprueben, no va a poder usar los servicios en línea (pedidos online, WhatsApp, IA, padrón). Contactá a ElteRex (0800-555-0100).";
            }
            catch (Exception ex)
            {
                Bitacora.Escribir(ex.ToString());
                barra.IsIndeterminate = false;
                barra.Value = 0;
                MostrarResultado(-1);
                txtEstado.Text = "La instalación no se completó.";
                // The log file path is shown so the user can pass it on to support.
                txtDetalle.Text = MensajeDe(ex) + "\n\nDetalle para soporte: " + Bitacora.Archivo;
                btnSiguiente.Content = "Cerrar";
                // After a failure the step logic is unhooked and the button only closes the
                // window.
                btnSiguiente.Click -= btnSiguiente_Click;
                btnSiguiente.Click += (s, a) => Close();
            }
            finally
            {
                // Cleared in finally so closing the window is allowed again after success or
                // failure.
                _trabajando = false;
                btnSiguiente.IsEnabled = true;
            }
        }

        // Si el acceso directo falta, se abre BelvatecLite.exe igual.
        private static void AbrirBelvatecLite(string carpeta)
        {
            try
            {
                // The shortcut is preferred; the executable in the folder is the fallback. The
                // path is quoted so spaces survive.
                string acceso = File.Exists(SistemaWindows.RutaAcceso) ? SistemaWindows.RutaAcceso
                              : Path.Combine(carpeta, "BelvatecLite.exe");
                Process.Start("explorer.exe", "\"" + acceso + "\"");
            }
            catch (Exception ex)
            {
                // A failed launch is only logged, so it never blocks the window from closing.
                Bitacora.Escribir("No se pudo abrir BelvatecLite: " + ex.Message);
            }
        }

        private bool Confirmar(string mensaje)
        {
            // Called from the worker thread; Invoke blocks that thread until the user answers on
            // the UI thread.
            return Dispatcher.Invoke(() => MessageBox.Show(this, mensaje, Titulo, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
        }

        /// <summary>
        /// Status messages go to the log and to the screen; BeginInvoke does not wait for the UI
        /// thread.
        /// </summary>
        public void Estado(string mensaje)
        {
            Bitacora.Escribir(mensaje);
            Dispatcher.BeginInvoke(new Action(() => txtEstado.Text = mensaje));
        }

        /// <summary>
        /// Unlike Estado, these frequent messages only reach the screen and are not logged.
        /// </summary>
        public void Avance(string mensaje)
        {
            Dispatcher.BeginInvoke(new Action(() => txtEstado.Text = mensaje));
        }

        public void Porcentaje(double? valor)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Null switches the bar to indeterminate and keeps its last value; any number
                // makes it determinate and sets it.
                barra.IsIndeterminate = valor == null;
                if (valor != null) barra.Value = valor.Value;
            }));
        }

        // Si se llegó acá desde BelvatecLite, al cerrar se vuelve a abrirlo.
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing is refused while an install is running.
            if (_trabajando)
            {
                Avisar("Esperá a que termine la instalación.");
                e.Cancel = true;
                return;
            }
            if (_reabrirBelvatecLite)
            {
                _reabrirBelvatecLite = false;
                AbrirBelvatecLite(_carpetaDesdeBelvatecLite);
            }
            try
            {
                // Removing the scratch folder recursively also deletes downloaded files; failures
                // are only logged so the window still closes.
                if (Directory.Exists(_temporal)) Directory.Delete(_temporal, true);
            }
            catch (Exception ex)
            {
                Bitacora.Escribir("No se pudo limpiar la carpeta temporal: " + ex.Message);
            }
        }
    }
}
