/*
 * Locates the configuration files for each firmware version under a root folder, which holds a
 * read-only "db" tree of version folders, a "vm" folder and a writable "cache" folder. Lookups by
 * version search db/<version> first and then, where allowed, cache/<version>, and return null when
 * nothing is found. Schemas can also be matched by CRC, against the db copy or against flat cache
 * files named <crc>.xsd that the SetSchema overloads write. Returned streams are opened for
 * reading and belong to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Schema;
using pclibCS.External;


namespace AppLib.Cfg
{
    public class CfgDb
    {
        public const string LN_MSGS = "ln_messages.ini";
        public const string SCHEMA = "scheme.xsd";
        public const string FW = "fw.pkg";
        public const string VM_META = "vm_meta.txt";

        private DirectoryInfo fwDbDir;
        private DirectoryInfo fwCacheDir;
        private DirectoryInfo vmDbDir;

        public string FwDir {
            get
            {
                return fwDbDir.FullName;
            }
        }

        /// <summary>
        /// Orders version folder names numerically by their first three dot-separated parts. For
        /// example, "1.10.0" sorts after "1.9.3", which plain string order would reverse. A name
        /// with fewer than three parts, or with a non-numeric part, throws.
        /// </summary>
        class Comparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                var xx = x.Split('.');
                var yy = y.Split('.');

                var cmp1 = CompareTwoInts(int.Parse(xx[0]), int.Parse(yy[0]));
                var cmp2 = CompareTwoInts(int.Parse(xx[1]), int.Parse(yy[1]));
                var cmp3 = CompareTwoInts(int.Parse(xx[2]), int.Parse(yy[2]));

                if (cmp1 == 0)
                {
                    if (cmp2 == 0)
                    {
                        return (cmp3) == 0 ? 0 : cmp3;
                    }
                    else
                    {
                        return cmp2;
                    }
                }
                else
                {
                    return cmp1;
                }
            }

            private int CompareTwoInts(int x, int y)
            {
                // Returns -1, 0 or 1 without subtracting, so large values cannot overflow.
                return x <= y ? (x >= y ? 0 : -1) : 1;
            }
        }

        /// <summary>
        /// The db and vm folders must already exist or the constructor throws. The cache folder is
        /// created on demand because SetLogDecoding and SetSchema write into it.
        /// </summary>
        public CfgDb(string dbPath)
        {
            fwDbDir = new DirectoryInfo(Path.Combine(dbPath, "db"));
            fwCacheDir = new DirectoryInfo(Path.Combine(dbPath, "cache"));
            vmDbDir = new DirectoryInfo(Path.Combine(dbPath, "vm"));

            if (!fwDbDir.Exists)
            {
                throw new DirectoryNotFoundException(fwDbDir.FullName);
            }
            if (!vmDbDir.Exists)
            {
                throw new DirectoryNotFoundException(vmDbDir.FullName);
            }
            if (!fwCacheDir.Exists)
            {
                fwCacheDir.Create();
            }
        }

        public Stream GetFw(string version)
        {
            // Firmware packages are taken only from the db tree; the cache is not searched.
            var fwFile = getFile(FW, version, false);
            return (fwFile == null) ? null : fwFile.OpenRead();
        }

        /// <summary>
        /// Each vm_meta.txt line is read as key=value. The first line whose key, with its extension
        /// removed, equals langCode selects the file. The value is passed to GetFiles as a search
        /// pattern in the vm folder. Throws if the meta file is missing.
        /// </summary>
        public Stream GetVm(string fwVersion, string langCode)
        {
            string vmMetaFile = Path.Combine(fwDbDir.FullName, fwVersion, VM_META);

            var strings = File.ReadAllLines(vmMetaFile);

            foreach (var str in strings)
            {
                var parts = str.Split('=');
                if (Path.GetFileNameWithoutExtension(parts[0]) == langCode)
                {
                    var filename = parts[1];
                    var vms = vmDbDir.GetFiles(filename);

                    return (vms.Length == 0) ? null : vms[0].OpenRead();
                }
            }
            return null;
        }

        public string GetLogDecodingPath(string fwVersion)
        {
            var logDecodingFile = getFile(LN_MSGS, fwVersion, true);
            return (logDecodingFile == null) ? null : logDecodingFile.FullName;
        }

        public void SetLogDecoding(string fwVersion, Stream stream)
        {
            // Returns without reading the stream when the file already exists in either
            // db/<version> or cache/<version>, so a db copy is never shadowed.
            var logDecodingFile = getFile(LN_MSGS, fwVersion, true);

            // already cached
            if (logDecodingFile != null) { return; }

            // create directory if not exists
            var dir = new DirectoryInfo(Path.Combine(fwCacheDir.FullName, fwVersion));
            if (!dir.Exists)
            {
                dir.Create();
            }

            // save file
            using (var fs = new FileStream(Path.Combine(dir.FullName, CfgDb.LN_MSGS), FileMode.Create))
            {
                stream.CopyTo(fs);
            }
        }

        /// <summary>
        /// Highest version by the numeric Comparer. Last() throws InvalidOperationException when
        /// the db folder has no version subfolders.
        /// </summary>
        public string GetLatestVersion()
        {
            return GetSupportedVersions().Last();
        }

        public IList<string> GetSupportedVersions()
        {
            var listOfstrings = fwDbDir.EnumerateDirectories().ToList().Select(dir => dir.Name).ToList();
            return listOfstrings.OrderBy(a => a, new Comparer()).ToList();
        }


        /// <summary>
        /// Unlike GetVm, this lists every line of vm_meta.txt. Language is looked up in the shared
        /// resources by the language code, and it is null when no resource has that name.
        /// </summary>
        public IList<VmLangPair> GetVmList(string fwVersion)
        {
            string vmMetaFile = Path.Combine(fwDbDir.FullName, fwVersion, VM_META);

            var strings = File.ReadAllLines(vmMetaFile);
            var list = new List<VmLangPair>();
            foreach (var str in strings)
            {
                // Every line needs an '=', or parts[1] throws.
                var parts = str.Split('=');
                var vmat = new VmLangPair()
                {
                    LangCode = Path.GetFileNameWithoutExtension(parts[0]),
                    Language = SharedStrings.Resources.ResourceManager.GetString(Path.GetFileNameWithoutExtension(parts[0])),
                    FileName = parts[1]
                };
                list.Add(vmat);
            }
            return list;
        }

        /// <summary>
        /// crc is written only when a schema file is found, and stays unchanged on a null return.
        /// </summary>
        public XmlSchema GetSchema(string fwVersion, ref uint crc)
        {
            var schemaFile = getFile(SCHEMA, fwVersion, true);
            if (schemaFile == null)
            {
                return null;
            }
            else
            {
                crc = Externals.CalcCRC32(schemaFile.FullName);
                return getSchemaFromFileInfo(schemaFile);
            }
        }

        /// <summary>
        /// Errors reported while reading go to an empty handler and are ignored. Compile can still
        /// throw for an invalid schema. The first schema of the compiled set is returned.
        /// </summary>
        static XmlSchema getSchemaFromFileInfo(FileInfo info)
        {
            XmlSchema s;
            using (var stream = info.OpenRead())
                s = XmlSchema.Read(stream, (a, b) => { });
            var schemaSet = new XmlSchemaSet();
            schemaSet.Add(s);
            schemaSet.Compile();
            return schemaSet.Schemas().Cast<XmlSchema>().First();
        }

  

        // returns XmlSchema if crc code of schema file is in database or in cache folder. Otherwise returns null
        public XmlSchema GetSchema(string fwVersion, uint crc)
        {
            // try to find the schema in the Db folder
            var schemaDbFile = getDbFile(SCHEMA, fwVersion);
            // The db copy is used only if its CRC equals the requested one. Otherwise the flat
            // cache file named after the CRC is tried, and its contents are not checked again.
            if ((schemaDbFile != null) && (Externals.CalcCRC32(schemaDbFile.FullName) == crc))
            {
                return getSchemaFromFileInfo(schemaDbFile);
            }

            // try to find the schema in the cache folder
            var schemaCacheFile = getCacheFile(crc);
            if (schemaCacheFile != null)
            {
                return getSchemaFromFileInfo(schemaCacheFile);
            }

            return null;
        }

        public Stream GetSchemaStream(string fwVersion)
        {
            var schemaFile = getFile(CfgDb.SCHEMA, fwVersion, true);
            if (schemaFile == null)
                return null;

            var ret = schemaFile.OpenRead();
            ret.Seek(0, SeekOrigin.Begin);
            return ret;
        }

        /// <summary>
        /// Overwrites cache/&lt;crc&gt;.xsd and then rewinds the source, so the caller can read the
        /// same stream again. The source must therefore be seekable.
        /// </summary>
        public void SetSchema(Stream schemaStr, uint schemeCrc)
        {
            // save file
            using (var fs = new FileStream(Path.Combine(fwCacheDir.FullName, schemeCrc + ".xsd"), FileMode.Create))
            {
                schemaStr.CopyTo(fs);
                schemaStr.Seek(0, SeekOrigin.Begin);
            }

        }

        public void SetSchema(string fileName, uint fwCrc)
        {
            try
            {
                // File.Copy does not overwrite, so an existing cached file is kept. Every
                // exception, including the one for an existing file, is swallowed.
                File.Copy(fileName, Path.Combine(fwCacheDir.FullName, fwCrc.ToString() + ".xsd"));
            }
            catch { }

        }

        public Stream GetSchemaStream(string fwVersion, uint crc)
        {
            // try to find the schema in the Db folder
            var schemaDbFile = getDbFile(SCHEMA, fwVersion);
            if ((schemaDbFile != null) && (Externals.CalcCRC32(schemaDbFile.FullName) == crc))
            {
                var ret = schemaDbFile.OpenRead();
                ret.Seek(0, SeekOrigin.Begin);
                return ret;
                
            }
            // try to find the schema in the cache folder
            var schemaCacheFile = getCacheFile(crc);
            if (schemaCacheFile != null)
            {
                var ret = schemaCacheFile.OpenRead();
                ret.Seek(0, SeekOrigin.Begin);
                return ret;
            }

            return null;
        }

        private FileInfo getDbFile(string filename, string fwVersion)
        {
            // fwVersion is used as a GetDirectories search pattern, and only the first matching
            // folder is checked.
            var versionDir = fwDbDir.GetDirectories(fwVersion);
            if (versionDir.Length > 0)
            {
                var files = versionDir[0].GetFiles(filename);
                if (files.Length > 0)
                {
                    return files[0];
                }
            }
            return null;
        }

        private FileInfo getCacheFile(uint crc)
        {        
            var cacheFile = fwCacheDir.GetFiles(crc + ".xsd");
            if (cacheFile.Length > 0)
            {
                return cacheFile[0];
            }
            return null;
        }

        // returns FileInfo for the searched filename and fwVersion. If nothing is found it returns null
        private FileInfo getFile(string filename, string fwVersion, bool useCache)
        {
            // Db comes before cache, so a file present in both is returned from db.
            var listOfdirs = new List<DirectoryInfo>() { fwDbDir };
            if (useCache)
            {
                listOfdirs.Add(fwCacheDir);
            }

            foreach (var dir in listOfdirs)
            {
                var versionDir = dir.GetDirectories(fwVersion);
                
                if (versionDir.Length > 0)
                {
                    FileInfo[] targetFiles = versionDir[0].GetFiles(filename);
                    if (targetFiles.Length > 0)
                    {
                        return targetFiles[0];
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Pairs a language code with its display name and the VM file listed for it. ToString returns
    /// the display name for list controls.
    /// </summary>
    public class VmLangPair
    {
        public string LangCode { get; set; }
        public string Language { get; set; }
        public string FileName { get; set; }

        public override string ToString()
        {
            return this.Language;
        }
    }
}
