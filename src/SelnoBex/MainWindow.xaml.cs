/*
 * Runs a desktop window that detects a connected controller through the MTP service, lists mission
 * candidates from its waypoint folder, copies each mission's preview image into a local cache,
 * copies a chosen mission to a folder the user picks and saves a text diagnostic report. On load
 * it starts a local bridge server that shares the same service object, then runs detection. When a
 * scan reports the waypoint folder, listing runs next, and listing starts preview loading without
 * awaiting it. The last scan result and the two entry lists are shared state, read by button
 * enabling and by the diagnostic report. SetBusy wraps each long operation, disabling buttons
 * while it runs and afterwards re-enabling them from the stored scan and the grid selection.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SelnoBex.Models;
using SelnoBex.Services;

namespace SelnoBex
{
    /// <summary>
    /// Logica de interacao para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One service instance is handed to the bridge server as well, so the window and the
        /// server reach the device through the same object.
        /// </summary>
        private readonly ShellMtpService _mtp = new();
        /// <summary>
        /// Shown in the grid and in the report's mission section; ListMissionsAsync fills it and
        /// _rawEntries from the same result, so both hold the same entries.
        /// </summary>
        private readonly List<MtpEntry> _entries = new();
        private readonly List<MtpEntry> _rawEntries = new();
        /// <summary>
        /// Created on the first Loaded event and nullable, so Closed disposes it only if it was
        /// ever created.
        /// </summary>
        private BridgeLocalServer? _server;
        /// <summary>
        /// Null until a detection succeeds; a later detection that throws leaves the earlier value
        /// in place, and SetBusy and the report keep reading it.
        /// </summary>
        private DeviceScanResult? _lastScan;

        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;
        }

        /// <summary>
        /// The null check keeps a repeated Loaded event from building a second server.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_server is null)
            {
                _server = new BridgeLocalServer(_mtp, message =>
                {
                    // Log writes to a UI control, so the server's callback goes through
                    // Dispatcher.Invoke to run it on the window's thread whatever thread the
                    // server logs from.
                    Dispatcher.Invoke(() => Log(message));
                });
            }

            // The server is started before the first scan, so until DetectDeviceAsync calls
            // SetScan it has no scan result.
            _server.Start();
            await DetectDeviceAsync();
        }

        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            _server?.Dispose();
        }


        private async void DetectButton_Click(object sender, RoutedEventArgs e)
        {
            await DetectDeviceAsync();
        }

        /// <summary>
        /// Only errors from detection and the status update reach the catch here, because
        /// ListMissionsAsync catches its own; on error the LEDs and checks go offline, but
        /// _lastScan is not cleared.
        /// </summary>
        private async Task DetectDeviceAsync()
        {
            SetBusy(true);
            Log("Iniciando detecção do DJI RC 2...");

            try
            {
                _lastScan = await _mtp.DetectAsync();
                // The server receives the new scan before the window's status is updated from it.
                _server?.SetScan(_lastScan);
                UpdateStatus(_lastScan);
                Log(_lastScan.Message);

                if (_lastScan.WaypointDetected)
                {
                    Log(@"Caminho encontrado: Android\data\dji.go.v5\files\waypoint");
                    // The nested call runs its own SetBusy(true) and SetBusy(false); the outer
                    // finally then calls SetBusy(false) again, which has the same effect.
                    await ListMissionsAsync();
                }
            }
            catch (Exception ex)
            {
                Log("ERRO: " + ex.Message);
                MessageBox.Show(ex.Message, "SelnoBex", MessageBoxButton.OK, MessageBoxImage.Error);
                SetDeviceOffline();
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void ListButton_Click(object sender, RoutedEventArgs e)
        {
            await ListMissionsAsync();
        }

        private async Task ListMissionsAsync()
        {
            SetBusy(true);
            Log("Lendo diretório waypoint...");

            try
            {
                // Both lists are cleared and refilled only after the call returns, so a failed
                // listing leaves the previous entries in the grid.
                var entries = await _mtp.ListMissionCandidatesAsync();
                _entries.Clear();
                _entries.AddRange(entries);
                _rawEntries.Clear();
                _rawEntries.AddRange(entries);

                // List<T> raises no change notifications, and assigning the same instance again
                // would not count as a change, so the source is cleared first to make the grid
                // rebuild its rows.
                MissionGrid.ItemsSource = null;
                MissionGrid.ItemsSource = _entries;
                MissionCountText.Text = $"{_entries.Count} voo(s) carregado(s) do DJI Fly";
                Log($"Listagem rapida concluida. {_entries.Count} missoes avaliadas.");
                Log($"Missões DJI Fly candidatas: {_entries.Count}.");
                // The match is case-insensitive, so "A.KMZ" and "b.kmz" both count.
                Log($"Arquivos KMZ encontrados: {_rawEntries.Count(x => x.Name.EndsWith(".kmz", StringComparison.OrdinalIgnoreCase))}");
                // The task is discarded, so previews keep loading after the busy state ends; its
                // exceptions are caught inside LoadPreviewImagesAndRefreshAsync and logged, so
                // none goes unobserved.
                _ = LoadPreviewImagesAndRefreshAsync(_entries);

            }
            catch (Exception ex)
            {
                Log("ERRO: " + ex.Message);
                MessageBox.Show(ex.Message, "Erro ao listar missões", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async Task LoadPreviewImagesAndRefreshAsync(List<MtpEntry> missions)
        {
            try
            {
                await LoadPreviewImagesAsync(missions);
                // Items.Refresh makes the grid read each row again, so the preview fields set on
                // the entries appear.
                MissionGrid.Items.Refresh();
            }
            catch (Exception ex)
            {
                Log("Previews não carregados: " + ex.Message);
            }
        }

        /// <summary>
        /// Each mission with a preview path gets its own folder, for example
        /// ...\SelnoBex\previews\abc for MissionId "abc". The folder is deleted and recreated, so
        /// files left by an earlier run are removed. A failure for one mission sets its status,
        /// logs it and moves on to the next; only a failure to create the cache root reaches the
        /// caller.
        /// </summary>
        private async Task LoadPreviewImagesAsync(List<MtpEntry> missions)
        {
            var previewRoot = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SelnoBex",
                "previews");

            System.IO.Directory.CreateDirectory(previewRoot);

            foreach (var mission in missions)
            {
                if (string.IsNullOrWhiteSpace(mission.PreviewRelativePath))
                {
                    mission.PreviewStatus = "Preview não encontrado";
                    continue;
                }

                try
                {
                    var destination = System.IO.Path.Combine(previewRoot, mission.MissionId);

                    if (System.IO.Directory.Exists(destination))
                        System.IO.Directory.Delete(destination, true);

                    System.IO.Directory.CreateDirectory(destination);

                    // The copy's returned path is what gets checked, so the device-side file name
                    // does not have to match any image extension.
                    var extractedPath = await _mtp.CopyToComputerAsync(mission.PreviewRelativePath, destination);
                    var normalizedPath = NormalizePreviewFile(extractedPath);

                    if (normalizedPath is null)
                    {
                        mission.PreviewStatus = "Preview detectado, formato não exibível";
                        continue;
                    }

                    mission.PreviewPath = normalizedPath;
                    mission.HasPreviewImage = true;
                    mission.PreviewStatus = "Preview carregado";
                }
                catch (Exception ex)
                {
                    mission.PreviewStatus = "Preview indisponível: " + ex.Message;
                    Log($"Preview não carregado para {mission.MissionId}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Returns null when the file is missing or its leading bytes match none of the three
        /// signatures checked, tested in order with the first match winning. On a match it copies
        /// the file beside itself as "preview" plus the mapped extension, so a file starting FF D8
        /// FF becomes &lt;dir&gt;\preview.jpg. The whole file is read, but only the first 16 bytes
        /// are kept. The second branch requires at least 8 bytes, though it compares only four.
        /// </summary>
        private static string? NormalizePreviewFile(string path)
        {
            if (!System.IO.File.Exists(path))
                return null;

            var bytes = System.IO.File.ReadAllBytes(path).Take(16).ToArray();

            string? extension = null;

            if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
                extension = ".jpg";
            else if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
                extension = ".png";
            else if (bytes.Length >= 2 && bytes[0] == 0x42 && bytes[1] == 0x4D)
                extension = ".bmp";

            if (extension is null)
                return null;

            var normalizedPath = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(path)!,
                "preview" + extension);

            System.IO.File.Copy(path, normalizedPath, overwrite: true);
            return normalizedPath;
        }

        /// <summary>
        /// Copy is enabled only while a mission row is selected; SetBusy applies the same rule when
        /// an operation ends.
        /// </summary>
        private void MissionGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CopyButton.IsEnabled = MissionGrid.SelectedItem is MtpEntry;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            // A missing selection or a cancelled folder dialog returns before SetBusy, so the
            // window state is left as it was.
            if (MissionGrid.SelectedItem is not MtpEntry selected)
                return;

            var dialog = new OpenFolderDialog
            {
                Title = "Selecione onde salvar o backup"
            };

            if (dialog.ShowDialog() != true)
                return;

            SetBusy(true);
            Log("Copiando do DJI RC 2: " + selected.RelativePath);

            try
            {
                var output = await _mtp.CopyToComputerAsync(selected.RelativePath, dialog.FolderName);
                Log("Cópia concluída:");
                Log(output);

                // The SHA-256 is computed only when the returned path is an existing file, and it
                // is only logged, never compared with anything.
                if (System.IO.File.Exists(output))
                {
                    var shaForLog = ShellMtpService.CalculateSha256(output);
                    Log("SHA-256:");
                    Log(shaForLog);
                }

                MessageBox.Show("Arquivo copiado com sucesso.", "SelnoBex", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Log("ERRO AO COPIAR: " + ex.Message);
                MessageBox.Show(ex.Message, "Falha na cópia", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetBusy(false);
            }
        }


        /// <summary>
        /// The report has five sections in a fixed order: header, device, expected path, missions
        /// and waypoint content, then the full log text as it stands. The two entry lists hold the
        /// same items but print different columns. A write failure shows a message box but adds no
        /// log line.
        /// </summary>
        private void DiagnosticButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Salvar diagnóstico",
                Filter = "Arquivo de texto (*.txt)|*.txt",
                FileName = $"SelnoBex-Diagnostic-{DateTime.Now:yyyyMMdd-HHmmss}.txt"
            };

            if (dialog.ShowDialog() != true)
                return;

            try
            {
                var builder = new StringBuilder();
                builder.AppendLine("SELNOBEX - DIAGNÓSTICO");
                builder.AppendLine("========================================");
                builder.AppendLine();
                builder.AppendLine($"Data: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
                builder.AppendLine($"Windows: {Environment.OSVersion}");
                builder.AppendLine($".NET: {Environment.Version}");
                builder.AppendLine($"Computador: {Environment.MachineName}");
                builder.AppendLine();
                builder.AppendLine("DISPOSITIVO");
                builder.AppendLine("----------------------------------------");

                // The report can be saved before any detection has run, so a null scan gets its
                // own line.
                if (_lastScan is null)
                {
                    builder.AppendLine("Nenhuma detecção executada.");
                }
                else
                {
                    builder.AppendLine($"DeviceDetected: {_lastScan.DeviceDetected}");
                    builder.AppendLine($"DeviceName: {_lastScan.DeviceName}");
                    builder.AppendLine($"StorageDetected: {_lastScan.StorageDetected}");
                    builder.AppendLine($"Storage: {_lastScan.StorageName}");
                    builder.AppendLine($"AndroidDetected: {_lastScan.AndroidDetected}");
                    builder.AppendLine($"DjiFlyDetected: {_lastScan.DjiFlyDetected}");
                    builder.AppendLine($"WaypointDetected: {_lastScan.WaypointDetected}");
                    builder.AppendLine($"Message: {_lastScan.Message}");
                }

                builder.AppendLine();
                builder.AppendLine("CAMINHO ESPERADO");
                builder.AppendLine("----------------------------------------");
                builder.AppendLine(@"Android\data\dji.go.v5\files\waypoint");
                builder.AppendLine();
                builder.AppendLine("MISSÕES DJI FLY DETECTADAS");
                builder.AppendLine("----------------------------------------");

                foreach (var item in _entries)
                    builder.AppendLine($"{item.Type}\t{item.RelativePath}\t{item.Details}");

                builder.AppendLine();
                builder.AppendLine("CONTEÚDO WAYPOINT");
                builder.AppendLine("----------------------------------------");

                foreach (var item in _rawEntries)
                    builder.AppendLine($"{item.Type}\t{item.Size}\t{item.ModifiedText}\t{item.RelativePath}");

                builder.AppendLine();
                builder.AppendLine("LOG");
                builder.AppendLine("----------------------------------------");
                builder.AppendLine(LogBox.Text);

                System.IO.File.WriteAllText(dialog.FileName, builder.ToString(), Encoding.UTF8);
                Log("Diagnóstico salvo: " + dialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// A detected device turns both LEDs the same green and falls back to "DJI RC 2" when the
        /// reported name is blank. Otherwise SetDeviceOffline resets everything, and the three
        /// flags are then written again from the result.
        /// </summary>
        private void UpdateStatus(DeviceScanResult result)
        {
            if (result.DeviceDetected)
            {
                DeviceLed.Fill = new SolidColorBrush(Color.FromRgb(24, 134, 75));
                DeviceStatus.Text = "Conectado ao DJI RC 2";
                DeviceNameText.Text = string.IsNullOrWhiteSpace(result.DeviceName) ? "DJI RC 2" : result.DeviceName;
            }
            else
            {
                SetDeviceOffline();
            }

            AndroidStatus.Text = result.AndroidDetected ? "✓" : "—";
            AndroidStatus.Foreground = result.AndroidDetected ? Brushes.Green : Brushes.Gray;

            DjiFlyStatus.Text = result.DjiFlyDetected ? "✓" : "—";
            DjiFlyStatus.Foreground = result.DjiFlyDetected ? Brushes.Green : Brushes.Gray;

            WaypointStatus.Text = result.WaypointDetected ? "✓" : "—";
            WaypointStatus.Foreground = result.WaypointDetected ? Brushes.Green : Brushes.Gray;

            // The list button follows the waypoint flag alone, whether or not a device was
            // detected.
            ListButton.IsEnabled = result.WaypointDetected;
            ServerLed.Fill = result.DeviceDetected
                ? new SolidColorBrush(Color.FromRgb(24, 134, 75))
                : Brushes.Gray;
            BottomStatus.Text = result.Message;
        }

        /// <summary>
        /// Called from the detection catch as well. It leaves ServerLed, DeviceNameText and
        /// BottomStatus untouched, so after a failed detection those keep their earlier values.
        /// </summary>
        private void SetDeviceOffline()
        {
            DeviceLed.Fill = Brushes.Gray;
            DeviceStatus.Text = "RC 2 offline";
            AndroidStatus.Text = "—";
            DjiFlyStatus.Text = "—";
            WaypointStatus.Text = "—";
            AndroidStatus.Foreground = Brushes.Gray;
            DjiFlyStatus.Foreground = Brushes.Gray;
            WaypointStatus.Foreground = Brushes.Gray;
            ListButton.IsEnabled = false;
            CopyButton.IsEnabled = false;
        }

        /// <summary>
        /// Ending busy recomputes the buttons from current state instead of restoring earlier
        /// values: listing needs the stored scan's waypoint flag to be true, and copying needs a
        /// selected entry.
        /// </summary>
        private void SetBusy(bool busy)
        {
            Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            DetectButton.IsEnabled = !busy;

            if (busy)
            {
                ListButton.IsEnabled = false;
                CopyButton.IsEnabled = false;
            }
            else
            {
                ListButton.IsEnabled = _lastScan?.WaypointDetected == true;
                CopyButton.IsEnabled = MissionGrid.SelectedItem is MtpEntry;
            }
        }

        /// <summary>
        /// Must run on the UI thread because it appends to LogBox; ScrollToEnd keeps the newest
        /// line visible.
        /// </summary>
        private void Log(string message)
        {
            var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
            LogBox.AppendText(line + Environment.NewLine);
            LogBox.ScrollToEnd();
        }
    }
}
