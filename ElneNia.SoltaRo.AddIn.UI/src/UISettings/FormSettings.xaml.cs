/*
 * Code-behind for the settings window over a SettingsViewClass. Test and Save delegate to the view
 * and report the outcome in a message box, and Cancel clears the view's Changed flag before
 * closing.
 */
using System.Windows;

namespace ElneNia.SoltaRo.AddIn.UI.UISettings
{
    /// <summary>
    /// Interaction logic for FormSettings.xaml: Test pings the server with the edited values, Save
    /// stores them, Cancel drops the edits.
    /// </summary>
    public partial class FormSettings : Window
    {
        private const string MessageBoxTitle = "SoltaRo Settings";

        public FormSettings()
        {
            InitializeComponent();
        }

        private SettingsViewClass View => (SettingsViewClass)DataContext;

        private void Test_Click(object sender, RoutedEventArgs e)
        {
            // When ValidateSettings returns false, this handler shows nothing.
            if (View.ValidateSettings())
            {
                MessageBox.Show("The SoltaRo server answered.", MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!View.SaveSettings())
            {
                MessageBox.Show("The settings could not be saved.", MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Clearing Changed before Close marks the edits as dropped for any code that reads the
            // view after the window closes.
            View.Changed = false;
            Close();
        }
    }
}
