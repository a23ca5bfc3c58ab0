/*
 * Dialog that opens the recipe's login URL in WebView2 and captures the resulting session. Login
 * pages record the cookies they already hold. When the URL leaves a page whose address contains
 * "/login", TryCaptureSessionAsync reads the cookies and a storage token, and saves them through
 * SessionStorage only if something new appeared. It then exposes the result as CapturedSession and
 * closes with DialogResult true. A manual button runs the same capture. The _sessionCaptured flag
 * stops a second capture from any trigger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using AddonGateway.Core.Providers.Models;
using AddonGateway.Core.Providers.Session;

namespace AddonGateway.UI.Views;

public partial class WebView2LoginWindow : Window
{
    private readonly WebRecipeConfig _recipe;
    private readonly SessionStorage _sessionStorage;
    private bool _sessionCaptured;

    /// <summary>
    /// The cookies ("name=value") held when a login page last finished loading. They were set
    /// before the login, so they alone do not make a session.
    /// </summary>
    private HashSet<string> _preLoginCookies = new();

    public SessionState? CapturedSession { get; private set; }

    public WebView2LoginWindow(WebRecipeConfig recipe, SessionStorage sessionStorage)
    {
        InitializeComponent();
        _recipe = recipe;
        _sessionStorage = sessionStorage;

        TxtTitle.Text = "Login Portal Web Resmi - " + _recipe.ProviderName;
        Loaded += OnWindowLoaded;
    }

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            TxtStatus.Text = "Menginisialisasi browser Chromium WebView2...";
            // CoreWebView2 is null until this completes. The handlers are attached before
            // Navigate, so the first navigation is observed.
            await BrowserView.EnsureCoreWebView2Async();

            BrowserView.CoreWebView2.SourceChanged += OnSourceChanged;
            BrowserView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;

            TxtStatus.Text = $"Membuka {_recipe.LoginUrl}...";
            BrowserView.CoreWebView2.Navigate(_recipe.LoginUrl);
        }
        catch (Exception ex)
        {
            TxtStatusIndicator.Foreground = System.Windows.Media.Brushes.Red;
            TxtStatus.Text = "Gagal inisialisasi WebView2: " + ex.Message;
            MessageBox.Show("Gagal membuka browser WebView2:\n" + ex.Message, "Error WebView2", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reacts to URL changes, including same-document changes, on any page whose address is not a
    /// login page or about:blank. It waits 1.5 s before reading, so storage the page writes just
    /// after the change can be picked up.
    /// </summary>
    private async void OnSourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
    {
        if (_sessionCaptured) return;

        var currentUrl = BrowserView.Source?.ToString() ?? string.Empty;
        if (!string.IsNullOrEmpty(currentUrl) &&
            !currentUrl.Contains("/login", StringComparison.OrdinalIgnoreCase) &&
            !currentUrl.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
        {
            TxtStatusIndicator.Foreground = System.Windows.Media.Brushes.DodgerBlue;
            TxtStatus.Text = "Terdeteksi halaman internal: " + currentUrl + ". Memeriksa sesi...";
            await Task.Delay(1500);
            await TryCaptureSessionAsync();
        }
    }

    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_sessionCaptured) return;

        var currentUrl = BrowserView.Source?.ToString() ?? string.Empty;
        if (!string.IsNullOrEmpty(currentUrl) && !currentUrl.Contains("/login", StringComparison.OrdinalIgnoreCase))
        {
            await TryCaptureSessionAsync();
        }
        else if (BrowserView.CoreWebView2 != null)
        {
            var searchUrl = string.IsNullOrEmpty(_recipe.BaseUrl) ? _recipe.LoginUrl : _recipe.BaseUrl;
            var cookies = await BrowserView.CoreWebView2.CookieManager.GetCookiesAsync(searchUrl);
            // The baseline is replaced on each login page load. Because the entries hold both name
            // and value, a cookie whose value changes at login counts as new.
            _preLoginCookies = cookies.Select(c => $"{c.Name}={c.Value}").ToHashSet();
        }
    }

    private async Task TryCaptureSessionAsync()
    {
        if (_sessionCaptured || BrowserView.CoreWebView2 == null) return;
        // Set before the first await, so SourceChanged, NavigationCompleted or the button starting
        // another capture meanwhile returns early and cannot save again or close twice.
        _sessionCaptured = true;

        try
        {
            var cookieManager = BrowserView.CoreWebView2.CookieManager;
            var searchUrl = string.IsNullOrEmpty(_recipe.BaseUrl) ? _recipe.LoginUrl : _recipe.BaseUrl;
            var rawCookies = await cookieManager.GetCookiesAsync(searchUrl);

            string? authToken = null;
            // The token is read from localStorage first, then sessionStorage. Either way the
            // script returns an empty string when neither holds the key.
            var tokenStorageKey = _recipe.SessionManagement.TokenStorageKey ?? "access_token";
            
            try
            {
                // Serializing the key produces a quoted, escaped JavaScript string literal, so the
                // key is inserted into the script as data.
                var keyLiteral = Newtonsoft.Json.JsonConvert.SerializeObject(tokenStorageKey);
                var jsCode = $"localStorage.getItem({keyLiteral}) || sessionStorage.getItem({keyLiteral}) || ''";
                // ExecuteScriptAsync returns the script result JSON-encoded, so an empty string
                // comes back as "\"\"" and is filtered out below.
                var tokenJson = await BrowserView.CoreWebView2.ExecuteScriptAsync(jsCode);
                if (!string.IsNullOrEmpty(tokenJson) && tokenJson != "null" && tokenJson != "\"\"")
                {
                    // Deserializing yields the raw stored value. Trim then removes quotes left
                    // when the page stored a JSON string: for example, a stored "\"abc\"" becomes
                    // abc.
                    authToken = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(tokenJson)?.Trim('"');
                }
            }
            catch
            {
            }

            var serializableCookies = new List<SerializableCookie>();
            foreach (var c in rawCookies)
            {
                DateTimeOffset? expires = null;
                try
                {
                    // DateTime.MinValue is treated as having no expiry. It and any expiry the
                    // conversion rejects both leave Expires null.
                    if (c.Expires != DateTime.MinValue)
                    {
                        expires = new DateTimeOffset(c.Expires);
                    }
                }
                catch
                {
                }

                serializableCookies.Add(new SerializableCookie
                {
                    Name = c.Name,
                    Value = c.Value,
                    Domain = c.Domain,
                    Path = c.Path,
                    Secure = c.IsSecure,
                    HttpOnly = c.IsHttpOnly,
                    Expires = expires
                });
            }

            // Only a token or a cookie that the login page did not already hold counts as a
            // session. Without one nothing is saved, and the flag is cleared so a later navigation
            // or the button can retry.
            _sessionCaptured = !string.IsNullOrWhiteSpace(authToken) ||
                serializableCookies.Any(c => !_preLoginCookies.Contains($"{c.Name}={c.Value}"));
            if (_sessionCaptured)
            {
                CapturedSession = new SessionState
                {
                    ProviderId = _recipe.ProviderId,
                    AuthToken = authToken,
                    Cookies = serializableCookies,
                    LastUpdated = DateTimeOffset.UtcNow
                };

                // The session is saved before the dialog closes. If the save throws, the catch
                // below clears the flag and the dialog stays open.
                await _sessionStorage.SaveSessionAsync(CapturedSession);

                TxtStatusIndicator.Foreground = System.Windows.Media.Brushes.ForestGreen;
                TxtStatus.Text = $"Sesi {_recipe.ProviderName} berhasil ditangkap ({serializableCookies.Count} cookies)! Menutup dialog...";

                // The one-second pause lets the success status show before the dialog closes.
                await Task.Delay(1000);
                DialogResult = true;
                Close();
            }
        }
        catch (Exception ex)
        {
            // A failed read or save clears the flag, so a later navigation or the button can retry.
            _sessionCaptured = false;
            TxtStatus.Text = "Error ekstraksi sesi: " + ex.Message;
        }
    }

    private async void BtnCaptureManual_Click(object sender, RoutedEventArgs e)
    {
        TxtStatus.Text = "Menjalankan ekstraksi sesi manual...";
        await TryCaptureSessionAsync();
        // The flag is false here when no new cookie or token was found or the read failed. It also
        // stays true if another capture was already running, so no warning appears then.
        if (!_sessionCaptured)
        {
            MessageBox.Show("Belum mendeteksi cookies atau token login yang valid. Pastikan Anda sudah login ke dashboard akun terlebih dahulu.", "Sesi Belum Ditemukan", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult to false tells the caller that no session was captured.
        DialogResult = false;
        Close();
    }
}
