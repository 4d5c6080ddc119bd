/*
 * Stand-in for Prism.Services.Dialogs: a modal window hosting a registered view and its view model.
 */
using Prism.Ioc;

using System;
using System.Collections.Generic;
using System.Windows;

namespace Prism.Services.Dialogs
{
    public enum ButtonResult { None, OK, Cancel, No, Yes }

    public interface IDialogParameters
    {
        T GetValue<T>(string key);
    }

    public class DialogParameters : Dictionary<string, object>, IDialogParameters
    {
        public T GetValue<T>(string key) => TryGetValue(key, out var value) ? (T)value : default;
    }

    public interface IDialogResult
    {
        ButtonResult Result { get; }

        IDialogParameters Parameters { get; }
    }

    public class DialogResult : IDialogResult
    {
        public DialogResult(ButtonResult result, IDialogParameters parameters = null)
        {
            Result = result;
            Parameters = parameters ?? new DialogParameters();
        }

        public ButtonResult Result { get; }

        public IDialogParameters Parameters { get; }
    }

    public interface IDialogAware
    {
        string Title { get; }

        event Action<IDialogResult> RequestClose;

        bool CanCloseDialog();

        void OnDialogClosed();

        void OnDialogOpened(IDialogParameters parameters);
    }

    public interface IDialogService
    {
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
    }

    internal class DialogService : IDialogService
    {
        private readonly Container _container;

        public DialogService(Container container) { _container = container; }

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            var (viewType, viewModelType) = _container.Dialogs[name];
            var view = (FrameworkElement)_container.Resolve(viewType);
            var viewModel = (IDialogAware)_container.Resolve(viewModelType);
            view.DataContext = viewModel;
            IDialogResult result = new DialogResult(ButtonResult.None);
            var window = new Window
            {
                Content = view,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current?.MainWindow,
            };
            // Closes on RequestClose without asking CanCloseDialog and never calls OnDialogClosed,
            // unlike Prism, which checks CanCloseDialog first and calls OnDialogClosed after the
            // window closes.
            viewModel.RequestClose += r => { result = r; window.Close(); };
            viewModel.OnDialogOpened(parameters);
            window.Title = viewModel.Title;
            window.ShowDialog();
            callback?.Invoke(result);
        }
    }
}
