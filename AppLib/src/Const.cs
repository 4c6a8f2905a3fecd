/*
 * Holds fixed connection defaults (user name, host and ports) for the application. Also provides
 * an attached property that, once set on a Frame, hides its navigation bar and removes each back
 * entry after navigation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace AppLib
{
    public class Const
    {
        public const string DefaultUserName = "Admin";

        public const string DefaultPassword = "brilevio";

        public const string DefaultHost = "127.0.0.1";

        public const int DefaultServerHostPort = 7008;

        public const int DefaultCentralUnitHostPort = 7007;

        public const int DefaulSipLocalPort = 0;
    }

    public static class DisableNavigationInFrame
    {
        /// <summary>
        /// Setting this on any element other than a Frame makes the cast in DisableChanged throw.
        /// </summary>
        public static readonly DependencyProperty DisableProperty = DependencyProperty.RegisterAttached("Disable", typeof(Boolean), typeof(DisableNavigationInFrame), new PropertyMetadata(false, DisableChanged));

        public static bool GetDisable(DependencyObject o)
        {
            return (bool)o.GetValue(DisableProperty);
        }

        public static void SetDisable(DependencyObject o, bool value)
        {
            o.SetValue(DisableProperty, value);
        }

        /// <summary>
        /// Runs whatever the new value is: it subscribes DontNavigate and hides the navigation UI.
        /// </summary>
        public static void DisableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var frame = (Frame)sender;
            frame.Navigated += DontNavigate;
            frame.NavigationUIVisibility = NavigationUIVisibility.Hidden;
        }

        /// <summary>
        /// After each navigation, the entry just left is removed from the journal, so the frame
        /// keeps no back history.
        /// </summary>
        public static void DontNavigate(object sender, NavigationEventArgs e)
        {
            var frame = (Frame)sender;
            frame.NavigationService.RemoveBackEntry();
        }
    }

   
}
