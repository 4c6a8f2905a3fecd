namespace AppLib.SharedStrings
{
    /// <summary>
    /// Strongly typed access to Resources.resx (written in the style of the resource designer's class).
    /// </summary>
    public class Resources
    {
        static System.Resources.ResourceManager resourceMan;

        public static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new System.Resources.ResourceManager("AppLib.SharedStrings.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        public static System.Globalization.CultureInfo Culture { get; set; }

        public static string LoggingIn { get { return ResourceManager.GetString("LoggingIn", Culture); } }
        public static string AuthorizationHostError { get { return ResourceManager.GetString("AuthorizationHostError", Culture); } }
        public static string ConnectingTo { get { return ResourceManager.GetString("ConnectingTo", Culture); } }
        public static string BusyProgressDone { get { return ResourceManager.GetString("BusyProgressDone", Culture); } }
        public static string ConnectedTo { get { return ResourceManager.GetString("ConnectedTo", Culture); } }
        public static string Disconnected { get { return ResourceManager.GetString("Disconnected", Culture); } }
        public static string ServisToolPrint { get { return ResourceManager.GetString("ServisToolPrint", Culture); } }
        public static string Page { get { return ResourceManager.GetString("Page", Culture); } }
        public static string AppNameServiceTool { get { return ResourceManager.GetString("AppNameServiceTool", Culture); } }
        public static string ConnectViewUsbDetectedList { get { return ResourceManager.GetString("ConnectViewUsbDetectedList", Culture); } }
        public static string ConnectViewConnectionTcpList { get { return ResourceManager.GetString("ConnectViewConnectionTcpList", Culture); } }
    }
}
