/*
 * View model behind the message dialog. Content, Title and Mode are bindable and raise change
 * notices, and the two commands end the dialog by setting the window's DialogResult.
 */
using Calabash.Common;
using Calabash.UI;

using manager.Abstract;

using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace manager.UI.ViewModels
{
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), uiKindName: "manager.messagebox")]
    public class MessageBox : ViewModel, IMessageBox
    {
        private string content;
        private string title;
        private int mode;
        private Window window;

        [Obfuscation(Exclude = true)]
        public ICommand OkClick { get; }
        [Obfuscation(Exclude = true)]
        public ICommand CancelClick { get; }

        public MessageBox()
        {
            // Setting DialogResult closes a window opened with ShowDialog and becomes ShowDialog's
            // return value. It needs OwnerWindow to have been set first.
            this.OkClick = new CalabashCommand(o => this.window.DialogResult = true);
            this.CancelClick = new CalabashCommand(o => this.window.DialogResult = false);
        }

        [Obfuscation(Exclude = true)]
        public string Content
        {
            get => content;
            set { content = value; TriggerPropertyChanged(nameof(Content)); }
        }

        [Obfuscation(Exclude = true)]
        public string Title
        {
            get => title;
            set { title = value; TriggerPropertyChanged(nameof(Title)); }
        }

        /// <summary>
        /// Mode 1 asks a question and shows Cancel beside OK.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public int Mode
        {
            get => mode;
            // CancelVisibility is derived from mode, so its change is raised here too; without
            // that, the Cancel button would not update.
            set { mode = value; TriggerPropertyChanged(nameof(Mode)); TriggerPropertyChanged(nameof(CancelVisibility)); }
        }

        [Obfuscation(Exclude = true)]
        public Visibility CancelVisibility => mode == 1 ? Visibility.Visible : Visibility.Collapsed;

        public Window OwnerWindow { set => this.window = value; }
    }
}
