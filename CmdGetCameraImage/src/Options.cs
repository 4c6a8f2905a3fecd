/*
 * Command-line options for the camera-image command, declared with CommandLine attributes on top
 * of CommonOptions. The constructor sets the values used when a flag is omitted, and GetUsage
 * builds help text from the entry assembly's description and product attributes plus the version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommandLine;
using CommandLine.Text;
using CmdBase;
using pclibCS.External;
using System.Reflection;
using L8Version;
using serverModelLib.Model;

namespace CmdGetCameraImage
{
  public class Options : CommonOptions
  {
    #region Constructor

    /// <summary>
    /// Defaults to camera-image.jpg in the working directory; shaft 0 means no camera module is
    /// selected and no SendFile is queued.
    /// </summary>
    public Options()
    {
      OutputPath = "camera-image.jpg";
      ShaftNumber = 0;
    }

    #endregion
    #region Command line options

    [ValueList(typeof(List<string>))]
    public IList<string> Itercoms { get; set; }

    [Option('o', "Output-file", Required = false,
      HelpText = "File name of the output file.")]
    public string OutputPath { get; set; }

    /// <summary>
    /// Help shows 1 - 8, but the command only checks for values above 0, and it sends the value
    /// zero-based.
    /// </summary>
    [Option('n', "Camera-module-number", MetaValue = "1 - 8", Required = false,
      HelpText = "Image will be downloaded from the module specified by this option.")]
    public int ShaftNumber { get; set; }

    #endregion

    #region CommonOptions methods

    [HelpOption]
    public override string GetUsage()
    {
      var help = HelpText.AutoBuild(this, (HelpText current) => HelpText.DefaultParsingErrorsHandler(this, current), false);
      help.AdditionalNewLineAfterOption = true;
      // The entry assembly's description serves as the program name in the usage line.
      help.AddPreOptionsLine(string.Format("Usage: {0} [Options] intercom_contact_number | intercom_contact_number:identification",
        ((AssemblyDescriptionAttribute)Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(),
        typeof(AssemblyDescriptionAttribute))).Description));

      help.Heading = string.Format("{0} {1}",
        ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(),
        typeof(AssemblyProductAttribute))).Product, L8Version.L8Version.Version5);

      return help;
    }

    #endregion
  }
}
