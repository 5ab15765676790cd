/*
 * Runs the client updater as a message action, in the same way as the process-start action:
 * success removes the message by key and clears the result text, while failure keeps the message
 * and stores the exception message.
 */
using System;
using SOLROTIA.Messaging;

namespace SolmeRen.Messaging.Actions
{
  public class UpdateClientAction : IMessageAction
  {
    public UpdateClientAction()
    {
      ActionText = "Install update.";
    }
    public void Invoke()
    {
      try
      {
        UpdateProcessor.Instance.RunUpdater();
        Result = MessageActionResult.Completed;
        ActionResultText = null;
        ClientMessageBroker.Instance.RemoveMessage(MessageKey);
      }
      catch(Exception e)
      {
        Result = MessageActionResult.Failed;
        ActionResultText = e.Message;
      }

      // Completed fires after either branch, carrying the key and the Result set above.
      if (Completed != null)
        Completed(new MessageActionEventArgs(MessageKey, Result));
    }

    public event MessageActionEventHandler Completed;

    public MessageActionResult Result { get; private set; }

    public string ActionText { get; private set; }
    
    public string ActionResultText { get; private set; }
    
    public string MessageKey { get; set; }
  }
}
