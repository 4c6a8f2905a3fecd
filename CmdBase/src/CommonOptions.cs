/*
 * Declares the connection options the CommandLine parser fills from -s, -p, -u and -w. An option
 * that is not given keeps the Const default set in the constructor.
 */
using AppLib;
using CommandLine;
using CommandLine.Text;

namespace CmdBase
{
    /// <summary>The connection options every command has; a command's own options derive from this.</summary>
    public class CommonOptions
    {
        public CommonOptions()
        {
            Server = Const.DefaultHost;
            Port = Const.DefaultServerHostPort;
            User = Const.DefaultUserName;
            Password = Const.DefaultPassword;
        }

        [Option('s', "Server-address", HelpText = "Address of the server.")]
        public string Server { get; set; }

        [Option('p', "Server-port", HelpText = "Port of the server.")]
        public int Port { get; set; }

        [Option('u', "User-name", HelpText = "User name to log in with.")]
        public string User { get; set; }

        [Option('w', "Password", HelpText = "Password to log in with.")]
        public string Password { get; set; }

        [HelpOption]
        public virtual string GetUsage()
        {
            // Builds the help shown for --help or a parsing error, with the errors listed;
            // CommonCmd then ends with exit code 1.
            return HelpText.AutoBuild(this, (HelpText current) => HelpText.DefaultParsingErrorsHandler(this, current), false);
        }
    }
}
