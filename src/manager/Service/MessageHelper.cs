/*
 * Shows modal message boxes built from the "messagebox.xaml" view. Both public methods go through
 * Show, which creates the window, fills its IMessageBox data context with content, title and mode
 * (0 for a plain message, 1 for a question), sets the owner, and blocks in ShowDialog until the
 * box closes.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using manager.Abstract;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;

namespace manager.Service
{
    [Inject(LifetimeType.Singleton)]
    public class MessageHelper : IMessageHelper
    {
        private readonly ICalabashModule module;
        public MessageHelper(ICalabashModule calabashModule) {
            module = calabashModule;
        }

        public MessageBoxResult ShowMessage(Window owner, string content, string title = "提示")
        {
            // The dialog result is discarded, so ShowMessage always returns None, whatever the
            // user clicked.
            Show(owner, content, title, 0);
            return MessageBoxResult.None;
        }

        public MessageBoxResult ShowQuestion(Window owner, string content, string title = "提示")
        {
            var result = Show(owner, content, title, 1);
            // A true dialog result maps to OK, false to Cancel, and null to None.
            if (result == true) return MessageBoxResult.OK;
            if (result == false) return MessageBoxResult.Cancel;
            return MessageBoxResult.None;
        }

        private bool? Show(Window owner, string content, string title, int mode)
        {
            var messageWindow = UIHelper.CreateWindow(module, $"messagebox.xaml", "manager.messagebox");
            // If the data context is not an IMessageBox, the window is still shown, but without
            // the content, title or mode.
            if (messageWindow.DataContext is IMessageBox msg)
            {
                msg.Content = content;
                msg.Title = title;
                msg.Mode = mode;
            }
            messageWindow.Owner = owner;
            return messageWindow.ShowDialog();
        }
    }
}
