using System.Windows;
using System.Windows.Controls;

namespace AppLib.SharedStyles
{
    /// <summary>
    /// Flat button; its look is its default style in Themes/Generic.xaml.
    /// </summary>
    public class MetroBtn : Button
    {
        static MetroBtn()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MetroBtn), new FrameworkPropertyMetadata(typeof(MetroBtn)));
        }
    }
}
