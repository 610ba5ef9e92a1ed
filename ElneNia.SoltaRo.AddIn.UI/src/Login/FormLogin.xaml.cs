/*
 * Code-behind for a login window. Connect passes the password box text to the LoginViewClass in
 * DataContext and closes only when Login returns true, so a failed attempt leaves the window open
 * for another try.
 */
using System.Windows;

namespace ElneNia.SoltaRo.AddIn.UI.Login
{
    /// <summary>
    /// Interaction logic for FormLogin.xaml
    /// </summary>
    public partial class FormLogin : Window
    {
        public FormLogin()
        {
            InitializeComponent();
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            if (((LoginViewClass)DataContext).Login(TxtPassword.Password))
            {
                Close();
            }
        }
    }
}
