/*
 * Shows an ad link and, once the user opens it, counts down a set number of seconds before closing
 * with a true dialog result. The Closed handler records any close so the countdown can end without
 * touching DialogResult.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace AlveRa
{
    public partial class AdWindow : Window
    {
        private readonly string _adUrl;
        private int _secondsLeft;
        private bool _closed;

        public AdWindow(string adUrl, int seconds)
        {
            InitializeComponent();
            _adUrl = adUrl;
            _secondsLeft = seconds;
            // Set however the window closes, including the title bar button during the countdown.
            Closed += (s, e) => _closed = true;
        }

        private async void BtnOpenAd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = _adUrl, UseShellExecute = true });
            }
            catch { }

            // Disabling the button keeps a second click from starting another loop on the same
            // counter.
            BtnOpenAd.IsEnabled = false;
            TxtTimer.Visibility = Visibility.Visible;

            // With seconds = 3 the text shows 3, 2, 1 about a second apart; zero or less goes
            // straight to closing.
            while (_secondsLeft > 0)
            {
                TxtTimer.Text = $"Descarga habilitada en: {_secondsLeft} segundos...";
                await Task.Delay(1000);
                _secondsLeft--;
            }

            // Cerrada por el usuario durante la cuenta: ya no admite DialogResult
            if (_closed) return;
            this.DialogResult = true;
            this.Close();
        }
    }
}
