/*
 * Multi-value converter that turns a connected flag (values[0]) and an optional name (values[1])
 * into a connection status string. The string is built from the current LnApp.LnMain.HostString.
 */
using System;
using System.Windows.Data;

namespace AppLib.Connect
{
    public class ConnectStringConverter : IMultiValueConverter
    {

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values[0] != System.Windows.DependencyProperty.UnsetValue)
            {
                // values[0] must be a boxed bool, or the cast throws. An unset value or false
                // gives the disconnected text.
                if ((bool)values[0])
                {
                    string str;

                    // A host in the Win32 device namespace has its \\.\ prefix removed. For
                    // example, \\.\X is shown as X, and values[1] is ignored.
                    if (LnApp.LnMain.HostString.StartsWith(@"\\.\"))
                    {
                        str = LnApp.LnMain.HostString.Substring(@"\\.\".Length);
                        return string.Format(SharedStrings.Resources.ConnectedTo, str);
                    }
                    else 
                    {
                        // For other hosts, a string name is appended in parentheses. Host h with
                        // name n gives "h ( n ) " inside the connected text. Any non-string,
                        // including null, leaves the host alone.
                        if (values[1] is string)
                        {
                            str = (LnApp.LnMain.HostString) + " ( " + values[1].ToString() + " ) ";
                            return string.Format(SharedStrings.Resources.ConnectedTo, str);
                        }
                        else
                        {
                            str = LnApp.LnMain.HostString;
                            return string.Format(SharedStrings.Resources.ConnectedTo, str);
                        }
                    }

                }
                else
                {
                    return SharedStrings.Resources.Disconnected;
                }
            }
            else
            {
                return SharedStrings.Resources.Disconnected;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
