/*
 * Runs the WPF app on the .NET generic host. OnStartup finds config.json, builds a host holding
 * the core services and the UI singletons, starts it, and then resolves and shows MainWindow,
 * whose dependencies the container supplies. A failure anywhere in that sequence is shown with the
 * config path and ends the app with exit code -1. The constructor attaches handlers that report
 * unhandled exceptions, and OnExit stops and disposes the host.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using AddonGateway.Core;
using AddonGateway.UI.Controllers;
using AddonGateway.UI.Services;
using AddonGateway.UI.ViewModels;

namespace AddonGateway.UI;

public partial class App : Application
{
    /// <summary>
    /// Stays null when startup throws before Build returns, which is why OnExit checks it.
    /// </summary>
    private IHost? _host;

    public App()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            var configPath = ResolveConfigPath();

            _host = Host.CreateDefaultBuilder(e.Args)
                .ConfigureAppConfiguration((_, config) =>
                {
                    // Added after CreateDefaultBuilder's default sources, so its keys override
                    // theirs. Being optional, a missing file adds no settings instead of throwing,
                    // and reloadOnChange watches the file for edits.
                    config.AddJsonFile(configPath, optional: true, reloadOnChange: true);
                })
                .ConfigureServices((context, services) =>
                {
                    services.AddAddonGatewayCore(context.Configuration);

                    services.AddSingleton<TrayIconService>();
                    services.AddSingleton<WebView2LoginController>();
                    services.AddSingleton<MainViewModel>();
                    services.AddSingleton<MainWindow>();
                })
                .Build();

            // The host is started before MainWindow is resolved, so any hosted services registered
            // above are already running when the window and its view model are built.
            await _host.StartAsync();

            var mainWindow = _host.Services.GetRequiredService<MainWindow>();
            mainWindow.Show();
        }
        catch (Exception ex)
        {
            var innerMsg = ex.InnerException != null ? $"\n\nDetail: {ex.InnerException.Message}" : string.Empty;
            MessageBox.Show(
                $"Gagal memulai aplikasi Addon RensaVo:\n\n{ex.Message}{innerMsg}\n\nFile Konfigurasi: {ResolveConfigPath()}",
                "Startup Error - Addon Gateway",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(-1);
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(
            $"Terjadi kesalahan tidak tertangani:\n\n{e.Exception.Message}\n\nStack:\n{e.Exception.StackTrace}",
            "Unhandled Exception - Addon Gateway",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        
        // Marking the exception handled keeps the application running after the message instead of
        // letting WPF shut it down.
        e.Handled = true;
    }

    private void OnCurrentDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object, so only Exception instances are shown; this event
        // reports the error but cannot keep the process alive.
        if (e.ExceptionObject is Exception ex)
        {
            MessageBox.Show(
                $"Fatal Runtime Error:\n\n{ex.Message}\n\nStack:\n{ex.StackTrace}",
                "Fatal Error - Addon Gateway",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            try
            {
                // Stop and dispose errors are swallowed so shutdown always reaches base.OnExit.
                // The stop is waited for here, since the dispatcher runs no continuation once the
                // application exits.
                _host.StopAsync().GetAwaiter().GetResult();
                _host.Dispose();
            }
            catch
            {
            }
        }

        base.OnExit(e);
    }

    /// <summary>
    /// Prefers config.json beside the executable, then walks up through each parent directory and
    /// returns the first match, so a build output folder several levels below a folder holding
    /// config.json still finds it. With no match it returns the output path, which the optional
    /// JSON source treats as absent.
    /// </summary>
    private static string ResolveConfigPath()
    {
        var outputPath = Path.Combine(AppContext.BaseDirectory, "config.json");
        if (File.Exists(outputPath))
        {
            return outputPath;
        }

        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null)
        {
            var candidate = Path.Combine(dir.FullName, "config.json");
            if (File.Exists(candidate))
            {
                return candidate;
            }

            dir = dir.Parent;
        }

        return outputPath;
    }
}
