/*
 * Sends each rendered log line to a local WCF listener over a named pipe, opening a fresh client
 * for every line. Write renders the event with the target's Layout and passes the text to
 * SendMessage, which swallows every exception type it catches, so a failure here never stops
 * logging.
 */
using System;
using System.ServiceModel;
using System.Globalization;
using System.Threading;

namespace SOLROTIA.Logging.Target
{
  [NLog.Targets.Target("RemoteTarget")]
  internal sealed class RemoteTarget : NLog.Targets.TargetWithLayout
  {
    /// <summary>
    /// Number of lines still to drop without contacting the pipe. It is set to 100 after a failed
    /// call, so a missing listener costs one failed connect per 100 lines, and it is shared by all
    /// instances.
    /// </summary>
    private static int _skipCount = 0;

    protected override void Write(NLog.LogEventInfo ev)
    {
      SendMessage(this.Layout.
        Render(ev));
    }

    private static void SendMessage(string message)
    {
      try
      {
        if (_skipCount > 0)
        {
          --_skipCount;
          return;
        }

        const string PIPE_NAME = "LANVADEX.Backup";

        if (!String.IsNullOrEmpty(PIPE_NAME))
        {
          string endpointAddress = String.Format(CultureInfo.CurrentCulture,
            "{0}://{1}/{2}", "net.pipe", "localhost", PIPE_NAME);

          using (SOLROTIA.Logging.RemoteConsoleService.nLogTargetServiceClient client = new SOLROTIA.Logging.RemoteConsoleService.nLogTargetServiceClient(
            new NetNamedPipeBinding(),
            new EndpointAddress(endpointAddress)))
          {
            client.WriteLine(message);
          }
        }
      }
      catch (ArgumentNullException)
      {
      }
      catch (FormatException)
      {
      }
      catch (ThreadInterruptedException)
      {
      }
      catch (InvalidOperationException)
      {
        // Mono's pipe client cannot open this channel at all (IDuplexSessionChannel); the lines
        // still reach the file target, so the pipe is left alone like a missing listener.
        _skipCount = 100;
      }
      catch (CommunicationException)
      {
        _skipCount = 100;
      }
    }
  }
}
