/*
 * Code-behind for a dialog that shows a title in a label and exposes its checkbox state through
 * StatsEnabled.
 */
namespace AppLib
{
    public partial class EnableProductStatistics
    {
        public bool StatsEnabled
        {
            get
            {
                return checkBox.IsChecked.Value;
            }
            set
            {
                checkBox.IsChecked = value;
            }
        }

        public EnableProductStatistics(string title)
        {
            InitializeComponent();
            label1.Content = title;
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog, which then returns
            // true.
            DialogResult = true;
        }
    }
}
