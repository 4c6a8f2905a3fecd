/*
 * Converts objects to and from XML with XmlSerializer: in memory as strings, through a
 * caller-supplied XmlWriter or XmlReader, or as files. Overloads that take extra types get their
 * serializer from a shared cache through GetSerializer, and the others construct a new
 * XmlSerializer on each call. The string overloads create and dispose their own StringWriter or
 * StringReader, while the XmlWriter and XmlReader overloads leave the caller's object open. SaveAs
 * and Open add file handling around the writer and reader overloads, and use the cached path only
 * when extraTypes is not null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace AppLib
{
    public class GenericSerializer
    {
        // XmlSerializer reuses its generated assembly only for the plain (type) constructor. With
        // extra types every new instance generates and loads another one, so those are kept here.
        static readonly Dictionary<string, XmlSerializer> serializers = new Dictionary<string, XmlSerializer>();

        /// <summary>
        /// The key is the root type's assembly-qualified name followed by each extra type's, joined
        /// with '|', so root R with extras A, B gives "R|A|B". Listing the same types as B, A gives
        /// a different key and a separate serializer. A null array and an empty array both give
        /// just the root name, so they share one entry. The lookup and the construction both run
        /// under the dictionary lock, so concurrent callers never create two serializers for the
        /// same key.
        /// </summary>
        static XmlSerializer GetSerializer(Type type, Type[] extraTypes)
        {
            string key = type.AssemblyQualifiedName;
            if (extraTypes != null)
                foreach (Type t in extraTypes)
                    key += "|" + t.AssemblyQualifiedName;
            lock (serializers)
            {
                XmlSerializer serializer;
                if (!serializers.TryGetValue(key, out serializer))
                {
                    serializer = new XmlSerializer(type, extraTypes);
                    serializers.Add(key, serializer);
                }
                return serializer;
            }
        }

        /// <summary>
        /// The result is the text collected in the StringWriter, whose encoding is UTF-16, so the
        /// XML declaration names utf-16 rather than the encoding a file would use.
        /// </summary>
        public static string Serialize<T>(T obj)
        {
            XmlSerializer serializer = null;
            StringWriter writer = null;

            try
            {
                serializer = new XmlSerializer(typeof(T));
                writer = new StringWriter();
                serializer.Serialize(writer, obj);
                writer.Flush();
                return writer.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                    writer.Dispose();
                }
            }
        }

        public static string Serialize<T>(T obj, Type[] extraTypes)
        {
            XmlSerializer serializer = null;
            StringWriter writer = null;

            try
            {
                serializer = GetSerializer(typeof(T), extraTypes);
                writer = new StringWriter();
                serializer.Serialize(writer, obj);
                writer.Flush();
                return writer.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                    writer.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes into the caller's writer without flushing or closing it, so the caller owns the
        /// writer's lifetime.
        /// </summary>
        public static void Serialize<T>(T obj, XmlWriter writer)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            serializer.Serialize(writer, obj);
        }

        public static void Serialize<T>(T obj, XmlWriter writer, Type[] extraTypes)
        {
            XmlSerializer serializer = GetSerializer(typeof(T), extraTypes);
            serializer.Serialize(writer, obj);
        }

        public static T Deserialize<T>(XmlReader reader)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(reader);
        }

        public static T Deserialize<T>(XmlReader reader, Type[] extraTypes)
        {
            XmlSerializer serializer = GetSerializer(typeof(T), extraTypes);
            return (T)serializer.Deserialize(reader);
        }

        /// <summary>
        /// A null or empty string returns default(T), which is null for reference types, instead of
        /// throwing. Any other text must be a complete XML document for T.
        /// </summary>
        public static T Deserialize<T>(string XML)
        {
            if (XML == null || XML == string.Empty)
                return default(T);

            XmlSerializer serializer = null;
            StringReader reader = null;

            try
            {
                serializer = new XmlSerializer(typeof(T));
                reader = new StringReader(XML);
                return (T)serializer.Deserialize(reader);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
            }
        }

        public static T Deserialize<T>(string XML, Type[] extraTypes)
        {
            if (XML == null || XML == string.Empty)
                return default(T);

            XmlSerializer serializer = null;
            StringReader reader = null;

            try
            {
                serializer = GetSerializer(typeof(T), extraTypes);
                reader = new StringReader(XML);
                return (T)serializer.Deserialize(reader);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
            }
        }

        /// <summary>
        /// Deletes any existing file first, then creates the parent directory if it is missing. A
        /// bare file name has an empty directory part, so the file is written relative to the
        /// current directory.
        /// </summary>
        public static void SaveAs<T>(T Obj, string FileName, Encoding encoding, Type[] extraTypes)
        {
            if (File.Exists(FileName))
                File.Delete(FileName);

            string directoryName = Path.GetDirectoryName(FileName);
            if (!string.IsNullOrEmpty(directoryName))
            {
                DirectoryInfo direx = new DirectoryInfo(directoryName);
                if (direx.Exists == false)
                    direx.Create();
            }

            XmlDocument doc = new XmlDocument();

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = encoding;
            // CloseOutput makes disposing the XmlWriter also close the file stream it opened.
            // CheckCharacters set to false turns off the writer's XML character validation.
            settings.CloseOutput = true;
            settings.CheckCharacters = false;
            using (XmlWriter tw = XmlWriter.Create(FileName, settings))
            {
                // A null extraTypes uses the uncached plain serializer, and any array, even an
                // empty one, goes through the cache.
                if (extraTypes != null)
                    Serialize(Obj, tw, extraTypes);
                else
                    Serialize(Obj, tw);

                tw.Flush();

                doc.Save(tw);
            }
        }


        public static void SaveAs<T>(T Obj, string FileName, Type[] extraTypes)
        {
            SaveAs(Obj, FileName, Encoding.UTF8, extraTypes);
        }

        public static void SaveAs<T>(T Obj, string FileName, Encoding encoding)
        {
            SaveAs(Obj, FileName, encoding, null);
        }

        /// <summary>
        /// Chains through the encoding overload, so the defaults are UTF-8 and no extra types.
        /// </summary>
        public static void SaveAs<T>(T Obj, string FileName)
        {
            SaveAs(Obj, FileName, Encoding.UTF8);
        }

        /// <summary>
        /// Returns default(T) when the file does not exist instead of throwing. A file that exists
        /// but holds invalid content raises the serializer's exception.
        /// </summary>
        public static T Open<T>(string FileName, Type[] extraTypes)
        {
            T Obj = default(T);
            if (File.Exists(FileName))
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                // The reader closes the file when it is disposed, and CheckCharacters set to false
                // matches the writer setting in SaveAs.
                settings.CloseInput = true;
                settings.CheckCharacters = false;
                using (XmlReader reader = XmlReader.Create(FileName, settings))
                {
                    reader.ReadOuterXml();

                    if (extraTypes != null)
                        Obj = Deserialize<T>(reader, extraTypes);
                    else
                        Obj = Deserialize<T>(reader);
                }
            }

            return Obj;
        }

        public static T Open<T>(string FileName)
        {
            return Open<T>(FileName, null);
        }


    }
}
