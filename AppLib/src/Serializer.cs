/*
 * Reads and writes objects as XML files with XmlSerializer and reports failure through a bool
 * instead of exceptions. The Deserialize methods also make sure the instance is not null
 * afterwards, falling back to the type's public parameterless constructor when the file could not
 * supply one.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Reflection;

namespace AppLib
{
    public class Serializer
    {
        /// <summary>
        /// If loading fails but instance already held a value, that value is kept and false is
        /// returned. Only a null instance is replaced with a new default object, and that case also
        /// returns false.
        /// </summary>
        public static bool Deserialize<T>(string file, ref T instance)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            bool deserializeSucceeded = true;
            Stream loadConfigFile = null;
            try
            {
                // FileShare.ReadWrite lets the file be opened while another process has it open
                // for writing.
                loadConfigFile = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                instance = (T)serializer.Deserialize(loadConfigFile);
            }
            catch
            {
                deserializeSucceeded = false;
            }
            finally
            {
                if (loadConfigFile != null)
                    loadConfigFile.Close();
            }
            if (instance == null)
            {
                deserializeSucceeded = false;
                // An empty type array finds only a public parameterless constructor. Without one
                // the method throws, even though load failures are otherwise reported through the
                // return value.
                ConstructorInfo info = typeof(T).GetConstructor(new Type[0]);
                if (info == null)
                    throw new Exception(string.Format("Non parametric constructor was not found for type '{0}'", typeof(T)));

                instance = (T)info.Invoke(new object[0]);
            }
            return deserializeSucceeded;
        }

        public static bool Deserialize(Type type, string file, ref object instance)
        {
            XmlSerializer serializer = new XmlSerializer(type);
            bool deserializeSucceeded = true;
            Stream loadConfigFile = null;
            try
            {
                loadConfigFile = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                instance = serializer.Deserialize(loadConfigFile);
            }
            catch
            {
                deserializeSucceeded = false;
            }
            finally
            {
                if (loadConfigFile != null)
                    loadConfigFile.Close();
            }
            if (instance == null)
            {
                deserializeSucceeded = false;
                ConstructorInfo info = type.GetConstructor(new Type[0]);
                if (info == null)
                    throw new Exception(string.Format("Non parametric constructor was not found for type '{0}'", type));

                instance = info.Invoke(new object[0]);
            }
            return deserializeSucceeded;
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, and any exception, whether from building the
        /// serializer or from writing, returns false.
        /// </summary>
        public static bool Serialize(Type type, string file, object instance)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(type);
                using (Stream fileStream = new FileStream(file, FileMode.Create))
                    serializer.Serialize(fileStream, instance);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The instance is serialized as type T, whatever its static type here.
        /// </summary>
        public static bool Serialize<T>(string file, object instance)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                using (Stream fileStream = new FileStream(file, FileMode.Create))
                    serializer.Serialize(fileStream, instance);
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
