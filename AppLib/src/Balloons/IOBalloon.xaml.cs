using System.Windows;
using System.Windows.Controls;

namespace AppLib.Balloons
{
    /// <summary>
    /// Interaction logic for IOBalloon.xaml
    /// </summary>
    public partial class IOBalloon : UserControl
    {
        public IOBalloon()
        {
            // Loads the XAML layout; named elements are null before this call.
            this.InitializeComponent();
        }
    }
}
