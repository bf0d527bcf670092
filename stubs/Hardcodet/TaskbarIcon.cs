// Stand-in for the tray-icon library Hardcodet.Wpf.TaskbarNotification (not served by NuGet):
// a tray icon over WinForms' NotifyIcon with the members the program uses.
using System;
using System.Windows;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon { None, Info, Warning, Error }

    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(
            nameof(ToolTipText), typeof(string), typeof(TaskbarIcon),
            new PropertyMetadata("", (d, e) => ((TaskbarIcon)d).notifyIcon.Text = (string)e.NewValue ?? ""));

        public static readonly DependencyProperty DoubleClickCommandProperty = DependencyProperty.Register(
            nameof(DoubleClickCommand), typeof(ICommand), typeof(TaskbarIcon));

        public static readonly RoutedEvent TrayMouseDoubleClickEvent = EventManager.RegisterRoutedEvent(
            nameof(TrayMouseDoubleClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        readonly Forms.NotifyIcon notifyIcon = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Visible = true };

        public TaskbarIcon()
        {
            notifyIcon.MouseDoubleClick += (s, e) =>
            {
                RoutedEventHelper.RaiseEvent(this, new RoutedEventArgs(TrayMouseDoubleClickEvent));
                // The command always runs with a null parameter; the real TaskbarIcon passes its
                // DoubleClickCommandParameter, a property this stub does not have.
                if (DoubleClickCommand?.CanExecute(null) == true) DoubleClickCommand.Execute(null);
            };
            notifyIcon.MouseUp += (s, e) =>
            {
                if (e.Button != Forms.MouseButtons.Right || ContextMenu == null) return;
                ContextMenu.DataContext = DataContext;
                ContextMenu.IsOpen = true;
            };
        }

        public string ToolTipText
        {
            get => (string)GetValue(ToolTipTextProperty);
            set => SetValue(ToolTipTextProperty, value);
        }

        public ICommand DoubleClickCommand
        {
            get => (ICommand)GetValue(DoubleClickCommandProperty);
            set => SetValue(DoubleClickCommandProperty, value);
        }

        public event RoutedEventHandler TrayMouseDoubleClick
        {
            add => RoutedEventHelper.AddHandler(this, TrayMouseDoubleClickEvent, value);
            remove => RoutedEventHelper.RemoveHandler(this, TrayMouseDoubleClickEvent, value);
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon icon)
            => notifyIcon.ShowBalloonTip(3000, title, message, (Forms.ToolTipIcon)icon);

        public void Dispose()
        {
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
        }
    }
}
