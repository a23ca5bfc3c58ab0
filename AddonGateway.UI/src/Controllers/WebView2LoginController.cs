/*
 * Shows the WebView2 login window for one provider recipe as a modal dialog on the UI thread and
 * hands back the session it captured, or null when the dialog is not confirmed or captured
 * nothing.
 */
using AddonGateway.Core.Providers.Models;
using AddonGateway.Core.Providers.Session;
using AddonGateway.UI.Views;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Threading;

namespace AddonGateway.UI.Controllers;

/// <summary>
/// Orchestrates login windows and session capture.
/// </summary>
public sealed class WebView2LoginController
{
    private readonly SessionStorage _sessionStorage;

    public WebView2LoginController(SessionStorage sessionStorage)
    {
        _sessionStorage = sessionStorage;
    }

    public Task<SessionState?> OpenLoginDialogAsync(WebRecipeConfig recipe, Window? owner = null)
    {
        ArgumentNullException.ThrowIfNull(recipe);

        // Dispatcher.Invoke runs synchronously and ShowDialog blocks until the window closes, so
        // the task is already completed when it is returned.
        var tcs = new TaskCompletionSource<SessionState?>();

        Application.Current.Dispatcher.Invoke(() =>
        {
            var loginWindow = new WebView2LoginWindow(recipe, _sessionStorage);
            if (owner != null)
            {
                loginWindow.Owner = owner;
            }

            var res = loginWindow.ShowDialog();
            if (res == true && loginWindow.CapturedSession != null)
            {
                tcs.SetResult(loginWindow.CapturedSession);
            }
            else
            {
                tcs.SetResult(null);
            }
        });

        return tcs.Task;
    }
}
