/*
 * Static UI helpers: one walks up the logical tree to the nearest enclosing window, the other
 * opens a link through the shell and falls back to a dialog showing the address when that fails.
 */
using System.Windows;
using System.Diagnostics;
using SOLROTIA.Logging;

namespace SolmeRen.Controls
{
    public class ControlHelper
    {
        public static Window GetParentWindow(DependencyObject obj)
        {
            // Starts from the parent, so obj itself is never returned, and yields null at the
            // tree's root; it matches only when the immediate base type is Window.
            do
            {
                obj = LogicalTreeHelper.GetParent(obj);

                if (obj == null)
                    return null;

            } while (obj.GetType().BaseType != typeof(Window)); // we shouldn't hit base objects as children often are of type "System.Windows.Documents.Repeater"

            return (Window)obj;
        }

        public static void LaunchLink(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch
            {
                // Errors from the dialog are swallowed too, so a failed link never throws to the
                // caller.
                try
                {
                    FailedToOpenLinkDialog errorDialog = new FailedToOpenLinkDialog(url);
                    errorDialog.ShowDialog();
                }
                catch { }
            }
        }

    }
}
