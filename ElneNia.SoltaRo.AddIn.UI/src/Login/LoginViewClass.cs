using ElneNia.SoltaRo.AddIn.UI.Internal;

namespace ElneNia.SoltaRo.AddIn.UI.Login
{
    /// <summary>
    /// View model of the logon dialog: the user name shown and the session the entered credentials go
    /// to. The dialog stays open until the session is connected or the user cancels.
    /// </summary>
    public class LoginViewClass
    {
        public string UserId { get; set; }

        internal UserSession CachedUserSession { get; set; }

        public void ShowView()
        {
            var window = new FormLogin { DataContext = this };
            window.ShowDialog();
        }

        /// <summary>
        /// Hands the credentials to the session, which reports a refused logon itself; true once connected.
        /// </summary>
        public bool Login(string password)
        {
            CachedUserSession.SetUserLoginData(UserId, password);
            return CachedUserSession.ConnectedToSoltaRo;
        }
    }
}
