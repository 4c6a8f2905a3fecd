// Stand-in for the CommandLine 1.9 option parser: fills an options object from the arguments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace CommandLine
{
    public class Parser
    {
        static readonly ConditionalWeakTable<object, List<string>> _errors = new ConditionalWeakTable<object, List<string>>();

        readonly TextWriter _helpWriter;

        /// <param name="helpWriter">Where the usage text goes for --help or a parse error (null: nowhere).</param>
        public Parser(TextWriter helpWriter)
        {
            _helpWriter = helpWriter;
        }

        /// <summary>
        /// Fills options from args. Returns false, after writing the usage text, when help was asked for
        /// or an argument is wrong (unknown option, missing or bad value, required option missing).
        /// </summary>
        public bool ParseArguments(string[] args, object options)
        {
            var errors = new List<string>();
            _errors.Remove(options);
            _errors.Add(options, errors);

            var type = options.GetType();
            var props = type.GetProperties().Select(p => new { p, a = p.GetCustomAttribute<OptionAttribute>() }).Where(x => x.a != null).ToList();
            var help = type.GetMethods().FirstOrDefault(m => m.GetCustomAttribute<HelpOptionAttribute>(true) != null);
            var valueList = type.GetProperties().FirstOrDefault(p => p.GetCustomAttribute<ValueListAttribute>() != null);
            IList values = null;
            if (valueList != null)
                valueList.SetValue(options, values = (IList)Activator.CreateInstance(valueList.GetCustomAttribute<ValueListAttribute>().ConcreteType));

            var seen = new HashSet<OptionAttribute>();
            bool helpAsked = false;
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i], name, value = null;
                if (arg.StartsWith("--") && arg.Length > 2)
                {
                    name = arg.Substring(2);
                    int eq = name.IndexOf('=');
                    if (eq >= 0)
                    {
                        value = name.Substring(eq + 1);
                        name = name.Substring(0, eq);
                    }
                    if (help != null && name == help.GetCustomAttribute<HelpOptionAttribute>(true).LongName)
                    {
                        helpAsked = true;
                        continue;
                    }
                }
                else if (arg.StartsWith("-") && arg.Length > 1)
                {
                    name = arg.Substring(1, 1);
                    if (arg.Length > 2)
                        value = arg.Substring(2);
                }
                else
                {
                    if (values != null)
                        values.Add(arg);
                    else
                        errors.Add(string.Format("Unexpected argument '{0}'.", arg));
                    continue;
                }

                bool isShort = !arg.StartsWith("--");
                var opt = props.FirstOrDefault(x => isShort ? x.a.ShortName == name[0] : x.a.LongName == name);
                if (opt == null)
                {
                    errors.Add(string.Format("Unknown option '{0}'.", arg));
                    continue;
                }
                seen.Add(opt.a);
                var t = opt.p.PropertyType;
                // A bool option also takes the next argument as its value in this stub, unlike the
                // CommandLine library, which treats a bool option as a switch that needs no value.
                if (value == null)
                {
                    if (i + 1 >= args.Length)
                    {
                        errors.Add(string.Format("Option '{0}' needs a value.", arg));
                        continue;
                    }
                    value = args[++i];
                }
                try
                {
                    // Convert.ChangeType cannot turn a string into an enum or a nullable type, so
                    // such options end in the bad-value error in this stub, while the CommandLine
                    // library parses enum option values.
                    opt.p.SetValue(options, Convert.ChangeType(value, t, CultureInfo.InvariantCulture));
                }
                catch (Exception)
                {
                    errors.Add(string.Format("Option '{0}' has a bad value '{1}'.", arg, value));
                }
            }
            foreach (var x in props.Where(x => x.a.Required && !seen.Contains(x.a)))
                errors.Add(string.Format("Required option '--{0}' is missing.", x.a.LongName));

            if (!helpAsked && errors.Count == 0)
                return true;
            if (_helpWriter != null && help != null)
                _helpWriter.Write(help.Invoke(options, null));
            return false;
        }

        /// <summary>The errors of the last ParseArguments on options (none when it was never parsed).</summary>
        internal static IList<string> ErrorsOf(object options)
        {
            List<string> errors;
            return _errors.TryGetValue(options, out errors) ? errors : new List<string>();
        }
    }
}
