using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace AlveRa
{
    public partial class LoginWindow : Window
    {
        private static readonly string AppDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AlveRa");

        private readonly string TokenFile = Path.Combine(AppDataFolder, "session_token.dat");

        public LoginWindow()
        {
            InitializeComponent();
        }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            string email = TxtEmail.Text.Trim();
            // Trimming changes the password sent, so passwords with leading or trailing spaces are
            // sent without them.
            string password = TxtPassword.Password.Trim();

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                TxtError.Text = "Por favor ingresa tu correo y contraseña.";
                return;
            }

            BtnLogin.IsEnabled = false;
            TxtError.Text = "Autenticando...";

            var api = new ApiService();
            // The login runs on a pool thread; the code after the await touches controls, so it
            // must stay on the UI thread.
            var result = await Task.Run(() => api.LoginAsync(email, password));

            // Both checks are needed: a success status without a token leaves the window open and
            // shows the message.
            if (result.Status == "success" && !string.IsNullOrEmpty(result.Token))
            {
                // Guardar token localmente
                Directory.CreateDirectory(AppDataFolder);
                // Overwrites any previous token as plain text; the folder is created first because
                // the write fails if it is missing.
                File.WriteAllText(TokenFile, result.Token);
                
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                TxtError.Text = result.Message ?? "Credenciales incorrectas.";
                BtnLogin.IsEnabled = true;
            }
        }

        private void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            // Abrimos el plan de suscripción en el navegador por defecto
            OpenUrl("https://vendor.example/plans.php");
        }

        private void OpenLink_Click(object sender, RoutedEventArgs e)
        {
            // Buttons without a string Tag do nothing.
            if (sender is Button btn && btn.Tag is string url)
            {
                OpenUrl(url);
            }
        }

        private void OpenUrl(string url)
        {
            try
            {
                // The URL is quoted so explorer receives it as one argument.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{url}\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo abrir el enlace: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
