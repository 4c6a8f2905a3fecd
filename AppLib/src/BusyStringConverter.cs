/*
 * Multi-value converter that builds a status line from a text (values[0]) and an integer
 * percentage (values[1]). It returns null when either binding value is still unset.
 */
using System;
using System.Windows.Data;


namespace AppLib
{
    public class BusyStringConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if ((values != null) && (System.Windows.DependencyProperty.UnsetValue != values[0]) &&
                (System.Windows.DependencyProperty.UnsetValue != values[1]))
            {
                var str = values[0] == null ? "" : values[0].ToString();

                // values[1] must be a boxed int, or the cast throws. For example, text "Saving"
                // with 40 gives "Saving, 40%", and 100 gives "Saving, " plus the done resource
                // text. A value of 0 or below returns the text alone, and a null text becomes "".
                if ((int)values[1] > 0)
                {
                    return str + ", " + ((int)values[1]==100?SharedStrings.Resources.BusyProgressDone:(values[1].ToString() + "%"));
                }
                else
                {
                    return str.ToString();
                }
            }
            else
            {
                return null;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
