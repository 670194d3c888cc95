/*
 * Reads name, email and password from the registration form and sends them through
 * ApiService.RegisterAsync. On success it closes the dialog with a true result; otherwise it shows
 * the server's message and lets the user try again.
 */
using System.Windows;

namespace AlveRa
{
    public partial class RegisterWindow : Window
    {
        public RegisterWindow()
        {
            InitializeComponent();
        }

        private async void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            string nombre = TxtNombre.Text.Trim();
            string email = TxtEmail.Text.Trim();
            string password = TxtPassword.Password;

            // Name and email are trimmed before this check but the password is not, so a password
            // made only of spaces passes.
            if (string.IsNullOrEmpty(nombre) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                TxtError.Text = "Por favor completa todos los campos.";
                TxtError.Visibility = Visibility.Visible;
                return;
            }

            // The button stays disabled while the request is pending and is enabled again only on
            // the error path.
            BtnRegister.IsEnabled = false;
            TxtError.Visibility = Visibility.Collapsed;

            var api = new ApiService();
            var response = await api.RegisterAsync(nombre, email, password);

            if (response.Status == "success")
            {
                MessageBox.Show(response.Message, "Cuenta creada", MessageBoxButton.OK, MessageBoxImage.Information);
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                TxtError.Text = response.Message;
                TxtError.Visibility = Visibility.Visible;
                BtnRegister.IsEnabled = true;
            }
        }
    }
}
