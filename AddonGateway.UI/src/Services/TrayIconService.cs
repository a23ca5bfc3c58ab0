/*
 * Puts a shield icon in the Windows notification area for a WPF main window, with a context menu
 * to reopen or close that window, and hides or restores the window on request. Initialize must run
 * before the other methods; until it does, MinimizeToTray and RestoreFromTray return without doing
 * anything. Dispose removes the icon.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.Extensions.Hosting;

namespace AddonGateway.UI.Services;

/// <summary>
/// Handles minimizing the app to the system tray with context menu actions.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private NotifyIcon? _notifyIcon;
    private Window? _mainWindow;

    public void Initialize(Window mainWindow)
    {
        // The stored window is shared by both menu items, the double-click handler and the
        // minimize and restore methods.
        _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));

        _notifyIcon = new NotifyIcon
        {
            Icon = SystemIcons.Shield,
            Text = "RensaVo Addon Gateway (Multi-Provider Web)",
            Visible = true
        };

        var contextMenu = new ContextMenuStrip();
        
        var openItem = new ToolStripMenuItem("Buka Dashboard");
        openItem.Click += (_, _) => RestoreFromTray();
        // Bold marks the open item as the menu's main action; the new Font is built from the
        // item's current font.
        openItem.Font = new System.Drawing.Font(openItem.Font, System.Drawing.FontStyle.Bold);

        var exitItem = new ToolStripMenuItem("Keluar / Exit");
        exitItem.Click += (_, _) =>
        {
            // Closing the window runs its closing confirmation, whose cancel is honoured; the
            // window disposes this icon when the close goes ahead, so it does not linger.
            _mainWindow.Close();
        };

        contextMenu.Items.Add(openItem);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(exitItem);

        _notifyIcon.ContextMenuStrip = contextMenu;
        _notifyIcon.DoubleClick += (_, _) => RestoreFromTray();
    }

    public void MinimizeToTray()
    {
        if (_mainWindow is null)
        {
            return;
        }

        // Hiding as well as minimizing takes the window off the taskbar, leaving the tray icon as
        // the way back; the balloon tip is requested for 1500 ms.
        _mainWindow.WindowState = WindowState.Minimized;
        _mainWindow.Hide();
        _notifyIcon?.ShowBalloonTip(
            1500, 
            "RensaVo Addon Gateway", 
            "Aplikasi diminimize ke System Tray dan tetap memproses transaksi di latar belakang.", 
            ToolTipIcon.Info);
    }

    public void RestoreFromTray()
    {
        if (_mainWindow is null)
        {
            return;
        }

        // Show makes the window visible again, Normal undoes the minimize done when hiding, and
        // Activate brings it to the foreground.
        _mainWindow.Show();
        _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    public void Dispose()
    {
        if (_notifyIcon is not null)
        {
            // Hiding before disposing takes the icon out of the tray at once; clearing the field
            // makes a second Dispose do nothing and turns later balloon calls into no-ops.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }
    }
}
