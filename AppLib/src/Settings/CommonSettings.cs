/*
 * Builds the program's folder under the machine-wide application-data folder from the entry
 * assembly's company, product and name attributes, and creates the folder on every read.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AppLib.Settings
{
    public static class CommonSettings
    {
        /// <summary>
        /// The program's own folder under the common application-data folder: company\product\program name
        /// of the entry assembly. Created when missing.
        /// </summary>
        public static string ProgramConfigCompanyAndProductAndAppPath
        {
            get
            {
                // Falls back to this library's assembly when there is no entry assembly.
                var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                var company = asm.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false).Cast<AssemblyCompanyAttribute>().Select(a => a.Company).FirstOrDefault();
                var product = asm.GetCustomAttributes(typeof(AssemblyProductAttribute), false).Cast<AssemblyProductAttribute>().Select(a => a.Product).FirstOrDefault();
                var parts = new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), company, product, asm.GetName().Name };
                // Missing or empty parts are dropped: with no company attribute the path is
                // CommonApplicationData\product\name.
                var path = Path.Combine(parts.Where(p => !string.IsNullOrEmpty(p)).ToArray());
                // Does nothing when the folder already exists.
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
