using System; // main
using System.Configuration; // main
using System.Windows;

namespace HyperV_Mon
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// No startup code here; App.xaml's StartupUri opens Window1.xaml.
        /// </summary>
        public App()
        {
        }
    }
}
