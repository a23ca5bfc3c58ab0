/*
 * Backs the gateway dashboard: it starts and stops the local HTTP listener through the
 * orchestrator, loads provider recipes, checks the selected provider's balance with its stored
 * session, opens WebView2 login and shows license status. InitializeAsync must run once after
 * construction; it initializes the license, loads recipes, starts the listener, then registers
 * every recipe with the keep-alive daemon and starts it. Orchestrator, license and keep-alive
 * events arrive through handlers that marshal onto the UI dispatcher before touching bound state.
 * Properties raise PropertyChanged through SetField only when their value changes, and the
 * transaction and log lists keep the newest entry first under fixed caps.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using AddonGateway.Core.Configuration;
using AddonGateway.Core.Licensing;
using AddonGateway.Core.Licensing.Models;
using AddonGateway.Core.Providers;
using AddonGateway.Core.Providers.Engine;
using AddonGateway.Core.Providers.Models;
using AddonGateway.Core.Providers.Session;
using AddonGateway.Core.Server;
using AddonGateway.Core.Server.Models;
using AddonGateway.UI.Common;
using AddonGateway.UI.Controllers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LicenseManager = AddonGateway.Core.Licensing.LicenseManager;

namespace AddonGateway.UI.ViewModels;

/// <summary>
/// Transaction log item representation for the DataGrid log view.
/// </summary>
public sealed class TransactionItemViewModel
{
    /// <summary>
    /// Holds only the first eight characters of the request's transaction id, cut by the
    /// transaction handler.
    /// </summary>
    public string TransactionId { get; init; } = string.Empty;
    public string Timestamp { get; init; } = string.Empty;
    public string ProviderName { get; init; } = string.Empty;
    public string Destination { get; init; } = string.Empty;
    public string Nominal { get; init; } = string.Empty;
    public string RefId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    /// <summary>
    /// Green is the default; the transaction handler switches it to red for any status other than
    /// Success.
    /// </summary>
    public string StatusColor { get; init; } = "#10B981";
    public string Duration { get; init; } = string.Empty;
    public string FormattedReply { get; init; } = string.Empty;
}

/// <summary>
/// Main dashboard ViewModel for the Addon Gateway UI.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly GatewayOrchestrator _orchestrator;
    private readonly ProviderRecipeRegistry _recipeRegistry;
    private readonly IProviderEngine _providerEngine;
    private readonly SessionStorage _sessionStorage;
    private readonly LicenseManager _licenseManager;
    private readonly KeepAliveDaemon _keepAliveDaemon;
    private readonly WebView2LoginController _loginController;
    private readonly HwidGenerator _hwidGenerator;
    private readonly ServerConfig _serverConfig;
    private readonly LicensingConfig _licensingConfig;
    private readonly ILogger<MainViewModel> _logger;

    public MainViewModel(
        GatewayOrchestrator orchestrator,
        ProviderRecipeRegistry recipeRegistry,
        IProviderEngine providerEngine,
        SessionStorage sessionStorage,
        LicenseManager licenseManager,
        KeepAliveDaemon keepAliveDaemon,
        WebView2LoginController loginController,
        HwidGenerator hwidGenerator,
        IOptions<ServerConfig> serverOptions,
        IOptions<LicensingConfig> licensingOptions,
        ILogger<MainViewModel> logger)
    {
        _orchestrator = orchestrator;
        _recipeRegistry = recipeRegistry;
        _providerEngine = providerEngine;
        _sessionStorage = sessionStorage;
        _licenseManager = licenseManager;
        _keepAliveDaemon = keepAliveDaemon;
        _loginController = loginController;
        _hwidGenerator = hwidGenerator;
        // Options values are read once here, so host, port and licensing server URL stay fixed for
        // this view model's lifetime.
        _serverConfig = serverOptions.Value;
        _licensingConfig = licensingOptions.Value;
        _logger = logger;

        // Initialize Commands
        ToggleListenerCommand = new AsyncRelayCommand(ToggleListenerAsync);
        // The async commands get no predicate, so each is disabled only while its own run is in
        // progress and clicks during that run are ignored.
        CheckBalanceCommand = new AsyncRelayCommand(CheckBalanceAsync);
        OpenLoginDialogCommand = new AsyncRelayCommand(OpenLoginDialogAsync);
        ReloadRecipesCommand = new RelayCommand(ReloadRecipes);
        CopyHwidCommand = new RelayCommand(CopyHwid);
        ClearLogsCommand = new RelayCommand(() => Logs.Clear());
        OpenPortalCommand = new RelayCommand(OpenPortal);
        SyncLicenseCommand = new AsyncRelayCommand(SyncLicenseAsync);

        // Subscribe to Orchestrator Events
        _orchestrator.OnTransactionCompleted += OnTransactionCompletedHandler;

        // Subscribe to License Events
        _licenseManager.OnLicenseStatusChanged += OnLicenseStatusChangedHandler;

        // Subscribe to Keep-Alive Events
        _keepAliveDaemon.OnBalanceUpdated += OnKeepAliveBalanceUpdated;
    }

    #region Properties

    public bool IsListenerRunning
    {
        get => _isListenerRunning;
        // Set only by StartListenerAsync and ToggleListenerAsync; the toggle chooses between stop
        // and start from this flag.
        set => SetField(ref _isListenerRunning, value);
    }
    private bool _isListenerRunning;

    public string ListenerStatusText
    {
        get => _listenerStatusText;
        set => SetField(ref _listenerStatusText, value);
    }
    /// <summary>
    /// The yellow starting text stays until StartListenerAsync reports success or failure.
    /// </summary>
    private string _listenerStatusText = "MEMULAI...";

    public string ListenerStatusColor
    {
        get => _listenerStatusColor;
        set => SetField(ref _listenerStatusColor, value);
    }
    private string _listenerStatusColor = "#EAB308"; // yellow default

    /// <summary>
    /// Recomputed through GetHwid on every read and never raises PropertyChanged, so bindings read
    /// it once.
    /// </summary>
    public string HwidDisplay => _hwidGenerator.GetHwid();

    public string LicenseBadgeText
    {
        get => _licenseBadgeText;
        set => SetField(ref _licenseBadgeText, value);
    }
    private string _licenseBadgeText = "MEMERIKSA LISENSI...";

    public string LicenseBadgeColor
    {
        get => _licenseBadgeColor;
        set => SetField(ref _licenseBadgeColor, value);
    }
    private string _licenseBadgeColor = "#EAB308";

    public string OutletName
    {
        get => _outletName;
        set => SetField(ref _outletName, value);
    }
    private string _outletName = "Outlet Pulsa";

    /// <summary>
    /// Refilled in place by ReloadRecipes so bindings keep the same collection instance.
    /// </summary>
    public ObservableCollection<WebRecipeConfig> Recipes { get; } = new();

    public WebRecipeConfig? SelectedRecipe
    {
        get => _selectedRecipe;
        set
        {
            // The balance check runs only when the selection really changes to a non-null recipe;
            // its task is discarded, so nothing awaits it here and the setter returns at once.
            if (SetField(ref _selectedRecipe, value) && value is not null)
            {
                _ = UpdateBalanceForSelectedRecipeAsync(value);
            }
        }
    }
    private WebRecipeConfig? _selectedRecipe;

    public string LiveBalanceText
    {
        get => _liveBalanceText;
        set => SetField(ref _liveBalanceText, value);
    }
    private string _liveBalanceText = "Rp -";

    public string LatestReplyText
    {
        get => _latestReplyText;
        set => SetField(ref _latestReplyText, value);
    }
    private string _latestReplyText = "Siap menerima transaksi dari RensaVo...";

    /// <summary>
    /// Both lists hold the newest entry first: Transactions is capped at 200 items and Logs at 100.
    /// </summary>
    public ObservableCollection<TransactionItemViewModel> Transactions { get; } = new();
    public ObservableCollection<string> Logs { get; } = new();

    #endregion

    #region Commands

    public ICommand ToggleListenerCommand { get; }
    public ICommand CheckBalanceCommand { get; }
    public ICommand OpenLoginDialogCommand { get; }
    public ICommand ReloadRecipesCommand { get; }
    public ICommand CopyHwidCommand { get; }
    public ICommand ClearLogsCommand { get; }
    public ICommand OpenPortalCommand { get; }
    public ICommand SyncLicenseCommand { get; }

    #endregion

    #region Methods

    /// <summary>
    /// Initializes providers, license, and starts listener on application launch.
    /// </summary>
    public async Task InitializeAsync()
    {
        AddLog("[SYSTEM] Inisialisasi Addon Gateway Multi-Provider Web v2.0...");
        AddLog($"[HWID] Machine Hardware ID: {HwidDisplay}");

        // 1. Initialize licensing
        await _licenseManager.InitializeAsync();
        // The license is initialized first so the badge shows the stored status before the
        // listener starts.
        UpdateLicenseBadge(_licenseManager.CurrentStatus);

        // 2. Load recipes
        ReloadRecipes();

        // 3. Start local listener
        await StartListenerAsync();

        // 4. Register providers to Keep-Alive Daemon & start it
        foreach (var recipe in _recipeRegistry.GetAllRecipes())
        {
            _keepAliveDaemon.RegisterProvider(recipe);
        }
        await _keepAliveDaemon.StartAsync();
    }

    /// <summary>
    /// Turns any start exception into a red GAGAL START status and a log line instead of throwing,
    /// so both initialization and the toggle command continue.
    /// </summary>
    private async Task StartListenerAsync()
    {
        try
        {
            await _orchestrator.StartAsync();
            IsListenerRunning = true;
            ListenerStatusText = $"ONLINE ({_serverConfig.Host}:{_serverConfig.Port})";
            ListenerStatusColor = "#10B981"; // emerald green
            AddLog($"[HTTP] Listener aktif pada {_serverConfig.GetListeningPrefix()}");
        }
        catch (Exception ex)
        {
            IsListenerRunning = false;
            ListenerStatusText = "GAGAL START";
            ListenerStatusColor = "#EF4444"; // red
            AddLog($"[ERROR] Gagal menyalakan listener: {ex.Message}");
        }
    }

    private async Task ToggleListenerAsync()
    {
        // Stopping is not wrapped in a try, unlike starting, which goes through
        // StartListenerAsync.
        if (IsListenerRunning)
        {
            await _orchestrator.StopAsync();
            IsListenerRunning = false;
            ListenerStatusText = "STOPPED";
            ListenerStatusColor = "#EF4444";
            AddLog("[HTTP] Listener dihentikan oleh pengguna.");
        }
        else
        {
            await StartListenerAsync();
        }
    }

    private async Task CheckBalanceAsync()
    {
        // Without a selected provider the user gets a hint and no balance request is made.
        if (SelectedRecipe is null)
        {
            MessageBox.Show("Pilih provider terlebih dahulu dari daftar.", "Pilih Provider", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await UpdateBalanceForSelectedRecipeAsync(SelectedRecipe);
    }

    private async Task UpdateBalanceForSelectedRecipeAsync(WebRecipeConfig recipe)
    {
        // Set before the awaits so the user sees progress. Every exit path below overwrites it
        // while this provider stays selected.
        LiveBalanceText = "Memeriksa...";
        AddLog($"[SALDO] Memeriksa saldo {recipe.ProviderName}...");

        var session = await _sessionStorage.LoadSessionAsync(recipe.ProviderId);
        // A missing session and a session without credentials are treated alike: no engine call,
        // only a not-logged-in notice.
        if (session is null || !session.HasCredentials)
        {
            // Uses the same provider-id comparison as the result check below, so a recipe that was
            // deselected during the load leaves the display alone.
            if (SelectedRecipe?.ProviderId == recipe.ProviderId)
            {
                LiveBalanceText = "Belum Login";
            }
            AddLog($"[SALDO] Sesi {recipe.ProviderName} belum login. Klik tombol Login Webview.");
            return;
        }

        var result = await _providerEngine.GetBalanceAsync(recipe, session);
        // A check that ends after another provider was selected only logs, so the display keeps
        // the selected provider's state.
        var isSelected = SelectedRecipe?.ProviderId == recipe.ProviderId;
        if (result.IsSuccess)
        {
            if (isSelected)
            {
                // For example a successful Value of 150.000 is shown as Rp 150.000; the value is
                // printed as the engine returned it, without reformatting.
                LiveBalanceText = $"Rp {result.Value}";
            }
            AddLog($"[SALDO] Saldo {recipe.ProviderName}: Rp {result.Value}");
        }
        else
        {
            if (isSelected)
            {
                LiveBalanceText = "Gagal Cek";
            }
            AddLog($"[SALDO] Gagal cek saldo: {result.Error}");
        }
    }

    private async Task OpenLoginDialogAsync()
    {
        if (SelectedRecipe is null)
        {
            MessageBox.Show("Pilih provider terlebih dahulu untuk login.", "Pilih Provider", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        AddLog($"[WEBVIEW2] Membuka jendela login resmi: {SelectedRecipe.ProviderName}...");

        // The controller shows the window modally, so this resumes only after the dialog has
        // closed.
        var session = await _loginController.OpenLoginDialogAsync(SelectedRecipe, Application.Current.MainWindow);

        if (session is not null)
        {
            AddLog($"[WEBVIEW2] Login sukses! Kredensial & cookies {SelectedRecipe.ProviderName} tersimpan.");
            // Re-reads SelectedRecipe after the dialog, and the balance check loads the session
            // saved by the login window from storage.
            await UpdateBalanceForSelectedRecipeAsync(SelectedRecipe);
        }
        else
        {
            AddLog("[WEBVIEW2] Dialog login ditutup.");
        }
    }

    private void ReloadRecipes()
    {
        // The registry reloads from its source first, then the bound collection is cleared and
        // refilled in registry order.
        _recipeRegistry.Reload();
        Recipes.Clear();
        foreach (var recipe in _recipeRegistry.GetAllRecipes())
        {
            Recipes.Add(recipe);
        }

        // An existing selection is kept, even though the list now holds fresh objects; only an
        // empty selection picks the first recipe, which triggers a balance check through the
        // setter. With zero recipes the selection is left untouched.
        if (Recipes.Count > 0 && SelectedRecipe is null)
        {
            SelectedRecipe = Recipes[0];
        }

        AddLog($"[RECIPE] Berhasil memuat {Recipes.Count} resep provider dari folder providers/");
    }

    private void CopyHwid()
    {
        // Copies the HWID string exactly as GetHwid returns it, without escaping.
        Clipboard.SetText(HwidDisplay);
        MessageBox.Show($"HWID berhasil disalin ke clipboard:\n{HwidDisplay}", "HWID Disalin", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OpenPortal()
    {
        try
        {
            // Determine the portal URL: use configured ServerUrl, or default to localhost
            string baseUrl = (!string.IsNullOrEmpty(_licensingConfig.ServerUrl) && !_licensingConfig.ServerUrl.Contains("domainanda.com"))
                ? _licensingConfig.ServerUrl.TrimEnd('/')
                : "http://localhost:3000";

            // Trailing slashes are trimmed above so exactly one slash precedes the query, and the
            // HWID is percent-escaped for the query string.
            var url = $"{baseUrl}/?hwid={Uri.EscapeDataString(HwidDisplay)}";
            AddLog($"[PORTAL] Membuka portal lisensi: {url}");

            // UseShellExecute hands the URL to the shell, which opens it in the default browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to launch licensing purchase portal");
            MessageBox.Show(
                $"Gagal membuka browser secara otomatis:\n{ex.Message}\n\nSilakan buka tautan berikut secara manual:\nhttp://localhost:3000/?hwid={HwidDisplay}",
                "Buka Portal Lisensi",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async Task SyncLicenseAsync()
    {
        AddLog("[LISENSI] Menghubungi server lisensi untuk sinkronisasi data...");
        try
        {
            // The badge is updated from the server result whether it reports active or not.
            var result = await _licenseManager.SyncLicenseFromServerAsync();
            UpdateLicenseBadge(result);

            if (result.IsActive)
            {
                // An empty outlet name from the server keeps the one already shown.
                if (!string.IsNullOrEmpty(result.OutletName))
                {
                    OutletName = result.OutletName;
                }

                AddLog($"[LISENSI] Sinkronisasi sukses! Status: AKTIF ({result.DaysRemaining} hari lagi).");
                MessageBox.Show(
                    $"Sinkronisasi Lisensi Berhasil!\n\n" +
                    $"Status: AKTIF\n" +
                    $"Outlet: {result.OutletName}\n" +
                    $"Masa Aktif: {result.DaysRemaining} Hari Lagi (s/d {result.ExpiresAt:dd MMM yyyy})\n" +
                    $"HWID: {HwidDisplay}",
                    "Lisensi Berhasil Disinkronkan",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                AddLog($"[LISENSI] Status lisensi di server: {result.Status} ({result.Message})");
                MessageBox.Show(
                    $"Status Lisensi di Server:\n{result.Status}\n\nDetail: {result.Message}\n\nJika pembayaran Anda sudah berhasil, pastikan transaksi telah disetujui admin di bot Telegram atau panel admin.",
                    "Status Lisensi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to sync license manually");
            AddLog($"[LISENSI] Gagal sinkronisasi: {ex.Message}");
            MessageBox.Show(
                $"Gagal menghubungi server lisensi:\n\n{ex.Message}\n\nPastikan komputer terhubung dengan internet.",
                "Gagal Sinkronisasi",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Invoked by the orchestrator's event, which may fire off the UI thread; Dispatcher.Invoke
    /// blocks that caller until the row, reply text and log are updated.
    /// </summary>
    private void OnTransactionCompletedHandler(RensavoTransactionRequest request, RensavoTransactionResponse response, WebRecipeConfig? recipe)
    {
        // Ensure UI updates on dispatcher thread
        Application.Current.Dispatcher.Invoke(() =>
        {
            var isSuccess = response.Status == RensavoTransactionStatus.Success;

            var trxVm = new TransactionItemViewModel
            {
                TransactionId = request.TransactionId[..8],
                Timestamp = DateTime.Now.ToString("HH:mm:ss"),
                ProviderName = recipe?.ProviderName ?? "Unknown",
                Destination = string.IsNullOrEmpty(request.Destination) ? "-" : request.Destination,
                Nominal = request.Nominal > 0 ? $"{request.Nominal:N0}" : "-",
                RefId = string.IsNullOrEmpty(request.RefId) ? "-" : request.RefId,
                Status = response.Status.ToString().ToUpperInvariant(),
                StatusColor = isSuccess ? "#10B981" : "#EF4444",
                Duration = $"{response.DurationMs} ms",
                FormattedReply = response.FormattedReply
            };

            Transactions.Insert(0, trxVm);
            // Rows arrive one at a time, so dropping the single oldest row keeps the list at 200
            // at most.
            if (Transactions.Count > 200)
            {
                Transactions.RemoveAt(Transactions.Count - 1);
            }

            LatestReplyText = $"[{trxVm.Timestamp}] {response.FormattedReply}";
            AddLog($"[TRX] [{trxVm.Status}] {request.RawCommand} -> {response.FormattedReply} ({response.DurationMs} ms)");

            // Refresh balance display if a remaining balance was reported
            if (!string.IsNullOrEmpty(response.RemainingBalance))
            {
                // The balance text is replaced only when the response carries a remaining balance.
                LiveBalanceText = $"Rp {response.RemainingBalance}";
            }
        });
    }

    private void OnLicenseStatusChangedHandler(LicenseVerificationResult result)
    {
        // License events may come from a background check, so all badge and log updates run on the
        // UI thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            UpdateLicenseBadge(result);
            if (!string.IsNullOrEmpty(result.OutletName))
            {
                OutletName = result.OutletName;
            }

            // Suspended gets its own warning; other inactive statuses only change the badge.
            if (result.Status == LicenseStatus.Suspended)
            {
                AddLog("[LISENSI] PERINGATAN: Status lisensi DITANGGUHKAN (SUSPENDED). Transaksi diblokir.");
            }
            else if (result.IsActive)
            {
                AddLog($"[LISENSI] Lisensi aktif untuk {result.OutletName} ({result.DaysRemaining} hari lagi).");
            }
        });
    }

    private void OnKeepAliveBalanceUpdated(string providerId, string balance)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            // The daemon pings every registered provider, but only the selected one's balance
            // reaches the display; all are logged.
            if (SelectedRecipe?.ProviderId == providerId)
            {
                LiveBalanceText = $"Rp {balance}";
            }
            AddLog($"[KEEPALIVE] Auto-ping saldo {providerId}: Rp {balance}");
        });
    }

    private void UpdateLicenseBadge(LicenseVerificationResult result)
    {
        // For example an active result with 12 days remaining shows ACTIVE (12 Hari Lagi) in
        // green; any inactive status shows its enum name uppercased in red.
        if (result.IsActive)
        {
            LicenseBadgeText = $"ACTIVE ({result.DaysRemaining} Hari Lagi)";
            LicenseBadgeColor = "#10B981";
        }
        else
        {
            LicenseBadgeText = result.Status.ToString().ToUpperInvariant();
            LicenseBadgeColor = "#EF4444";
        }
    }

    /// <summary>
    /// Callers reach this from the UI thread, either directly from commands or through the
    /// dispatcher in the event handlers, as required for the bound collection.
    /// </summary>
    private void AddLog(string message)
    {
        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        Logs.Insert(0, $"[{timestamp}] {message}");
        // Messages are added one at a time, so removing the single oldest line holds the log at
        // 100 entries.
        if (Logs.Count > 100)
        {
            Logs.RemoveAt(Logs.Count - 1);
        }
    }

    #endregion

    #region INotifyPropertyChanged Implementation

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false with no event when the value is equal under the default comparer; the
    /// SelectedRecipe setter uses the true result to start a balance check only on a real change.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    #endregion
}
