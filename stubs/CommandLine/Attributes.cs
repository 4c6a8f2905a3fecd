// Stand-in for the CommandLine 1.9 option parser: the attributes that mark up an options class.
using System;

namespace CommandLine
{
    /// <summary>An option given as -c value or --LongName value (or --LongName=value).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public OptionAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; private set; }
        public string LongName { get; private set; }
        public bool Required { get; set; }
        public string HelpText { get; set; }
        public string MetaValue { get; set; }
    }

    /// <summary>The property (an IList&lt;string&gt;) that receives the arguments that are no options.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ValueListAttribute : Attribute
    {
        public ValueListAttribute(Type concreteType)
        {
            ConcreteType = concreteType;
        }

        public Type ConcreteType { get; private set; }
    }

    /// <summary>The method returning the usage text, shown for --help and after a parse error.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class HelpOptionAttribute : Attribute
    {
        public HelpOptionAttribute()
        {
            LongName = "help";
            HelpText = "Display this help screen.";
        }

        public string LongName { get; set; }
        public string HelpText { get; set; }
    }
}
