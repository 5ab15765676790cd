/*
 * Removes the message named by MessageKey through the shared ClientMessageBroker instance, records
 * Success or Failure along with any exception message, then raises Completed with the key and
 * result.
 */
using System;

using SOLROTIA.Messaging;


namespace SolmeRen.Messaging.Actions
{
   /// <summary>
   /// Performs the delete
   /// </summary>
   public class DeleteMessageAction : IMessageAction
   {
      #region Public Methods

      public DeleteMessageAction()
      {
         ActionText = "Delete this message";
         return;
      }

      public DeleteMessageAction(string actionText)
      {
         // A null argument falls back to the default text, but an empty string is kept as given.
         ActionText = (actionText == null) ? "Delete this message" : actionText;
         return;
      }


      #endregion // Public Methods


      #region IMessageAction Members


      public void Invoke()
      {
         try
         {
            // An exception from the broker is caught, so Invoke itself does not throw it.
            ClientMessageBroker.Instance.RemoveMessage(MessageKey);
            Result = MessageActionResult.Success;
            ActionResultText = null;
         }
         catch (Exception ex)
         {
            Result = MessageActionResult.Failure;
            ActionResultText = ex.Message;
         }

         // Raised after either branch, so subscribers always see the final Result.
         if (Completed != null)
         {
            Completed(new MessageActionEventArgs(MessageKey, Result));
         }

         return;
      }


      public event MessageActionEventHandler Completed;


      /// <summary>
      /// Must be set before Invoke, since this key goes to the broker and into the Completed
      /// arguments.
      /// </summary>
      public string MessageKey { get; set; }


      public MessageActionResult Result { get; private set; }


      public string ActionText { get; private set; }


      public string ActionResultText { get; private set; }


      #endregion // IMessageAction Members
   }
}
