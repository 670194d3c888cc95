/*
 * Runs a modal dialog where the user checks playlist entries, filters them by text and picks
 * either audio options (quality, genre) or video options (format, container). The constructor
 * chooses the mode and fills the matching combo boxes. Search only swaps the list's source, while
 * _allItems keeps the full set and the check state. Download gathers checked entries and the
 * chosen options into public properties and closes with a true result, so callers should read them
 * only then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace AlveRa
{
    public partial class PlaylistSelectionDialog : Window
    {
        private bool _isAudioMode;

        /// <summary>
        /// Forwards with audio mode on, so the second list fills the genre box.
        /// </summary>
        public PlaylistSelectionDialog(List<PlaylistItem> items, List<string> genres) : this(items, genres, true)
        {
        }
        /// <summary>
        /// Filtered views hold the same item objects, so a checkbox ticked while a search is active
        /// changes the entry here.
        /// </summary>
        private List<PlaylistItem> _allItems = new List<PlaylistItem>();
        public List<PlaylistItem> SelectedItems { get; private set; } = new List<PlaylistItem>();

        public string SelectedAudioQuality { get; private set; } = "320k";
        public string SelectedGenre { get; private set; } = "Pop";

        // Propiedades flexibles para formatos de video seleccionados
        public string SelectedVideoFormatKey { get; private set; } = string.Empty;
        public string SelectedVideoContainer { get; private set; } = "mp4";

        public PlaylistSelectionDialog(List<PlaylistItem> items, List<string> options, bool isAudioMode = true)
        {
            InitializeComponent();
            _isAudioMode = isAudioMode;

            _allItems = items ?? new List<PlaylistItem>();
            LstPlaylist.ItemsSource = _allItems;

            if (_isAudioMode)
            {
                // Modo Audio
                PnlAudioOptions.Visibility = Visibility.Visible;
                PnlVideoOptions.Visibility = Visibility.Collapsed;

                CmbGenre.ItemsSource = options;
                if (options != null && options.Count > 0)
                {
                    // Prefers "Adoracion" when offered, otherwise the first option: ["Pop","Rock"]
                    // selects "Pop".
                    CmbGenre.SelectedItem = options.Contains("Adoracion") ? "Adoracion" : options.FirstOrDefault();
                }
            }
            else
            {
                // Modo Video
                PnlAudioOptions.Visibility = Visibility.Collapsed;
                PnlVideoOptions.Visibility = Visibility.Visible;

                // With null or empty options the format box stays empty and Download falls back to
                // "Mejor Calidad".
                if (options != null && options.Count > 0)
                {
                    CmbVideoFormats.ItemsSource = options;
                    CmbVideoFormats.SelectedIndex = 0; // Selecciona el primer formato por defecto
                }
            }
        }

        private void ChkSelectAll_Click(object sender, RoutedEventArgs e)
        {
            bool state = ChkSelectAll.IsChecked ?? false;
            // Covers every entry, including ones hidden by the current search.
            foreach (var item in _allItems)
            {
                item.IsSelected = state;
            }
            // PlaylistItem raises no change notifications, so bound checkboxes only show the new
            // state after this refresh.
            LstPlaylist.Items.Refresh();
        }

        private void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Both sides are lowercased, so "  LOVE " becomes "love" and matches the title "Lovely
            // Day".
            string filter = TxtSearch.Text.Trim().ToLower();
            if (string.IsNullOrEmpty(filter))
            {
                LstPlaylist.ItemsSource = _allItems;
            }
            else
            {
                LstPlaylist.ItemsSource = _allItems.Where(i => 
                    i.Title.ToLower().Contains(filter) || 
                    i.Artist.ToLower().Contains(filter)
                ).ToList();
            }
        }

        private void BtnDownload_Click(object sender, RoutedEventArgs e)
        {
            // Reads _allItems rather than the shown list, so checked entries hidden by a search
            // are still included.
            SelectedItems = _allItems.Where(i => i.IsSelected).ToList();

            if (SelectedItems.Count == 0)
            {
                MessageBox.Show("Selecciona al menos un elemento para descargar.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_isAudioMode)
            {
                // Quality comes from the selected ComboBoxItem's Tag; no selection or no Tag gives
                // "320k".
                SelectedAudioQuality = (CmbAudioQuality.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "320k";
                SelectedGenre = CmbGenre.SelectedItem?.ToString() ?? "Pop";
            }
            else
            {
                SelectedVideoFormatKey = CmbVideoFormats.SelectedItem?.ToString() ?? "Mejor Calidad";
                SelectedVideoContainer = (CmbVideoContainer.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "mp4";
            }

            DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }
    }
}
