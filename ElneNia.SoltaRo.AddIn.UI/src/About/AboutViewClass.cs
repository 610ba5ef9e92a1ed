/*
 * Reads the running assembly's version when constructed and shows it in a modal FormAbout window
 * that binds to this object as its data context.
 */
using System.Reflection;
using System.Windows;

namespace ElneNia.SoltaRo.AddIn.UI.About
{
    public class AboutViewClass
    {
        public AboutViewClass()
        {
            Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public string Version { get; set; }


        public void ShowView()
        {
            var window = new FormAbout {DataContext = this};
            window.ShowDialog();
        }
    }
}
