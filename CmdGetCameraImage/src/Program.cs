/*
 * Entry point: creates the shared command runner, plugs in GetCameraImageCmd as its custom
 * command, and runs it with the arguments and fresh Options.
 */
using CmdBase;
using serverModelLib.Model;
using pclibCS;
using pclibCS.Protocol;
using pclibCS.Protocol.Transactions;

using pclibCS.Generated.GeneratedTables;
using serverModelLib;

namespace CmdGetCameraImage
{
  class Program
  {
    static void Main(string[] args)
    {
      var cmd = CommonCmd.CreateInstance();
      cmd.CustomCmd = new GetCameraImageCmd();
      cmd.Run(args, new Options(), true);
    }
  }
}
