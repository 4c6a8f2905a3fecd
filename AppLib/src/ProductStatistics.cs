/*
 * Static front end over a MileFen statistics client. Init creates and starts the client and
 * records the current process id, the Log methods forward events tagged with that id as a string,
 * and Stop ends the client. Until Init runs, every Log method does nothing, because each one
 * checks the client for null. The other members find, read and write the small XML files in an
 * application data folder that hold the opt-in flag and the server URL, and they return a success
 * flag or a default instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using MileFen;

namespace AppLib
{
    public static class ProductStatistics
    {
        const string _viewShowKey = "View.Show";
        const string _commandExecuteKey = "Command.Execute";
        const string _processEventKey = "Process.Action";
        const string _processVersionKey = "Process.Version";
        const string _processExceptionKey = "Process.Exception";
        const string _windowShow = "Window.Show";
        const string _windowClose = "Window.Close";

        public const string ENABLE_STATS_CONFIG_FILE_NAME = "ProductStatisticsEnable.config";
        public const string SERVER_URL_STATS_CONFIG_FILE_NAME = "ProductStatisticsServerUrl.config";
        public const string PRODUCT_STATS_CONFIG_FILE_NAME = "productStatisticsConfig.xml";
        public const string PRODUCT_STATS_CACHE_FILE_NAME = "ProductStatistics.cache";

        public const string SERVER_URL = "http://stats.vendor.example";
        private static MileFen.MileFen _stats;

        private static int _processId;

        public static void Init(string tid, string serverUrl, string configFileName, string cacheFileName, string secretInformation)
        {
            _stats = new MileFen.MileFen(tid, serverUrl, secretInformation, configFileName, cacheFileName, null);
            _stats.Start();
            _processId = Process.GetCurrentProcess().Id;
        }

        public static string GetConfigFilePath(string appDataPath)
        {
            return Path.Combine(appDataPath, ENABLE_STATS_CONFIG_FILE_NAME);
        }

        public static string GetConfigUrlFilePath(string appDataPath)
        {
            return Path.Combine(appDataPath, SERVER_URL_STATS_CONFIG_FILE_NAME);
        }

        public static string GetStatsConfig(string appDataPath)
        {
            return Path.Combine(appDataPath, PRODUCT_STATS_CONFIG_FILE_NAME);
        }

        /// <summary>
        /// Does nothing when Init was never called.
        /// </summary>
        public static void Stop()
        {
            _stats?.Exit();
        }

        public static void LogViewShow(string viewName)
        {
            LogEvent(_viewShowKey, viewName);
        }

        public static void LogWindowShow(string viewName)
        {
            LogEvent(_windowShow, viewName);
        }

        public static void LogWindowClose(string viewName)
        {
            LogEvent(_windowClose, viewName);
        }

        public static void LogCommandExecute(string commandName)
        {
            LogEvent(_commandExecuteKey, commandName);
        }

        public static void LogProcessEvent(string value)
        {
            LogEvent(_processEventKey, value);
        }

        /// <summary>
        /// The exception type becomes the event value and the call stack the second value, and the
        /// event is dropped if either is null.
        /// </summary>
        public static void LogProcessException(string callStack, string exceptionType)
        {
            LogEvent(_processExceptionKey, exceptionType, callStack);
        }

        /// <summary>
        /// Sent as a key-value pair rather than as an event.
        /// </summary>
        public static void LogProcessVersion(string version)
        {
            LogKeyVal(_processVersionKey, version);
        }

        public static void LogEvent(string eventType, string value)
        {
            // A null event type or value drops the event silently, so null is never passed to the
            // client.
            if (_stats != null && eventType != null && value != null)
                _stats.LogEventSub(_processId.ToString(), eventType, value);
        }

        public static void LogEvent(string eventType, string value, string value2)
        {
            if (_stats != null && eventType != null && value != null && value2 != null)
                _stats.LogEventSub(_processId.ToString(), eventType, value, value2);
        }

        public static void LogKeyVal(string key, string value)
        {
            // Only a null value is filtered here, and the key goes to the client without a check.
            if (_stats != null && value != null)
                _stats.LogKeyvalSub(_processId.ToString(), key, value);
        }

        /// <summary>
        /// An int value cannot be null, so this overload sends whenever Init has run.
        /// </summary>
        public static void LogKeyVal(string key, int value)
        {
            if (_stats != null)
                _stats.LogKeyvalSub(_processId.ToString(), key, value);
        }

        /// <summary>
        /// Overwrites the opt-in file with a ProductStatisticsConfig that holds the flag. Any
        /// failure, such as a missing folder, returns false.
        /// </summary>
        public static bool SerializeConfig(string appDataPath, bool enableStatistics)
        {
            try
            {
                using (Stream stream = File.Create(GetConfigFilePath(appDataPath)))
                {
                    var serializer = new XmlSerializer(typeof(ProductStatisticsConfig));
                    ProductStatisticsConfig config = new ProductStatisticsConfig();
                    config.SendStatistics = enableStatistics;
                    serializer.Serialize(stream, config);
                    stream.Close();
                }
            }
            catch { return false; }
            return true;
        }

        /// <summary>
        /// Sets enableStatistics to false and returns false when the file is missing or unreadable,
        /// so callers can tell a missing choice from a stored "no".
        /// </summary>
        public static bool DeserializeConfig(string appDataPath, out bool enableStatistics)
        {
            enableStatistics = false;
            try
            {
                using (Stream stream = File.OpenRead(GetConfigFilePath(appDataPath)))
                {
                    var deserializer = new XmlSerializer(typeof(ProductStatisticsConfig));
                    ProductStatisticsConfig productStatisticsConfig = new ProductStatisticsConfig();
                    productStatisticsConfig = deserializer.Deserialize(stream) as ProductStatisticsConfig;
                    enableStatistics = productStatisticsConfig.SendStatistics;
                    stream.Close();
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The argument is used as the folder that holds the URL file. Any failure, including a
        /// missing file, returns the built-in SERVER_URL.
        /// </summary>
        public static string DeserializeServerUrl(string productName)
        {
            string serverUrl = SERVER_URL;
            try
            {
                using (Stream stream = File.OpenRead(GetConfigUrlFilePath(productName)))
                {
                    var deserializer = new XmlSerializer(typeof(ProductStatisticsConfigUrl));
                    ProductStatisticsConfigUrl config = new ProductStatisticsConfigUrl();
                    config = deserializer.Deserialize(stream) as ProductStatisticsConfigUrl;
                    // If the file has no ServerUrl element, the default set by the
                    // ProductStatisticsConfigUrl constructor is kept. If the element is present
                    // but empty, the result is an empty string.
                    serverUrl = config.ServerUrl;
                    stream.Close();
                }

                return serverUrl;
            }
            catch { return serverUrl; }
        }

        /// <summary>
        /// Writes the built-in SERVER_URL over any existing file, so DeserializeServerUrl returns
        /// that value until the file is edited.
        /// </summary>
        public static bool SerializeServerUrl(string productName)
        {
            try
            {
                using (Stream stream = File.Create(GetConfigUrlFilePath(productName)))
                {
                    var serializer = new XmlSerializer(typeof(ProductStatisticsConfigUrl));
                    ProductStatisticsConfigUrl config = new ProductStatisticsConfigUrl();
                    config.ServerUrl = SERVER_URL;
                    serializer.Serialize(stream, config);
                    stream.Close();
                }
            }
            catch { return false; }
            return true;
        }
    }
}
