using System.Windows;
using System.Windows.Controls;

namespace HyperV_Mon
{
    /// <summary>
    /// Interaction logic for AboutLPGraphs.xaml
    /// </summary>
    public partial class AboutLPGraphs : Window
    {
        /// <summary>
        /// Window whose layout comes from AboutLPGraphs.xaml; InitializeComponent loads it.
        /// </summary>
        public AboutLPGraphs()
        {
            InitializeComponent();
        }
    }
}
