/*
 * Drives the yt-dlp and FFmpeg executables placed next to the application and lists the files they
 * produce. On load it checks a saved session token with the API service and opens the login dialog
 * when the token is missing or rejected; downloads are refused while no token is held. Settings
 * (download folder, audio/video split, genre folders, last updater run) live in a JSON file in
 * application data and are loaded before the file list is filled. Downloads and conversions run
 * their processes on worker threads, send status text back through the dispatcher and refresh the
 * list at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;

namespace AlveRa
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static because the instance field initializers below combine it, and an initializer
        /// cannot read another instance field.
        /// </summary>
        private static readonly string AppDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AlveRa"
        );

        /// <summary>
        /// Replaced as a whole when the settings file parses. The three fields below are copied out
        /// of it on load and back into it on save, so this object holds the persisted values and
        /// the fields hold the live ones.
        /// </summary>
        private UserSettings _userSettings = new UserSettings();

        private readonly string YtdlpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "yt-dlp.exe");
        private readonly string FfmpegPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
        /// <summary>
        /// Default location; LoadUserSettings or the settings dialog can replace it with any path.
        /// </summary>
        private string DownloadFolder = Path.Combine(AppDataFolder, "Videos_Descargados");
        /// <summary>
        /// Passed to the settings dialog; it keeps this fallback text until a status check returns
        /// an expiry.
        /// </summary>
        private string _currentUserExpirationDate = "Permanente / Admin";
        private bool _separateAudioVideo = true;
        private bool _organizeByGenre = false;

        // Ruta del Token de Sesión
        private readonly string TokenFile = Path.Combine(AppDataFolder, "session_token.dat");

        // Géneros musicales disponibles
        private readonly string[] Genres = {
            "Bachata", "Balada", "Cumbia", "Merengue", "Tipico", "Vallenato", "Plena", "Trap", 
            "Reggaeton", "Afro House", "Afro Beats", "Guaracha", "Electronica", "Dembow", "Corridos", 
            "Pop", "Rock", "Hip Hop", "Jazz", "Blues", "Clásica", "Salsa", "Ranchera", "Adoracion", 
            "Trapchata", "Soca", "Haitiano", "Rap", "Voz", "Ponche", "Mix", "Audio"
        };

        /// <summary>
        /// Empty means signed out. The download handlers test only this field, not whether the
        /// server accepted the token.
        /// </summary>
        private string _token = string.Empty;
        private string _currentUserEmail = string.Empty;

        // Rutas de configuración
        private readonly string SettingsFile = Path.Combine(AppDataFolder, "user_settings.json");

        public MainWindow()
        {
            // Settings load before the list refresh because they can change DownloadFolder. The
            // session check waits for Loaded so that the login dialog can take this window as
            // owner. The updater task is not awaited; it catches its own errors.
            InitializeComponent();

            // Asegurar directorios base y cargar configuraciones
            Directory.CreateDirectory(AppDataFolder);
            Directory.CreateDirectory(DownloadFolder);
            LoadUserSettings();

            // The combo box gets a sorted copy; SelectedItem only takes effect when the string
            // matches an entry exactly.
            CmbGenre.ItemsSource = Genres.OrderBy(g => g).ToList();
            CmbGenre.SelectedItem = "Adoracion";

            RefreshFileList();

            this.Loaded += MainWindow_Loaded;

            // Inicialización silenciosa de yt-dlp en segundo plano
            _ = CheckAndUpdateYtdlpAsync();
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            CheckSessionToken();
        }

        /// <summary>
        /// Runs the updater at most once every three days. Example: a last update 2.5 days ago
        /// gives 2.5 &lt; 3, so the method returns at once. LastYtdlpUpdate moves forward only on
        /// exit code 0, so a failed update is tried again on the next start.
        /// </summary>
        private async Task CheckAndUpdateYtdlpAsync()
        {
            try
            {
                // Chequear si han pasado más de 3 días desde la última actualización
                if ((DateTime.Now - _userSettings.LastYtdlpUpdate).TotalDays < 3)
                {
                    return;
                }

                if (!File.Exists(YtdlpPath)) return;

                await Task.Run(() =>
                {
                    var processInfo = new ProcessStartInfo
                    {
                        FileName = YtdlpPath,
                        Arguments = "--update-to master",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };

                    using (var process = Process.Start(processInfo))
                    {
                        // Blocks the pool thread, not the UI, until the updater exits.
                        process?.WaitForExit();
                        if (process?.ExitCode == 0)
                        {
                            _userSettings.LastYtdlpUpdate = DateTime.Now;
                            SaveUserSettings();
                        }
                    }
                });
            }
            catch
            {
                // Actualización silenciosa, manejar errores sin interrumpir la interfaz
            }
        }

        /// <summary>
        /// A stored token is trimmed and sent to the status check. A failed answer, missing user
        /// info or a missing file clears the token file and opens the login dialog, so a rejected
        /// token does not stay on disk.
        /// </summary>
        private async void CheckSessionToken()
        {
            if (File.Exists(TokenFile))
            {
                _token = File.ReadAllText(TokenFile).Trim();
                TxtStatus.Text = "Verificando token de sesión...";

                var api = new ApiService();
                // Task.Run only moves the start of the call off the UI thread. The await resumes
                // on the UI thread before the text blocks are updated.
                var status = await Task.Run(() => api.CheckStatusAsync(_token));

                if (status.Status == "success" && status.UserInfo != null)
                {
                    // Expiry order: FechaExpiracion, then FechaFinPlan, then the fallback text.
                    // Example: an empty FechaExpiracion with FechaFinPlan set shows FechaFinPlan.
                    string exp = !string.IsNullOrEmpty(status.UserInfo.FechaExpiracion) ? status.UserInfo.FechaExpiracion :
                                 !string.IsNullOrEmpty(status.UserInfo.FechaFinPlan) ? status.UserInfo.FechaFinPlan :
                                 "Permanente / Admin";

                    _currentUserEmail = status.UserInfo.Email;
                    _currentUserExpirationDate = exp;
                    TxtWelcome.Text = "¡Bienvenido, " + status.UserInfo.Nombre + "!";
                    TxtStatus.Text = "Membresía activa (" + status.UserInfo.Plan + ") - Expira: " + exp;
                }
                else
                {
                    Logout(false);
                    PromptLogin();
                }
            }
            else
            {
                Logout(false);
                PromptLogin();
            }
        }

        /// <summary>
        /// Deletes the token file so the next start does not reuse it. The session checks pass
        /// false because they open the prompt themselves right after.
        /// </summary>
        private void Logout(bool showLoginPrompt = true)
        {
            if (File.Exists(TokenFile)) File.Delete(TokenFile);
            _token = string.Empty;
            _currentUserEmail = string.Empty;

            TxtWelcome.Text = "¡Bienvenido, Invitado!";
            TxtStatus.Text = "Sesión cerrada.";

            if (showLoginPrompt)
            {
                PromptLogin();
            }
        }

        /// <summary>
        /// The owner is set only when this window is loaded and no other modal loop is running on
        /// the thread; otherwise the dialog opens without an owner. A true result means the login
        /// window wrote the token file, which is re-read and then checked for user data. Any other
        /// result leaves the app signed out.
        /// </summary>
        private void PromptLogin()
        {
            var login = new LoginWindow();
            if (this.IsLoaded && !System.Windows.Interop.ComponentDispatcher.IsThreadModal)
            {
                login.Owner = this;
            }

            bool? loginResult = login.ShowDialog();
            if (loginResult == true)
            {
                if (File.Exists(TokenFile))
                {
                    _token = File.ReadAllText(TokenFile).Trim();
                }
                VerifyTokenAfterLogin();
            }
            else
            {
                TxtStatus.Text = "Sesión no iniciada.";
            }
        }

        /// <summary>
        /// Same status check and expiry order as CheckSessionToken. Here a failed check changes
        /// nothing: the token stays in memory and on disk. It returns at once when no token was
        /// read.
        /// </summary>
        private async void VerifyTokenAfterLogin()
        {
            if (string.IsNullOrEmpty(_token)) return;
            TxtStatus.Text = "Cargando datos de usuario...";

            var api = new ApiService();
            var status = await Task.Run(() => api.CheckStatusAsync(_token));

            if (status.Status == "success" && status.UserInfo != null)
            {
                string exp = !string.IsNullOrEmpty(status.UserInfo.FechaExpiracion) ? status.UserInfo.FechaExpiracion :
                             !string.IsNullOrEmpty(status.UserInfo.FechaFinPlan) ? status.UserInfo.FechaFinPlan :
                             "Permanente / Admin";

                _currentUserEmail = status.UserInfo.Email;
                _currentUserExpirationDate = exp;
                TxtWelcome.Text = "¡Bienvenido, " + status.UserInfo.Nombre + "!";
                TxtStatus.Text = "Membresía activa (" + status.UserInfo.Plan + ") - Expira: " + exp;
            }
        }

        private void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            Logout();
        }

        // ==========================================
        // LÓGICA DE CONFIGURACIONES
        // ==========================================
        private void LoadUserSettings()
        {
            // Any read or parse error is swallowed and the defaults stay. A blank DownloadFolder
            // keeps the default path; a non-blank one is created right away so the later scan and
            // downloads find it.
            try
            {
                if (File.Exists(SettingsFile))
                {
                    var json = File.ReadAllText(SettingsFile);
                    var settings = JsonSerializer.Deserialize<UserSettings>(json);
                    if (settings != null)
                    {
                        _userSettings = settings;

                        if (!string.IsNullOrWhiteSpace(_userSettings.DownloadFolder))
                        {
                            DownloadFolder = _userSettings.DownloadFolder;
                            Directory.CreateDirectory(DownloadFolder);
                        }
                        _separateAudioVideo = _userSettings.SeparateAudioVideo;
                        _organizeByGenre = _userSettings.OrganizeByGenre;
                    }
                }
            }
            catch { }
        }

        private void SaveUserSettings()
        {
            try
            {
                // The live fields are copied in before serializing, so the file records the
                // current folder and toggles together with LastYtdlpUpdate.
                _userSettings.DownloadFolder = DownloadFolder;
                _userSettings.SeparateAudioVideo = _separateAudioVideo;
                _userSettings.OrganizeByGenre = _organizeByGenre;

                var json = JsonSerializer.Serialize(_userSettings, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(SettingsFile, json);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al guardar la configuración: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ==========================================
        // UTILIDADES DE URL
        // ==========================================
        private void BtnClearUrl_Click(object sender, RoutedEventArgs e)
        {
            TxtUrl.Clear();
        }

        private void BtnPasteUrl_Click(object sender, RoutedEventArgs e)
        {
            if (Clipboard.ContainsText())
            {
                TxtUrl.Text = Clipboard.GetText();
            }
        }

        private string SanitizeFilename(string name)
        {
            // Replaces each of \ / : * ? " < > | with an underscore; every other character passes
            // through. Example: "AC/DC - Back: In" becomes "AC_DC - Back_ In".
            return Regex.Replace(name, @"[\\/:*?""<>|]", "_");
        }

        // Evita que un valor rompa las comillas de la línea de comandos
        private static string EscapeArgument(string value)
        {
            // Null becomes empty. Example: the value My "Song"\x becomes My 'Song'x.
            return (value ?? string.Empty).Replace("\\", "").Replace("\"", "'");
        }

        private void SetLoading(bool isLoading, string statusText = "")
        {
            // Runs through Dispatcher.Invoke so it works from worker threads; called on the UI
            // thread, Invoke runs the delegate inline. An empty statusText keeps the current
            // message.
            Dispatcher.Invoke(() =>
            {
                ProgressBar.IsIndeterminate = isLoading;
                if (!string.IsNullOrEmpty(statusText))
                {
                    TxtStatus.Text = statusText;
                }
            });
        }

        /// <summary>
        /// Example: with separation and genre folders on, audio in genre "Salsa" goes to
        /// DownloadFolder\Audio\Salsa. With separation off, every download goes straight into
        /// DownloadFolder. Video never gets a genre folder, and a blank genre becomes "Sin Genero".
        /// The folder is created when missing.
        /// </summary>
        private string GetTargetFolder(bool isAudio, string genre = "Pop")
        {
            string target = DownloadFolder;
            if (_separateAudioVideo)
            {
                target = Path.Combine(DownloadFolder, isAudio ? "Audio" : "Video");
                if (isAudio && _organizeByGenre)
                {
                    var safeGenre = string.IsNullOrWhiteSpace(genre) ? "Sin Genero" : SanitizeFilename(genre);
                    target = Path.Combine(target, safeGenre);
                }
            }

            if (!Directory.Exists(target))
            {
                Directory.CreateDirectory(target);
            }
            return target;
        }

        // ==========================================
        // DESCARGAS NORMAL AUDIO/VIDEO
        // ==========================================
        private async void BtnDownloadVideo_Click(object sender, RoutedEventArgs e)
        {
            // Only the presence of a token is checked. After the login prompt the click ends, so
            // the user must press the button again.
            if (string.IsNullOrEmpty(_token))
            {
                MessageBox.Show("Inicia sesión primero para realizar descargas.", "Sesión requerida", MessageBoxButton.OK, MessageBoxImage.Information);
                PromptLogin();
                return;
            }

            string url = TxtUrl.Text.Trim();
            if (string.IsNullOrEmpty(url)) return;

            SetLoading(true, "Obteniendo formatos y resoluciones...");

            // Keys are labels such as "720p - mp4" shown in the dialog. Each value is a selector
            // that tries AVC video plus m4a audio up to that height, then any video plus audio up
            // to that height, then the single best file. Formats that share a height and extension
            // collapse into the first one seen.
            Dictionary<string, string> formatMap = new Dictionary<string, string>();

            // Any probe failure is swallowed and leaves the map empty. The dialog still opens with
            // no entries, and the fallback selector is used.
            await Task.Run(() =>
            {
                try
                {
                    var processInfo = new ProcessStartInfo
                    {
                        FileName = YtdlpPath,
                        Arguments = $"--dump-json --no-playlist \"{EscapeArgument(url)}\"",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true
                    };

                    using (var process = Process.Start(processInfo))
                    {
                        if (process != null)
                        {
                            // Output is read to the end before WaitForExit, because waiting first
                            // could block once the pipe buffer fills.
                            string jsonResult = process.StandardOutput.ReadToEnd();
                            process.WaitForExit();

                            if (!string.IsNullOrEmpty(jsonResult))
                            {
                                var data = JObject.Parse(jsonResult);
                                var formats = data["formats"];

                                if (formats != null)
                                {
                                    foreach (var format in formats)
                                    {
                                        string vcodec = format["vcodec"]?.ToString();
                                        string height = format["height"]?.ToString() ?? "";

                                        // Audio-only formats report vcodec "none" and are skipped,
                                        // as are formats without a height.
                                        if (vcodec != "none" && format["height"] != null)
                                        {
                                            string ext = format["ext"]?.ToString() ?? "mp4";
                                            string displayStr = height + "p - " + ext;
                                            string cmdStr = $"bestvideo[height<={height}][vcodec^=avc]+bestaudio[ext=m4a]/bestvideo[height<={height}]+bestaudio/best";

                                            if (!formatMap.ContainsKey(displayStr))
                                            {
                                                formatMap.Add(displayStr, cmdStr);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            });

            SetLoading(false, "");

            FormatDialog dialog = new FormatDialog(formatMap.Keys.ToList());
            dialog.Owner = this;
            if (dialog.ShowDialog() == true)
            {
                string selectedFormatStr = dialog.SelectedFormat ?? "";
                // A label that is not in the map, including the empty string, falls back to the
                // best-AVC selector with no height limit.
                string selectedFormatCmd = formatMap.ContainsKey(selectedFormatStr)
                    ? formatMap[selectedFormatStr]
                    : "bestvideo[vcodec^=avc]+bestaudio[ext=m4a]/bestvideo+bestaudio/best";

                SetLoading(true, "Descargando video en " + selectedFormatStr + "...");

                bool downloaded = false;
                try
                {
                    downloaded = await Task.Run(() => DownloadVideoProcess(url, selectedFormatCmd));
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error de descarga: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // downloaded stays false when the process could not start, exited with a non-zero
                // code, or threw.
                SetLoading(false, downloaded ? "¡Descarga de video completada!" : "No se pudo descargar el video.");
                RefreshFileList();
            }
        }

        /// <summary>
        /// Blocks until yt-dlp exits and reports success only for exit code 0. The output template
        /// lets yt-dlp fill in title and extension, and --no-overwrites keeps an existing file with
        /// the same name. Video always goes to the non-audio target folder.
        /// </summary>
        private bool DownloadVideoProcess(string url, string formatCmd)
        {
            string targetFolder = GetTargetFolder(false);
            string outputPath = Path.Combine(targetFolder, "%(title)s.%(ext)s");

            // Both merge and recode target mp4, so the result is mp4 even when the chosen streams
            // come in another container.
            string args = $"-f \"{formatCmd}\" " +
                          $"--merge-output-format mp4 " +
                          $"--recode-video mp4 " +
                          $"-o \"{outputPath}\" --no-overwrites \"{EscapeArgument(url)}\"";

            var processInfo = new ProcessStartInfo
            {
                FileName = YtdlpPath,
                Arguments = args,
                CreateNoWindow = true,
                UseShellExecute = false
            };

            using (var process = Process.Start(processInfo))
            {
                if (process == null) return false;
                process.WaitForExit();
                return process.ExitCode == 0;
            }
        }

        /// <summary>
        /// Handles one link, or a playlist when the URL contains "list=". For a playlist, the list
        /// is flattened, the user picks tracks, quality and genre in a dialog, and each chosen URL
        /// then gets one metadata probe and one extraction run in order. The result flags are set
        /// on the worker thread and read after the await. A failing track marks the run as failed,
        /// but the loop goes on.
        /// </summary>
        private async void BtnDownloadAudio_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_token))
            {
                MessageBox.Show("Inicia sesión primero para realizar descargas.", "Sesión requerida", MessageBoxButton.OK, MessageBoxImage.Information);
                PromptLogin();
                return;
            }

            string url = TxtUrl.Text.Trim();
            if (string.IsNullOrEmpty(url)) return;

            // The quality comes from the selected item's Tag; for example a Tag of "320k" becomes
            // --audio-quality 320k. No selection or no Tag gives 192k. For playlists, the dialog's
            // choices replace both values.
            string selectedQuality = (CmbQuality.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "192k";
            string selectedGenre = CmbGenre.SelectedItem?.ToString() ?? "Pop";
            
            SetLoading(true, "Analizando metadatos y enlaces...");
            bool cancelled = false;
            bool failed = false;

            await Task.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(DownloadFolder);
                    List<string> playlistUrls = new List<string>();

                    if (url.Contains("list="))
                    {
                        var playlistItems = new List<PlaylistItem>();
                        var processInfo = new ProcessStartInfo
                        {
                            FileName = YtdlpPath,
                            Arguments = $"--flat-playlist --dump-json \"{EscapeArgument(url)}\"",
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardOutput = true
                        };

                        using (var process = Process.Start(processInfo))
                        {
                            if (process != null)
                            {
                                string line;
                                // With --flat-playlist and --dump-json, yt-dlp prints one JSON
                                // object per line; lines that do not parse or have no url are
                                // skipped. The artist falls back from uploader to channel, and the
                                // thumbnail is the first entry's url.
                                while ((line = process.StandardOutput.ReadLine()) != null)
                                {
                                    if (string.IsNullOrWhiteSpace(line)) continue;
                                    try
                                    {
                                        var temp = JObject.Parse(line);
                                        var u = temp["url"]?.ToString();
                                        if (!string.IsNullOrEmpty(u)) playlistItems.Add(new PlaylistItem
                                        {
                                            Title = temp.Value<string>("title") ?? "",
                                            Artist = temp.Value<string>("uploader") ?? temp.Value<string>("channel") ?? "",
                                            Url = u,
                                            Duration = temp.Value<string>("duration_string") ?? "",
                                            ThumbnailUrl = temp["thumbnails"]?.FirstOrDefault()?.Value<string>("url") ?? ""
                                        });
                                    }
                                    catch { }
                                }
                                process.WaitForExit();
                            }
                        }

                        // El usuario elige las pistas, la calidad y el género de la lista
                        List<PlaylistItem>? selectedItems = null;
                        // The dialog must be created on the UI thread, so the worker waits inside
                        // Invoke until it closes. Closing without confirming leaves selectedItems
                        // null, which sets cancelled and skips the download loop.
                        Dispatcher.Invoke(() =>
                        {
                            var dialog = new PlaylistSelectionDialog(playlistItems, Genres.OrderBy(g => g).ToList()) { Owner = this };
                            if (dialog.ShowDialog() != true) return;
                            selectedItems = dialog.SelectedItems;
                            selectedQuality = dialog.SelectedAudioQuality;
                            selectedGenre = dialog.SelectedGenre;
                        });
                        if (selectedItems == null) { cancelled = true; return; }
                        playlistUrls.AddRange(selectedItems.Select(item => item.Url));
                    }
                    else
                    {
                        playlistUrls.Add(url);
                    }

                    // For a single link, total is 1. The track number in the tags is the 1-based
                    // position among the selected items: picking the 2nd and 5th playlist entries
                    // gives tracks 1 and 2.
                    int total = playlistUrls.Count;
                    for (int i = 0; i < total; i++)
                    {
                        string currentUrl = playlistUrls[i];
                        string safeUrl = EscapeArgument(currentUrl);

                        // Example: with three tracks, the first pass shows "Procesando pista 1 de
                        // 3...".
                        Dispatcher.Invoke(() => SetLoading(true, $"Procesando pista {i + 1} de {total}..."));

                        string trackTitle = "Sin Título";
                        string trackArtist = "Desconocido";

                        // Obtener metadatos de la pista actual
                        var metaInfo = new ProcessStartInfo
                        {
                            FileName = YtdlpPath,
                            Arguments = $"--dump-json \"{safeUrl}\"",
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardOutput = true
                        };

                        string metaJson = "";
                        using (var process = Process.Start(metaInfo))
                        {
                            if (process != null)
                            {
                                metaJson = process.StandardOutput.ReadToEnd();
                                process.WaitForExit();
                            }
                        }

                        // A failed probe or JSON that does not parse keeps both fallbacks, so the
                        // file is named "Desconocido - Sin Título". The artist field takes
                        // priority over the uploader.
                        if (!string.IsNullOrEmpty(metaJson))
                        {
                            try
                            {
                                var data = JObject.Parse(metaJson);
                                trackTitle = data["title"]?.ToString() ?? "Sin Título";
                                trackArtist = data["artist"]?.ToString() ?? data["uploader"]?.ToString() ?? "Desconocido";
                            }
                            catch { }
                        }

                        // Sanitizar y construir rutas de salida
                        string safeName = SanitizeFilename($"{trackArtist} - {trackTitle}");
                        // Example: artist "Juan", title "Amor/Vida", genre "Salsa" with genre
                        // folders on gives DownloadFolder\Audio\Salsa\Juan - Amor_Vida.%(ext)s.
                        // yt-dlp replaces %(ext)s with the final extension, mp3 after extraction.
                        string targetFolder = GetTargetFolder(true, selectedGenre);
                        string outputPath = Path.Combine(targetFolder, $"{safeName}.%(ext)s");

                        // Inyectar metadatos ID3 directamente en FFmpeg
                        int trackNumber = i + 1;
                        int copyrightYear = DateTime.Now.Year;
                        string metaTitle = EscapeArgument(trackTitle);
                        string metaArtist = EscapeArgument(trackArtist);
                        // Extracts MP3 at the chosen quality, resampled to 44100 Hz, with the
                        // thumbnail converted to jpg and embedded. The Metadata post-processor
                        // arguments overwrite the title, artist, genre and track tags with the
                        // probed values. Inner quotes are written as \" inside the outer quoted
                        // argument; title and artist have been through EscapeArgument, so they
                        // contain no double quote or backslash.
                        string args = $"--ffmpeg-location \"{FfmpegPath}\" " +
                                      $"-x --audio-format mp3 --audio-quality {selectedQuality} " +
                                      $"--embed-thumbnail --convert-thumbnails jpg --add-metadata " +
                                      $"--parse-metadata \"%(title)s:%(meta_title)s\" " +
                                      $"--postprocessor-args \"ExtractAudio:-ar 44100\" " +
                                      $"--postprocessor-args \"Metadata:-metadata title=\\\"{metaTitle}\\\" " +
                                      $"-metadata artist=\\\"{metaArtist}\\\" " +
                                      $"-metadata album_artist=\\\"{metaArtist}\\\" " +
                                      $"-metadata composer=\\\"{metaArtist}\\\" " +
                                      $"-metadata performer=\\\"{metaArtist}\\\" " +
                                      $"-metadata genre=\\\"{selectedGenre}\\\" " +
                                      $"-metadata track=\\\"{trackNumber}\\\" " +
                                      $"-metadata comment=\\\"Optimizado por TorsaVan507.Com\\\" " +
                                      $"-metadata encoded_by=\\\"TorsaVan507\\\" " +
                                      $"-metadata copyright=\\\"{copyrightYear} TorsaVan507, Inc.\\\"\" " +
                                      $"-o \"{outputPath}\" --no-overwrites \"{safeUrl}\"";

                        Dispatcher.Invoke(() => SetLoading(true, $"Descargando audio '{trackTitle}'..."));

                        var processInfo = new ProcessStartInfo
                        {
                            FileName = YtdlpPath,
                            Arguments = args,
                            CreateNoWindow = true,
                            UseShellExecute = false
                        };

                        using (var process = Process.Start(processInfo))
                        {
                            // A process that fails to start skips the track without setting
                            // failed.
                            if (process == null) continue;
                            process.WaitForExit();
                            if (process.ExitCode != 0) failed = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the whole loop; tracks already finished stay on disk.
                    failed = true;
                    Dispatcher.Invoke(() => MessageBox.Show("Error de descarga: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Error));
                }
            });

            // Cancelled takes priority over failed, and failed over success.
            SetLoading(false, cancelled ? "Descarga cancelada." : failed ? "No se pudo descargar el audio." : "¡Audio descargado con éxito!");
            RefreshFileList();
        }

        // ==========================================
        // CONVERSIÓN LOCAL DE ARCHIVOS
        // ==========================================
        private async void BtnConvert_Click(object sender, RoutedEventArgs e)
        {
            // Converts the selected file to MP3 by writing a temporary file and then moving it
            // into place. Keeping the original puts the MP3 in the DownloadFolder root with an "
            // (Audio)" suffix. Replacing puts it in the original's folder and then deletes the
            // original, unless both paths are the same.
            var selectedFile = LstFiles.SelectedItem as FileItem;
            if (selectedFile == null) return;

            string inputPath = selectedFile.FullPath;
            string artist = TxtArtist.Text.Trim();
            string title = TxtTitle.Text.Trim();
            string quality = (CmbQuality.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "192k";
            string genre = CmbGenre.SelectedItem?.ToString() ?? "Pop";

            var result = MessageBox.Show("¿Deseas eliminar el archivo original después de la conversión?\n\n• Sí: Se reemplazará el archivo original por el nuevo MP3.\n• No: Se conservará el original y el nuevo archivo se guardará como '(Audio)'.", "Conservar archivo original", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.Cancel) return;
            // Yes replaces the original and No keeps it.
            bool keepOriginal = result == MessageBoxResult.No;

            SetLoading(true, "Procesando conversión a MP3...");

            await Task.Run(() =>
            {
                try
                {
                    string oldFilename = Path.GetFileNameWithoutExtension(inputPath);
                    
                    // Both artist and title must be non-empty to build "Artist - Title"; otherwise
                    // the input name is reused. Example: "clip.mp4" with an empty artist, keeping
                    // the original, gives "clip (Audio).mp3".
                    string finalTitle = !string.IsNullOrEmpty(artist) && !string.IsNullOrEmpty(title) 
                                        ? $"{artist} - {title}" 
                                        : oldFilename;
                    
                    if (keepOriginal) { finalTitle += " (Audio)"; }
                    
                    string finalFilename = SanitizeFilename(finalTitle) + ".mp3";
                    // Al reemplazar, el MP3 ocupa la carpeta del original
                    string finalPath = Path.Combine(keepOriginal ? DownloadFolder : Path.GetDirectoryName(inputPath)!, finalFilename);
                    
                    // Generar ruta temporal para asegurar que FFmpeg no falle por archivos iguales
                    string tempFilename = $"temp_{Guid.NewGuid().ToString().Substring(0, 8)}.mp3";
                    // The temporary file always sits in DownloadFolder, even when the final path
                    // is in another folder; File.Move then relocates it.
                    string tempPath = Path.Combine(DownloadFolder, tempFilename);

                    // -vn drops video, -ab sets the bitrate from the quality Tag, -ar resamples to
                    // 44100 Hz, and -y lets FFmpeg overwrite the temporary path.
                    string args = $"-i \"{inputPath}\" -vn -ab {quality} -ar 44100 " +
                                  $"-metadata artist=\"{EscapeArgument(artist)}\" -metadata title=\"{EscapeArgument(title)}\" -metadata genre=\"{genre}\" " +
                                  $"\"{tempPath}\" -y";

                    var processInfo = new ProcessStartInfo
                    {
                        FileName = FfmpegPath,
                        Arguments = args,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };

                    using (var process = Process.Start(processInfo))
                    {
                        process?.WaitForExit();
                    }

                    // The exit code is not read: a non-empty temporary file counts as success. An
                    // existing file at the final path is deleted first because File.Move does not
                    // overwrite. If that delete fails, File.Move throws and the outer catch
                    // reports it.
                    if (File.Exists(tempPath) && new FileInfo(tempPath).Length > 0)
                    {
                        if (File.Exists(finalPath))
                        {
                            try { File.Delete(finalPath); } catch { }
                        }
                        File.Move(tempPath, finalPath);
                        // El original se borra solo cuando el MP3 ya está en su sitio (y no es él mismo)
                        if (!keepOriginal && File.Exists(inputPath) && !string.Equals(inputPath, finalPath, StringComparison.OrdinalIgnoreCase))
                        {
                            try { File.Delete(inputPath); } catch { }
                        }
                    }
                    else
                    {
                        // A leftover temporary file is removed, and the input is never touched on
                        // this path.
                        if (File.Exists(tempPath)) File.Delete(tempPath);
                        Dispatcher.Invoke(() => MessageBox.Show("No se pudo generar el archivo MP3. El archivo original no fue alterado.", "Error en conversión", MessageBoxButton.OK, MessageBoxImage.Error));
                    }
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() => MessageBox.Show("Error al procesar el archivo: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error));
                }
            });

            SetLoading(false, "¡Proceso completado!");
            RefreshFileList();
        }

        // ==========================================
        // GESTIÓN DE LA LISTA
        // ==========================================
        private void RefreshFileList()
        {
            // Touches LstFiles, so it must run on the UI thread; each caller here does. Files are
            // collected recursively, so Audio\Genre subfolders are included. Size example:
            // 5,242,880 bytes / 1,048,576 gives "5.00 MB".
            LstFiles.Items.Clear();
            if (!Directory.Exists(DownloadFolder)) return;

            var dir = new DirectoryInfo(DownloadFolder);
            foreach (var file in dir.GetFiles("*.*", SearchOption.AllDirectories))
            {
                LstFiles.Items.Add(new FileItem
                {
                    Nombre = file.Name,
                    Fecha = file.CreationTime.ToString("yyyy-MM-dd HH:mm"),
                    Tamano = $"{file.Length / (1024.0 * 1024.0):F2} MB",
                    FullPath = file.FullName
                });
            }
        }

        /// <summary>
        /// Splits at the first " - " only. Example: "Juan - Amor - En Vivo.mp3" gives artist "Juan"
        /// and title "Amor - En Vivo". A name without the separator clears the artist and uses the
        /// name without its extension as the title.
        /// </summary>
        private void LstFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool hasSelection = LstFiles.SelectedItem != null;
            BtnDelete.IsEnabled = hasSelection;
            BtnConvert.IsEnabled = hasSelection;

            if (hasSelection)
            {
                var fileEntry = LstFiles.SelectedItem as FileItem;
                if (fileEntry != null)
                {
                    if (fileEntry.Nombre.Contains(" - "))
                    {
                        string[] parts = fileEntry.Nombre.Split(new[] { " - " }, 2, StringSplitOptions.None);
                        TxtArtist.Text = parts[0];
                        TxtTitle.Text = Path.GetFileNameWithoutExtension(parts[1]);
                    }
                    else
                    {
                        TxtArtist.Text = string.Empty;
                        TxtTitle.Text = Path.GetFileNameWithoutExtension(fileEntry.Nombre);
                    }
                }
            }
        }

        private void LstFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var selectedItem = LstFiles.SelectedItem as FileItem;
            // Passes the file to explorer with shell execute, which opens it in its associated
            // program.
            if (selectedItem != null && File.Exists(selectedItem.FullPath))
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"\"{selectedItem.FullPath}\"",
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("No se pudo reproducir el archivo: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!Directory.Exists(DownloadFolder))
                {
                    Directory.CreateDirectory(DownloadFolder);
                }

                string targetFolder = DownloadFolder;
                // Opens the Video or Audio subfolder only when exactly one of them exists; with
                // both or neither, the root opens.
                if (_separateAudioVideo)
                {
                    string videoDir = Path.Combine(DownloadFolder, "Video");
                    string audioDir = Path.Combine(DownloadFolder, "Audio");
                    bool hasVideo = Directory.Exists(videoDir);
                    bool hasAudio = Directory.Exists(audioDir);
                    if (hasVideo && !hasAudio) targetFolder = videoDir;
                    else if (hasAudio && !hasVideo) targetFolder = audioDir;
                }

                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"\"{targetFolder}\"", UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo abrir la carpeta: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = LstFiles.SelectedItem as FileItem;
            // Deletes the file from disk after a Yes, then rebuilds the whole list instead of
            // removing the single entry.
            if (selectedItem != null && MessageBox.Show($"¿Eliminar {selectedItem.Nombre}?", "Confirmar", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                try
                {
                    File.Delete(selectedItem.FullPath);
                    RefreshFileList();
                }
                catch (Exception ex) { MessageBox.Show(ex.Message); }
            }
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshFileList();
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // The dialog receives the live values. On OK it either logs out, which opens the login
            // prompt, or applies the folder and toggles, creates the folder, saves and rescans.
            // Any other result changes nothing.
            var window = new SettingsWindow(_currentUserEmail, _currentUserExpirationDate, DownloadFolder, _separateAudioVideo, _organizeByGenre);
            window.Owner = this;
            bool? result = window.ShowDialog();

            if (result == true)
            {
                if (window.LogoutRequested)
                {
                    Logout();
                }
                else
                {
                    DownloadFolder = window.SelectedFolderPath;
                    _separateAudioVideo = window.SeparateAudioVideo;
                    _organizeByGenre = window.OrganizeByGenre;

                    if (!Directory.Exists(DownloadFolder))
                    {
                        Directory.CreateDirectory(DownloadFolder);
                    }
                    SaveUserSettings();
                    RefreshFileList();
                }
            }
        }

        private void OpenSocialLink_Click(object sender, RoutedEventArgs e)
        {
            // The link comes from the button's Tag; a button without a string Tag does nothing.
            if (sender is Button btn && btn.Tag is string url)
            {
                OpenUrl(url);
            }
        }

        private void OpenUrl(string url)
        {
            try
            {
                // Passes the link to explorer with shell execute, which opens it in the default
                // handler.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{url}\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo abrir el enlace: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
