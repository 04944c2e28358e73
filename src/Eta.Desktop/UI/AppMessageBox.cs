/*
 * Shows messages in a custom modal dialog window. The overloads mirror the standard
 * MessageBox.Show and all route to the owner-taking version, which runs on the UI thread and falls
 * back to the standard box if the custom window throws.
 */
using System.Windows;

namespace Eta.Desktop.UI;

public static class AppMessageBox
{
    public static MessageBoxResult Show(string messageBoxText)
    {
        return Show(null, messageBoxText, "منظومة Aspect", MessageBoxButton.OK, MessageBoxImage.None);
    }

    public static MessageBoxResult Show(string messageBoxText, string caption)
    {
        return Show(null, messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.None);
    }

    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
    {
        return Show(null, messageBoxText, caption, button, MessageBoxImage.None);
    }

    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
    {
        return Show(null, messageBoxText, caption, button, icon);
    }

    public static MessageBoxResult Show(Window? owner, string messageBoxText, string caption, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
    {
        // Calls from other threads are re-run on the UI dispatcher; Invoke blocks the caller until
        // the dialog closes and then returns its result.
        if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
        {
            return Application.Current.Dispatcher.Invoke(() => Show(owner, messageBoxText, caption, button, icon));
        }

        try
        {
            var win = new AppMessageBoxWindow(messageBoxText, caption, button, icon);
            // A hidden owner is not assigned.
            if (owner != null && owner.IsVisible)
            {
                win.Owner = owner;
            }
            win.ShowDialog();
            return win.Result;
        }
        catch
        {
            return MessageBox.Show(messageBoxText, caption, button, icon);
        }
    }
}
