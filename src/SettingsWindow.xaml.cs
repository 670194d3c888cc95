/*
 * A settings dialog that shows the signed-in account and its expiry, lets the user pick a download
 * folder and two download options, and can update the yt-dlp.exe beside the program. The
 * constructor copies the caller's values into the controls. After the dialog closes, the read-only
 * properties read those controls back. Save and log-out both close with DialogResult true, so
 * LogoutRequested is what tells them apart; Cancel closes with false.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace AlveRa
{
    public partial class SettingsWindow : Window
    {
        public bool LogoutRequested { get; private set; }
        /// <summary>
        /// Returns whatever the text box holds, which may name a folder that does not exist yet.
        /// </summary>
        public string SelectedFolderPath => TxtDownloadPath.Text;
        /// <summary>
        /// IsChecked is a nullable bool, so a box in the indeterminate (null) state is reported as
        /// unchecked.
        /// </summary>
        public bool SeparateAudioVideo => ChkSeparateAudioVideo.IsChecked ?? false;
        public bool OrganizeByGenre => ChkOrganizeByGenre.IsChecked ?? false;

        public SettingsWindow(string userEmail, string expirationDate, string currentFolder, bool separateAudioVideo = true, bool organizeByGenre = false)
        {
            InitializeComponent();
            TxtUserAccount.Text = string.IsNullOrEmpty(userEmail) ? "Sin Sesión Activa" : userEmail;
            TxtExpirationDate.Text = string.IsNullOrEmpty(expirationDate) ? "Expiración: Desconocida" : "Expiración: " + expirationDate;
            TxtDownloadPath.Text = currentFolder;
            ChkSeparateAudioVideo.IsChecked = separateAudioVideo;
            ChkOrganizeByGenre.IsChecked = organizeByGenre;
        }

        private void BtnBrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            // Opens at the current path when it exists on disk, and otherwise at the user's
            // Documents folder.
            OpenFolderDialog folderDialog = new OpenFolderDialog
            {
                Title = "Selecciona la carpeta principal de descargas",
                InitialDirectory = Directory.Exists(TxtDownloadPath.Text) ? TxtDownloadPath.Text : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            if (folderDialog.ShowDialog() == true)
            {
                string selectedPath = folderDialog.FolderName;
                // Guarantees the chosen path ends in an AlveRa folder: picking C:\Videos yields
                // C:\Videos\AlveRa, while C:\Videos\AlveRa stays unchanged. The folder itself is
                // not created here.
                if (!string.Equals(Path.GetFileName(selectedPath), "AlveRa", StringComparison.OrdinalIgnoreCase))
                {
                    selectedPath = Path.Combine(selectedPath, "AlveRa");
                }
                TxtDownloadPath.Text = selectedPath;
            }
        }

        private async void BtnUpdateYtdlp_Click(object sender, RoutedEventArgs e)
        {
            string ytdlpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "yt-dlp.exe");
            if (!File.Exists(ytdlpPath))
            {
                MessageBox.Show("No se encontró el ejecutable yt-dlp.exe.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Disabling the button before the await stops a second click from starting another
            // update while the first is still running.
            BtnUpdateYtdlp.IsEnabled = false;
            BtnUpdateYtdlp.Content = "Actualizando...";

            // The process is started and awaited inside Task.Run so the window stays responsive,
            // and the button changes after the await run back on the UI thread. A start that
            // throws, a null Process or any other exception counts as failure, since
            // process?.ExitCode == 0 is false when process is null.
            bool success = await Task.Run(() =>
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = ytdlpPath,
                        Arguments = "--update-to master",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    using (Process process = Process.Start(psi))
                    {
                        process?.WaitForExit();
                        return process?.ExitCode == 0;
                    }
                }
                catch { return false; }
            });

            BtnUpdateYtdlp.IsEnabled = true;
            BtnUpdateYtdlp.Content = "Actualizar";

            if (success)
                MessageBox.Show("¡yt-dlp se ha actualizado correctamente!", "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show("No se pudo actualizar el motor. Intenta de nuevo más tarde.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void BtnLogoutSettings_Click(object sender, RoutedEventArgs e)
        {
            LogoutRequested = true;
            this.DialogResult = true;
            this.Close();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Saving only closes the dialog, and the chosen values stay in the controls for the
            // public properties to read.
            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
