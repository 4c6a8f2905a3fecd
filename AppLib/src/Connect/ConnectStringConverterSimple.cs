/*
 * Single-value version of ConnectStringConverter. It maps a connected flag to the connected or
 * disconnected text, using only HostString with any \\.\ prefix removed.
 */
using System;
using System.Windows.Data;

namespace AppLib.Connect
{
    public class ConnectStringConverterSimple : System.Windows.Data.IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string str;
            // The unset check comes first because of short-circuit evaluation. Any other non-bool
            // value still throws on the cast.
            if ((value != System.Windows.DependencyProperty.UnsetValue) && (bool)value)
            {
                if (LnApp.LnMain.HostString.StartsWith(@"\\.\"))
                {
                    str = LnApp.LnMain.HostString.Substring(@"\\.\".Length);
                }
                else
                {
                    str = LnApp.LnMain.HostString;
                }
                return string.Format(SharedStrings.Resources.ConnectedTo, str);
            }
            else
            {
                return SharedStrings.Resources.Disconnected;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
