/*
 * A modal picker lists the caller's format options after a default entry and exposes the chosen
 * text through SelectedFormat once it closes with a true result.
 */
using System.Collections.Generic;
using System.Windows;

namespace AlveRa
{
    public partial class FormatDialog : Window
    {
        public string SelectedFormat { get; private set; }

        /// <summary>
        /// The caller's list is changed in place, so passing the same list again adds a second
        /// default entry.
        /// </summary>
        public FormatDialog(List<string> options)
        {
            InitializeComponent();
            
            // Añadir opción por defecto al principio
            options.Insert(0, "Mejor calidad (Por defecto)");
            CmbFormats.ItemsSource = options;
            CmbFormats.SelectedIndex = 0;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // SelectedFormat stays null after cancel or when nothing is selected.
            SelectedFormat = CmbFormats.SelectedItem?.ToString();
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
