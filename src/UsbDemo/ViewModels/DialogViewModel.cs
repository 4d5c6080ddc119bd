/*
 * Backs a Prism dialog. On open, the title, message and brush passed in are copied into bindable
 * properties. Confirm runs OnDialogClosed, which raises RequestClose with OK and a Value
 * parameter. Decline raises RequestClose with No and no parameters.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

using System;
using System.Windows.Input;
using System.Windows.Media;

namespace UsbDemo.ViewModels
{
    public class DialogViewModel : BindableBase, IDialogAware
    {
        private string message;

        private Brush brushChange;

        private string title;

        public DialogViewModel()
        {
        }

        public string Message { get => message; set { message = value; RaisePropertyChanged(); } }

        public Brush BrushChange { get => brushChange; set { brushChange = value; RaisePropertyChanged(); } }

        public string Title { get => title; set { title = value; RaisePropertyChanged(); } }

        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Returning true lets any close request proceed without a check.
        /// </summary>
        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
            var param = new DialogParameters
            {
                { "Value", "Click Confirm" }
            };
            // The result goes to whoever subscribed to RequestClose; with no subscriber, the
            // null-conditional call does nothing.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, param));
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            Title = parameters.GetValue<string>("Title");
            Message = parameters.GetValue<string>("Message");
            BrushChange = parameters.GetValue<Brush>("Brush");
        }

        /// <summary>
        /// Each read of this property builds a new DelegateCommand around the same method.
        /// </summary>
        public ICommand ClickCommandDialogOk => new DelegateCommand(OnDialogClosed);

        public ICommand ClickCommandDialogCancel => new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.No)));

    }
}
