/*
 * Starts the app on Prism with DryIoc, shows a container-resolved MainWindow as the shell, and
 * shares one configuration read from appsettings.json.
 */
using Microsoft.Extensions.Configuration;

using Prism.DryIoc;
using Prism.Ioc;

using System.Windows;

using UsbDemo.Entitiy;
using UsbDemo.ViewModels;
using UsbDemo.Views;

namespace UsbDemo
{
    public partial class App : PrismApplication
    {
        protected override Window CreateShell()
        {
            return Container.Resolve<MainWindow>();
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // The factory runs once, on first resolve; AddJsonFile defaults to a required file, so
            // Build throws if it is missing.
            containerRegistry.RegisterSingleton<IConfiguration>(c =>
            {
                var configuration = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json")
                .Build();
                return configuration;
            });
            containerRegistry.RegisterSingleton<EventBus>();
            containerRegistry.RegisterDialog<Dialog, DialogViewModel>("Dialog");
        }
    }
}
