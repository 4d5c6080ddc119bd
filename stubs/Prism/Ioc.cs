/*
 * Stand-in for Prism.Ioc and Prism.DryIoc: a container over Microsoft.Extensions.DependencyInjection
 * and the application class that registers types and shows the shell.
 */
using Microsoft.Extensions.DependencyInjection;

using Prism.Mvvm;
using Prism.Services.Dialogs;

using System;
using System.Collections.Generic;
using System.Windows;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        T Resolve<T>();

        object Resolve(Type type);
    }

    public interface IContainerRegistry
    {
        void RegisterSingleton<T>() where T : class;

        void RegisterSingleton<T>(Func<IContainerProvider, T> factory) where T : class;

        void RegisterDialog<TView, TViewModel>(string name);
    }

    internal class Container : IContainerProvider, IContainerRegistry
    {
        private readonly ServiceCollection _services = new ServiceCollection();
        private ServiceProvider _provider;

        internal readonly Dictionary<string, (Type View, Type ViewModel)> Dialogs = new Dictionary<string, (Type, Type)>();

        public void RegisterSingleton<T>() where T : class => _services.AddSingleton<T>();

        public void RegisterSingleton<T>(Func<IContainerProvider, T> factory) where T : class => _services.AddSingleton(_ => factory(this));

        public void RegisterDialog<TView, TViewModel>(string name) => Dialogs[name] = (typeof(TView), typeof(TViewModel));

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            // The provider is built on the first Resolve, so later registrations are not seen,
            // unlike Prism's DryIoc container, which still accepts them.
            _provider ??= _services.BuildServiceProvider();
            return _provider.GetService(type) ?? ActivatorUtilities.CreateInstance(_provider, type);
        }
    }
}

namespace Prism.DryIoc
{
    using Prism.Ioc;

    public abstract class PrismApplication : Application
    {
        private readonly Container _container = new Container();

        public IContainerProvider Container => _container;

        protected abstract Window CreateShell();

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Only the dialog service is added here, unlike Prism, which also registers its event
            // aggregator and region manager.
            _container.RegisterSingleton<IDialogService>(c => new DialogService(_container));
            RegisterTypes(_container);
            ViewModelLocator.Resolver = _container.Resolve;
            var shell = CreateShell();
            MainWindow = shell;
            shell.Show();
        }
    }
}
