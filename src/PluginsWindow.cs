/*
 * Checks a remote plugin service for four executables and installs or updates them. After the
 * window loads, CheckPluginsAsync stores the reply in _remoteData and UpdatePluginRow sets each
 * row's label and button from file presence and the recorded version. A button click reads its key
 * from Tag, downloads key.exe into the plugins folder, records the version in _localConfig and
 * saves that to a JSON file. Paths use the packaged app data folders when available, else one
 * folder under the user's roaming AppData.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlveRa
{
    public partial class PluginsWindow : Window
    {
        private const string UpdateApiUrl = "https://plugins.example/plugins_update.php";
        /// <summary>
        /// Shared by every instance of the window; the User-Agent header is sent with each request.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { DefaultRequestHeaders = { { "User-Agent", "C# App" } } };
        /// <summary>
        /// Static initializers run in textual order, so these two must stay above the paths built
        /// from them, or Path.Combine would get null.
        /// </summary>
        private static readonly string RoamingFolder = GetRoamingDataFolder();
        private static readonly string LocalFolder = GetLocalDataFolder();
        private static readonly string PluginsFolder = Path.Combine(LocalFolder, "plugins");
        private static readonly string PluginsConfigFile = Path.Combine(RoamingFolder, "plugins_config.json");
        
        private static string GetLocalDataFolder()
        {
            // ApplicationData.Current throws when the process has no package identity; both
            // fallbacks then give the same folder, holding plugins and config together.
            try { return Windows.Storage.ApplicationData.Current.LocalFolder.Path; }
            catch { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlveRa"); }
        }

        private static string GetRoamingDataFolder()
        {
            try { return Windows.Storage.ApplicationData.Current.RoamingFolder.Path; }
            catch { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlveRa"); }
        }

        private PluginApiResponse? _remoteData;
        private LocalPluginsConfig _localConfig = new LocalPluginsConfig();

        public PluginsWindow()
        {
            InitializeComponent();
            // Creates the folder if absent, so later downloads can write into it.
            Directory.CreateDirectory(PluginsFolder);
            LoadLocalConfig();
            // Runs after loading, so the window is shown while the network request is pending.
            this.Loaded += async (s, e) => await CheckPluginsAsync();
        }

        private void LoadLocalConfig()
        {
            try
            {
                if (File.Exists(PluginsConfigFile))
                {
                    string json = File.ReadAllText(PluginsConfigFile);
                    // A missing, unreadable or invalid file leaves the empty default; JSON "null"
                    // also yields an empty config.
                    _localConfig = JsonSerializer.Deserialize<LocalPluginsConfig>(json) ?? new LocalPluginsConfig();
                }
            }
            catch { }
        }

        private void SaveLocalConfig()
        {
            try
            {
                // Write errors are swallowed, so a recorded version may exist only in memory until
                // the next successful save.
                string json = JsonSerializer.Serialize(_localConfig, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(PluginsConfigFile, json);
            }
            catch { }
        }

        public async Task CheckPluginsAsync()
        {
            ProgressBar.IsIndeterminate = true;
            TxtStatus.Text = "Consultando servidor...";

            try
            {
                string jsonResponse = await client.GetStringAsync(UpdateApiUrl);
                _remoteData = JsonSerializer.Deserialize<PluginApiResponse>(jsonResponse);

                // Any other status or missing data leaves rows untouched and the status text still
                // shows the query message.
                if (_remoteData?.Status == "success" && _remoteData.Data != null)
                {
                    // Procesar cada uno dinámicamente
                    UpdatePluginRow("yt-dlp", TxtVerYtdlp, BtnYtdlp);
                    UpdatePluginRow("ffmpeg", TxtVerFfmpeg, BtnFfmpeg);
                    UpdatePluginRow("ffplay", TxtVerFfplay, BtnFfplay);
                    UpdatePluginRow("ffprobe", TxtVerFfprobe, BtnFfprobe);

                    TxtStatus.Text = "Verificación de plugins completada.";
                }
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"Error al verificar plugins: {ex.Message}";
            }
            finally
            {
                ProgressBar.IsIndeterminate = false;
            }
        }

        private void UpdatePluginRow(string key, TextBlock txtVersion, Button btn)
        {
            // Installed state needs both the file on disk and a recorded version; either alone is
            // not enough.
            bool exists = File.Exists(Path.Combine(PluginsFolder, $"{key}.exe"));
            _localConfig.InstalledVersions.TryGetValue(key, out string? localVer);
            localVer ??= "No Instalado";

            // The callers only reach this once _remoteData is set; a key absent from the reply
            // shows "Desconocida".
            string remoteVer = (_remoteData!.Data.ContainsKey(key)) ? _remoteData.Data[key].Version : "Desconocida";
            
            txtVersion.Text = $"Local: {localVer} | Web: {remoteVer}";

            // No file means install; file present with local "1.2" against web "1.3", or with no
            // record, means update; only an exact match disables the button.
            if (!exists)
            {
                btn.Content = "Instalar";
                btn.IsEnabled = true;
                btn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0DCAF0"));
            }
            else if (localVer != remoteVer)
            {
                btn.Content = "Actualizar";
                btn.IsEnabled = true;
                btn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107"));
            }
            else
            {
                btn.Content = "Estable";
                btn.IsEnabled = false;
                btn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#198754"));
            }
        }

        private async void BtnDownloadPlugin_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string key)
            {
                // Tag carries the plugin key; clicks before a successful check or for a key the
                // server did not list do nothing.
                if (_remoteData == null || !_remoteData.Data.ContainsKey(key)) return;

                var item = _remoteData.Data[key];
                string targetPath = Path.Combine(PluginsFolder, $"{key}.exe");
                string url = item.DownloadUrl;
                string archLabel = Environment.Is64BitOperatingSystem ? "x64" : "x86";

                btn.IsEnabled = false;
                ProgressBar.IsIndeterminate = true;
                TxtStatus.Text = $"Descargando {key}.exe ({archLabel})...";

                try
                {
                    // The whole file is buffered in memory, and the version is recorded only after
                    // the write succeeds.
                    byte[] fileBytes = await client.GetByteArrayAsync(url);
                    await File.WriteAllBytesAsync(targetPath, fileBytes);

                    _localConfig.InstalledVersions[key] = item.Version;
                    SaveLocalConfig();

                    TxtStatus.Text = $"¡{key}.exe ({archLabel}) instalado con éxito!";
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error al descargar {key}: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    ProgressBar.IsIndeterminate = false;
                    // Volver a evaluar estado del botón
                    UpdatePluginRow(key, GetTextBlockByKey(key), btn);
                }
            }
        }

        /// <summary>
        /// Finds the version label for a key; unknown keys fall back to the first row's label.
        /// </summary>
        private TextBlock GetTextBlockByKey(string key)
        {
            return key switch
            {
                "yt-dlp" => TxtVerYtdlp,
                "ffmpeg" => TxtVerFfmpeg,
                "ffplay" => TxtVerFfplay,
                "ffprobe" => TxtVerFfprobe,
                _ => TxtVerYtdlp
            };
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
