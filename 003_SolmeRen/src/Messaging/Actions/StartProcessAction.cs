/*
 * Launches an external process when a message's action is chosen, records either success or the
 * error text, and reports through Completed in both cases.
 */
using System;
using SOLROTIA.Messaging;
using System.Diagnostics;

namespace SolmeRen.Messaging.Actions
{
  public class StartProcessAction : IMessageAction
  {
    string processName;

    public event MessageActionEventHandler Completed;
    public StartProcessAction( string processName, string actionText )
    {
      this.processName = processName;
      this.ActionText = actionText;
    }

    public void Invoke()
    {
      try
      {
        Process.Start(processName);
        Result = MessageActionResult.Completed;
        // Only a successful start removes the message from the broker, so after a failure the
        // message stays listed, with ActionResultText holding the exception message.
        ClientMessageBroker.Instance.RemoveMessage(MessageKey);
        ActionResultText = null;
      }
      catch(Exception e)
      {
        Result = MessageActionResult.Failed;
        ActionResultText = e.Message;
      }

      // Raised on both success and failure; handlers read Result to tell them apart.
      if (Completed != null)
        Completed(new MessageActionEventArgs(MessageKey, Result));
    }


    public string MessageKey { get; set; }

    public MessageActionResult Result { get; private set; }

    public string ActionText { get; private set; }

    public string ActionResultText { get; private set; }
  }
}
