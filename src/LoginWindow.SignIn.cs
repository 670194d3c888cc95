/*
 * Signs a user in and keeps the e-mail for later runs. The constructor creates the
 * application-data folder, sets the token and config paths inside it and fills the form from the
 * saved JSON config. A submit checks the fields and calls the login service. On an accepted status
 * that carries a token, it writes the token file, saves or deletes the config according to the
 * checkbox, and closes with DialogResult true. The caller then reads the token file. Closing sets
 * false, and switching to registration sets null before the registration dialog opens.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace AlveRa
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Roaming application-data folder; the main window builds the same path, which is how both
        /// windows reach the same token file.
        /// </summary>
        private readonly string AppFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AlveRa"
        );
        private readonly string TokenFile;
        private readonly string ConfigFile;

        public LoginWindow()
        {
            InitializeComponent();
            // Created before any file is written so that saving the token or config cannot fail on
            // a missing folder; the call does nothing when the folder already exists.
            Directory.CreateDirectory(AppFolder);
            TokenFile = Path.Combine(AppFolder, "session_token.dat");
            ConfigFile = Path.Combine(AppFolder, "user_login_config.json");

            // Runs after InitializeComponent because it writes into TxtEmail and ChkRemember.
            LoadLoginConfig();
        }

        private void BtnSubmit_Click(object sender, RoutedEventArgs e)
        {
            ExecuteLogin();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Each key is optional, and a null email becomes an empty text. If remember_me is not a
        /// JSON boolean, GetBoolean throws and the catch leaves the checkbox unchanged, while an
        /// e-mail already read stays filled in.
        /// </summary>
        private void LoadLoginConfig()
        {
            try
            {
                if (File.Exists(ConfigFile))
                {
                    string json = File.ReadAllText(ConfigFile);
                    using JsonDocument doc = JsonDocument.Parse(json);
                    JsonElement root = doc.RootElement;

                    if (root.TryGetProperty("email", out JsonElement emailElem))
                    {
                        TxtEmail.Text = emailElem.GetString() ?? "";
                    }

                    if (root.TryGetProperty("remember_me", out JsonElement rememberElem))
                    {
                        ChkRemember.IsChecked = rememberElem.GetBoolean();
                    }
                }
            }
            catch
            {
                // Ignorar archivos corruptos o no accesibles
            }
        }

        /// <summary>
        /// Only a checked box writes the file; an unchecked one deletes any earlier copy so the
        /// e-mail is not prefilled next time. Write errors are swallowed, so a sign-in still
        /// completes when the config cannot be saved.
        /// </summary>
        private void SaveLoginConfig(string email, bool remember)
        {
            try
            {
                if (remember)
                {
                    var config = new
                    {
                        email = email,
                        remember_me = remember
                    };
                    string json = JsonSerializer.Serialize(config);
                    File.WriteAllText(ConfigFile, json);
                }
                else
                {
                    if (File.Exists(ConfigFile))
                    {
                        File.Delete(ConfigFile);
                    }
                }
            }
            catch
            {
                // Manejo seguro de errores de escritura en disco
            }
        }

        /// <summary>
        /// The submit button is disabled while the request is pending so a second click cannot
        /// start a parallel login; every failure path enables it again and restores its label.
        /// </summary>
        private async void ExecuteLogin()
        {
            // Only the e-mail is trimmed; the password is sent exactly as typed.
            string email = TxtEmail.Text.Trim();
            string password = TxtPassword.Password;
            bool rememberMe = ChkRemember.IsChecked == true;

            TxtError.Visibility = Visibility.Collapsed;

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                TxtError.Text = "Por favor completa todos los campos.";
                TxtError.Visibility = Visibility.Visible;
                return;
            }

            BtnSubmit.IsEnabled = false;
            BtnText.Text = "Iniciando sesión...";

            var api = new ApiService();
            var response = await api.LoginAsync(email, password);

            // Two statuses count as success, but an empty token is treated as a failure even then,
            // and the server message is shown instead.
            if ((response.Status == "success" || response.Status == "success_with_hwid_update") && !string.IsNullOrEmpty(response.Token))
            {
                try
                {
                    // The token must be on disk before the dialog closes, because the main window
                    // reads this file as soon as ShowDialog returns true.
                    File.WriteAllText(TokenFile, response.Token);
                    SaveLoginConfig(email, rememberMe);

                    this.DialogResult = true;
                    this.Close();
                }
                catch (Exception ex)
                {
                    TxtError.Text = "Error al guardar token local: " + ex.Message;
                    TxtError.Visibility = Visibility.Visible;
                    BtnSubmit.IsEnabled = true;
                    BtnText.Text = "Ingresar";
                }
            }
            else
            {
                TxtError.Text = response.Message;
                TxtError.Visibility = Visibility.Visible;
                BtnSubmit.IsEnabled = true;
                BtnText.Text = "Ingresar";
            }
        }

        private void BtnSwitchToRegister_Click(object sender, RoutedEventArgs e)
        {
            // Null reports neither success nor cancel to the caller; the registration window opens
            // modally only after this one has closed, and it gets the same owner.
            this.DialogResult = null;
            this.Close();
            var regWindow = new RegisterWindow();
            if (this.Owner != null)
            {
                regWindow.Owner = this.Owner;
            }
            regWindow.ShowDialog();
        }
    }
}
