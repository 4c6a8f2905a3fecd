/*
 * Downloads one camera image from a Lift8-type intercom over a server tunnel, saves it to a file
 * and returns a numeric exit code. Run checks that the output path is writable and looks up the
 * first positional intercom among the LIFT records. It then opens a Tunnel and builds a Sequence
 * of file transactions: an optional SendFile that selects the camera module, then a RecvFile that
 * reads /proc/camera into the output path. The sequence's completion callback sets flags that the
 * waiting code reads, and the tunnel must be open before the sequence starts. PrintErr formats a
 * transaction's error for the unclassified failure cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using L8Version;
using serverModelLib.Model;
using serverModelLib;
using pclibCS;
using pclibCS.Protocol;
using pclibCS.Protocol.Transactions;
using pclibCS.Generated.GeneratedTables;
using System.Threading;
using CmdBase;
using pclibCS.External;
using System.IO;

namespace CmdGetCameraImage
{
  public class GetCameraImageCmd : CmdBase.ICommonCmd
  {
    #region ICommonCmd Members

    /// <summary>
    /// Exit codes are 0 for success, 10 for an unclassified transfer error, 11 for an unwritable
    /// output, 12 for no intercom, 13 for not found, 14 for a tunnel failure, 15 for a failed wait,
    /// 16 for a busy intercom, 17 for a missing module, 18 for an unreadable camera, 19 for outside
    /// rescue and 20 for the wrong intercom type.
    /// </summary>
    public int Run(CommonCmd cmd, CommonOptions options)
    {
      int ret = 0;

      // Temp file that holds the module selection; it stays null unless a shaft number above 0 is
      // given, and the cleanup checks rely on that.
      FileInfo imp = null;

      try
      {
        // Creating the file and deleting it at once tests writability before any network work, so
        // a bad path fails fast with 11 rather than after the download.
        using (FileStream fs = File.Create(((Options)options).OutputPath))
        {
        }

        File.Delete(((Options)options).OutputPath);
      }
      catch
      {
        cmd.WriteLine("File '{0}' cannot be created.", ((Options)options).OutputPath);
        return 11;
      }

      if (((Options)options).Itercoms.Count == 0)
      {
        cmd.SetConsoleColor(ConsoleColor.Red);
        cmd.WriteLine("No intercom was specified.");
        cmd.ResetConsoleColor();
        return 12;
      }

      // Only the first positional value is used; any others are ignored.
      var itercoms = ((Options)options).Itercoms;

      cmd.Debug("Downloading process starts.");

      // Get intercom from database.
      serverModelLib.IEntityRepository<LIFT> repLift = cmd.GetRepository<LIFT>();
      var liftList = cmd.GetItems<LIFT>(repLift);

      IEnumerable<LIFT> result = null;

      // The "number:id" form must match both fields, so "123:A" needs tel_num "123" and lift_id
      // "A". The plain form matches on the phone number alone, and when several lifts match, the
      // first one is taken.
      if (itercoms[0].Contains(':'))
      {
        var parts = itercoms[0].Split(':');
        result = liftList.Where(x => x.tel_num.tel_num == parts[0] && x.lift_id == parts[1]);
      }
      else
        result = liftList.Where(x => x.tel_num.tel_num == itercoms[0]);

      if (result.Count() == 0)
      {
        cmd.OutLine("Intercom '{0}' was not found.", itercoms[0]);
        ret = 13;
      }
      else if (result.ToList()[0].lift_type != GenLIFT_TYPE.To8)
      {
        cmd.OutLine("Intercom '{0}' type is not BRILEVIO Lift8.", itercoms[0]);
        ret = 20;
      }
      else
      {
        var downloading = true;
        var success = false;

        // The completion callback is the only writer of success and downloading; downloading
        // turning false ends the wait below, and success takes the sequence's overall result.
        Sequence sew = new Sequence(true,
          delegate(TransactionCollBase sender)
          {
            if (sender.Success)
              success = true;
            downloading = false;
          },
          delegate(Transaction tr, bool ok, TransactionErrorSourceType est)
          {
          },
          null,
          delegate(TransactionCollBase sender, int progress_total)
          {
          });

        // Null means the Open callback has not fired yet; the wait below continues while it stays
        // null, and a value still null afterwards counts as a failed open, like false.
        bool? tunnel_opened = null;

        var tun = new Tunnel();
        tun.Open(result.ToList()[0].Id, (bool b) => tunnel_opened = b);

        cmd.WaitForTransactions(100, 100, (a) => tunnel_opened == null);

        if (tunnel_opened == null || tunnel_opened == false)
        {
          cmd.OutLine("Tunnel was not opened. Intercom is busy or not connected to the server.", tun);
          ret = 14;
        }
        else
        {
          cmd.Debug("Tunnel was successfully opened.");
          Thread.Sleep(100);

          if (((Options)options).ShaftNumber > 0)
          {
            cmd.WriteLine("Shaft number set to {0}", ((Options)options).ShaftNumber);

            imp = new FileInfo(Path.GetTempFileName());
            imp.Attributes = FileAttributes.Temporary;

            using (var writer = imp.CreateText())
            {
              // Writes the module number minus one, so -n 3 sends the text "2" to /proc/camera
              // before the image is read.
              writer.Write(string.Format("{0}", ((Options)options).ShaftNumber - 1));
              writer.Close();
            }

            sew.Add(new SendFile("/proc/camera", imp.FullName));
          }

          // Both transactions are queued before Start, and the receive's index depends on whether
          // the send was added first.
          sew.Tunnel = tun;
          sew.Add(new RecvFile("/proc/camera", ((Options)options).OutputPath));
          sew.Start();

          Console.Error.Write("Downloading image.");

          cmd.StartProgress();

          // With a module selected, SendFile is transaction 0 and RecvFile is 1; otherwise
          // RecvFile is 0.
          int recv_tran_id = ((Options)options).ShaftNumber > 0 ? 1 : 0;

          // When the wait fails, the tunnel and temp file are cleaned up here, and control falls
          // through to the generic message with 15.
          if (!cmd.WaitForTransaction(sew.Transactions[recv_tran_id], true, 100, 60, (a) => downloading))
          {
            tun.Close(null);
            if (imp != null)
              File.Delete(imp.FullName);
            ret = 15;
          }

          else if (ret == -1)
          {
            ret = 15;
          }

          else
          {
            cmd.ResetProgress();

            if (success)
            {
              cmd.WriteLine("Image was successfully downloaded and saved to '{0}'", ((Options)options).OutputPath);
            }
            else
            {
              cmd.SetConsoleColor(ConsoleColor.Red);

              // A failed module-selection send is reported from transaction 0: a cancel maps to
              // busy (16), and anything else to the generic 10.
              if (recv_tran_id > 0 && sew.Transactions[0].Error)
              {
                ELnDpErrorCodes ec = (ELnDpErrorCodes)sew.Transactions[0].ErrorCode;

                if (ec == ELnDpErrorCodes.DP_ERROR_CANCELED)
                {
                  cmd.WriteLine("Image was not downloaded. Intercom is busy. Try later.");
                  ret = 16;
                }
                else
                {
                  PrintErr(cmd, sew, 0);
                  ret = 10;
                }
              }
              else
              {
                // Directory-not-found and cannot-open get module-specific messages only when a
                // module was selected; without one they fall back to the generic error text.
                switch ((ELnDpErrorCodes)sew.Transactions[recv_tran_id].ErrorCode)
                {
                  case ELnDpErrorCodes.DP_ERROR_DIRECTORY_NOT_FOUND:
                    {
                      if (((Options)options).ShaftNumber > 0)
                      {
                        ret = 17;
                        cmd.WriteLine("Image was not downloaded. Camera module number '{0}' was not found. Check if the camera module is correctly connected.", ((Options)options).ShaftNumber);
                      }
                      else
                      {
                        PrintErr(cmd, sew, recv_tran_id);
                        ret = 10;
                      }
                    }
                    break;

                  case ELnDpErrorCodes.DP_ERROR_CANNOT_OPEN_FILE:
                    {
                      if (((Options)options).ShaftNumber > 0)
                      {
                        ret = 18;
                        cmd.WriteLine("Image was not downloaded. Image cannot be downloaded from the camera. Check if the camera is correctly connected to camera module.");
                      }
                      else
                      {
                        PrintErr(cmd, sew, recv_tran_id);
                        ret = 10;
                      }
                    }
                    break;

                  case ELnDpErrorCodes.DP_ERROR_SAVING_IMAGE_ONLY_IN_BREAK_IN:
                    {
                      ret = 19;
                      cmd.WriteLine("Image was not downloaded. Camera image can be downloaded only during active rescue process.");
                    }
                    break;

                  case ELnDpErrorCodes.DP_ERROR_CANCELED:
                    {
                        ret = 16;
                        cmd.WriteLine("Image was not downloaded. Intercom is busy. Try later.");
                    }
                    break;

                  default:
                    PrintErr(cmd, sew, recv_tran_id);
                    ret = 10;
                    break;
                }
              }

              cmd.ResetConsoleColor();
            }
              
            Thread.Sleep(100);

            // The tunnel is closed whether the download succeeded or failed, before the temp file
            // is removed and the code is returned.
            tun.Close(null);

            Thread.Sleep(1000);

            // The temp file is removed on this path and when the wait fails; the early returns
            // never create it.
            if (imp != null)
              File.Delete(imp.FullName);

            return ret;
          }
        }
      }

      // Reached with codes 13, 20, 14 or 15, since the path that finished waiting has already
      // returned.
      cmd.SetConsoleColor(ConsoleColor.Red);
      cmd.WriteLine("Image cannot be downloaded.");
      cmd.ResetConsoleColor();
      Thread.Sleep(100);

      return ret;
    }

    /// <summary>
    /// Prints the error string and numeric code of the given transaction; callers pass 0 for a
    /// failed send or recv_tran_id for the receive.
    /// </summary>
    static void PrintErr(CommonCmd cmd, Sequence sew, int recv_tran_id)
    {
      cmd.WriteLine("Image was not downloaded, error ( {1}, '{0}')", sew.Transactions[recv_tran_id].ErrorString, sew.Transactions[recv_tran_id].ErrorCode);
    }

    #endregion
  }
}
