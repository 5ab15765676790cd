/*
 * Wraps a navigation request as a message action: Invoke moves the main window to the page chosen
 * at construction, then reports through the Completed event using the message key it was given.
 */
using SOLROTIA.Messaging;

namespace SolmeRen.Messaging.Actions
{
  public class NavigationMessageAction : IMessageAction
  {
    public enum Destination
    {
      Backup,
      Restore,
      Help,
      Home
    }

    private Destination destination;
    public event MessageActionEventHandler Completed;

    public NavigationMessageAction(Destination destination, string actionText)
    {
      this.destination = destination;
      this.ActionText = actionText;
    }


    public string MessageKey { get; set; }

    public MessageActionResult Result { get; private set; }

    public string ActionText { get; private set; }

    public string ActionResultText { get; private set; }

    public void Invoke()
    {
      // Only the four named destinations navigate; any other enum value skips navigation but still
      // raises Completed.
      if (destination == Destination.Backup)
        MainWindow.Instance.NavigateToBackup();
      else if (destination == Destination.Restore)
        MainWindow.Instance.NavigateToRestore();
      else if (destination == Destination.Help)
        MainWindow.Instance.NavigateToHelp();
      else if (destination == Destination.Home)
        MainWindow.Instance.NavigateToHome();

      // Having handlers is optional, so the null check keeps Invoke from failing when nothing has
      // subscribed.
      if (Completed != null)
        Completed(new MessageActionEventArgs(MessageKey, Result));
    }
  }
}
