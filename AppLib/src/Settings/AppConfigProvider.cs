/*
 * Loads and caches one configuration object of type T from an AppConfig.config XML file, creating
 * the file from T's defaults when it is absent, and writes the cached object back on request. Both
 * the load and the save retry up to 10 times with 100 ms pauses on errors other than malformed
 * XML, so a file briefly held by another process does not fail the call. Every T maps to the same
 * file path.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Serialization;

namespace AppLib.Settings
{
    public class AppConfigProvider<T> where T : class
    {
        private static string _path = $"{CommonSettings.ProgramConfigCompanyAndProductAndAppPath}\\AppConfig.config";

        /// <summary>
        /// There is one copy per closed type T, and it stays null until a load succeeds.
        /// </summary>
        static T config;

        public static T GetConfigData
        {
            get
            {
                if (config == null)
                {
                    for (int i = 0; i < 10;)
                    {
                        try
                        {
                            // A missing file is created from a default instance made by
                            // Activator.CreateInstance, which needs a public parameterless
                            // constructor on T.
                            if (!File.Exists(_path))
                            {
                                using (FileStream fs = new FileStream(_path, FileMode.Create))
                                {
                                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                                    config = (T)Activator.CreateInstance(typeof(T));
                                    serializer.Serialize(fs, config);

                                }
                            }
                            else
                            {
                                using (FileStream fs = new FileStream(_path, FileMode.Open, FileAccess.Read))
                                {
                                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                                    config = (T)serializer.Deserialize(fs);
                                }
                            }

                        }
                        catch (InvalidOperationException)
                        {
                            // Malformed or incompatible XML: the defaults are used, and the next
                            // save replaces the file.
                            config = (T)Activator.CreateInstance(typeof(T));
                        }
                        catch
                        {
                            // Other errors, such as an IO or sharing failure, leave config null
                            // and wait before the next attempt.
                            System.Threading.Thread.Sleep(100);
                        }
                        // A successful load ends the loop; after 10 failures to open the file null
                        // is returned and the next access tries again.
                        i = config != null ? 10 : i + 1;
                    }
                }
                return config;
            }
        }

        /// <summary>
        /// Returns false if the file does not exist or all 10 write attempts fail.
        /// </summary>
        public static bool SaveConfigData()
        {
            bool fileOpenException = false;
            for (int i = 0; i < 10;)
            {
                fileOpenException = false;
                try
                {
                    if (!File.Exists(_path))
                    {
                        return false;
                    }
                    else
                    {
                        // The file is deleted and written again with the cached object in its
                        // current state, including any changes callers made to the object returned
                        // by GetConfigData.
                        File.Delete(_path);
                        using (FileStream fs = new FileStream(_path, FileMode.Create))
                        {
                            XmlSerializer serializer = new XmlSerializer(typeof(T));
                            serializer.Serialize(fs, config);
                        }
                    }

                }
                catch
                {
                    fileOpenException = true;
                    System.Threading.Thread.Sleep(100);
                }
                // The flag is reset at the start of each attempt, so only the last attempt decides
                // the result.
                i = !fileOpenException ? 10 : i + 1;
            }
            return !fileOpenException;
        }

    }
}
