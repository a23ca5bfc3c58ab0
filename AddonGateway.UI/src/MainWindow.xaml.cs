/*
 * Main window bound to MainViewModel. It hands itself to TrayIconService once loaded, then
 * initializes the view model. When the user closes it while the listener is running, it offers to
 * hide to the tray instead.
 */
using System;
using System.Windows;
using AddonGateway.UI.Services;
using AddonGateway.UI.ViewModels;

namespace AddonGateway.UI;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly TrayIconService _trayIconService;

    public MainWindow(MainViewModel viewModel, TrayIconService trayIconService)
    {
        InitializeComponent();

        _viewModel = viewModel;
        _trayIconService = trayIconService;

        DataContext = _viewModel;

        Loaded += OnWindowLoaded;
        Closing += OnWindowClosing;
    }

    /// <summary>
    /// The tray icon is given the window before the view model starts, so the icon already exists
    /// while initialization runs.
    /// </summary>
    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        _trayIconService.Initialize(this);
        await _viewModel.InitializeAsync();
    }

    private void BtnMinimizeTray_Click(object sender, RoutedEventArgs e)
    {
        _trayIconService.MinimizeToTray();
    }

    /// <summary>
    /// Yes cancels the close and hides to the tray, and Cancel only cancels. No, or a close while
    /// the listener is stopped, falls through and disposes the tray icon as the window closes.
    /// </summary>
    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_viewModel.IsListenerRunning)
        {
            var result = MessageBox.Show(
                "Addon sedang aktif menerima transaksi RensaVo.\n\nKlik 'Yes' untuk minimize ke System Tray di latar belakang.\nKlik 'No' untuk menutup dan mematikan addon.",
                "Konfirmasi Penutupan",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                e.Cancel = true;
                _trayIconService.MinimizeToTray();
                return;
            }

            if (result == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }
        }

        _trayIconService.Dispose();
    }
}
