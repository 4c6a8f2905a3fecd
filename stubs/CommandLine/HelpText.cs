// Stand-in for the CommandLine 1.9 option parser: the usage text built from an options class.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CommandLine.Text
{
    public delegate void HandleParsingErrorsDelegate(HelpText current);

    public class HelpText
    {
        readonly List<string> _preOptionsLines = new List<string>();
        readonly List<KeyValuePair<string, string>> _options = new List<KeyValuePair<string, string>>();

        public string Heading { get; set; }
        public bool AdditionalNewLineAfterOption { get; set; }

        /// <summary>
        /// A help text listing every option of options (and the help option); when the last parse
        /// of options found errors, onError runs on it first. The heading defaults to the entry
        /// assembly's name and version.
        /// </summary>
        public static HelpText AutoBuild(object options, HandleParsingErrorsDelegate onError, bool verbsIndex)
        {
            var asm = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName();
            var help = new HelpText { Heading = asm.Name + " " + asm.Version };
            if (onError != null && Parser.ErrorsOf(options).Count > 0)
                onError(help);

            foreach (var p in options.GetType().GetProperties())
            {
                var a = p.GetCustomAttribute<OptionAttribute>();
                if (a == null)
                    continue;
                help._options.Add(new KeyValuePair<string, string>(
                    string.Format("-{0}, --{1}{2}", a.ShortName, a.LongName, a.MetaValue == null ? "" : "=" + a.MetaValue),
                    (a.Required ? "Required. " : "") + a.HelpText));
            }
            var h = options.GetType().GetMethods().Select(m => m.GetCustomAttribute<HelpOptionAttribute>(true)).FirstOrDefault(x => x != null);
            if (h != null)
                help._options.Add(new KeyValuePair<string, string>("--" + h.LongName, h.HelpText));
            return help;
        }

        /// <summary>Adds the errors of the last parse of options to the text.</summary>
        public static void DefaultParsingErrorsHandler(object options, HelpText current)
        {
            var errors = Parser.ErrorsOf(options);
            if (errors.Count == 0)
                return;
            current.AddPreOptionsLine("");
            current.AddPreOptionsLine("ERROR(S):");
            foreach (var e in errors)
                current.AddPreOptionsLine("  " + e);
        }

        public void AddPreOptionsLine(string line)
        {
            _preOptionsLines.Add(line);
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(Heading))
                sb.AppendLine(Heading);
            foreach (var l in _preOptionsLines)
                sb.AppendLine(l);
            sb.AppendLine();
            int width = _options.Count == 0 ? 0 : _options.Max(o => o.Key.Length) + 4;
            foreach (var o in _options)
            {
                sb.AppendLine("  " + o.Key.PadRight(width) + o.Value);
                if (AdditionalNewLineAfterOption)
                    sb.AppendLine();
            }
            return sb.ToString();
        }

        public static implicit operator string(HelpText help)
        {
            return help.ToString();
        }
    }
}
