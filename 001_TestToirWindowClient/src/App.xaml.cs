/*
 * Loads appsettings.json from the current directory, registers the configuration, logging, client
 * service and windows in a container, and shows the assistant picker first. When the picker
 * reports a choice, the assistant number is written onto the singleton AppConfig before MainWindow
 * is resolved, so the main window and its later session start read the chosen number.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TestToirWindowClient.Services;
using System;
using System.Windows;
using ZaraClient.Common.Models;
using ZaraClient.Common.Services;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.DependencyInjection.Extensions;
using NLog.Extensions.Logging;

namespace TestToirWindowClient
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Static so that container-built windows can resolve more services themselves; MainWindow
        /// takes its GrpcClientService from here.
        /// </summary>
        public static IServiceProvider ServiceProvider { get; private set; }
        public IConfiguration Configuration { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            // With optional set to false, startup throws if appsettings.json is missing from the
            // current directory.
            var builder = new ConfigurationBuilder()
                .SetBasePath(Environment.CurrentDirectory)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);

            Configuration = builder.Build();

            var services = new ServiceCollection();
            ConfigureServices(services);
            ServiceProvider = services.BuildServiceProvider();

            var selectAssistantWindow = ServiceProvider.GetRequiredService<SelectAssistantWindow>();
            selectAssistantWindow.AssistantSelected += OnAssistantSelected;
            selectAssistantWindow.Show();
        }

        private static void OnAssistantSelected(object? sender, string number)
        {
            var settings = ServiceProvider.GetRequiredService<AppConfig>();
            // This must come before MainWindow is resolved, because both use the same singleton
            // AppConfig and MainWindow reads AssistantNumber when the login form is submitted.
            settings.AssistantNumber = number;

            var mainWindow = ServiceProvider.GetRequiredService<MainWindow>();
            mainWindow.Show();
        }

        private void ConfigureServices(IServiceCollection services)
        {
            // AppConfig is bound once from the AppSettings section; the service and windows are
            // transient, so each MainWindow gets its own GrpcClientService.
            services
                .AddSingleton(Configuration.GetSection("AppSettings").Get<AppConfig>())
                .AddTransient<GrpcClientService>()
                .AddLogging((ILoggingBuilder loggingBuilder) =>
                {
                    // The default providers are removed so NLog is the only sink, and the Trace
                    // minimum leaves filtering to the NLog configuration.
                    loggingBuilder.ClearProviders();
                    loggingBuilder.SetMinimumLevel(LogLevel.Trace);
                    loggingBuilder.AddNLog(Configuration);
                })
                .AddTransient<SelectAssistantWindow>()
                .AddTransient<MainWindow>();
                
        }
    }
}
