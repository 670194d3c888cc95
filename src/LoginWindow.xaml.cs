/*
 * Button handlers hand a URL to explorer.exe through the shell, and any launch failure becomes a
 * warning box rather than an exception.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace AlveRa
{
    public partial class LoginWindow : Window
    {
        private void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            // Abrimos el plan de suscripción en el navegador por defecto
            OpenUrl("https://vendor.example/plans.php");
        }

        private void OpenLink_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag holds a string opens anything; any other sender or tag is
            // ignored without notice.
            if (sender is Button btn && btn.Tag is string url)
            {
                OpenUrl(url);
            }
        }

        private void OpenUrl(string url)
        {
            try
            {
                // The quotes around the URL keep it as one argument even when it contains spaces.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{url}\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // Catching here stops a launch error from escaping the click handler.
                MessageBox.Show("No se pudo abrir el enlace: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
