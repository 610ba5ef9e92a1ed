/*
 * Code-behind for the about window, which closes from its close button or from the Escape key.
 */
using System.Windows;
using System.Windows.Input;
using ElneNia.SoltaRo.AddIn.Data;

namespace ElneNia.SoltaRo.AddIn.UI.About
{
    /// <summary>
    /// Interaction logic for FormAbout.xaml
    /// </summary>
    public partial class FormAbout : Window
    {
        public FormAbout()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Every other key is ignored, so Escape is the only keyboard shortcut that closes this
        /// dialog.
        /// </summary>
        private void FormAbout_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
