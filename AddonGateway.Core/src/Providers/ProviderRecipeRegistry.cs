using System.Collections.Concurrent;
using AddonGateway.Core.Providers.Models;
using AddonGateway.Core.Server;
using AddonGateway.Core.Server.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AddonGateway.Core.Providers;

/// <summary>
/// Thread-safe registry that loads and caches all JSON provider recipes from the /providers directory.
/// Maintains a catalog of supported PPOB vendors and their regex command mappings.
/// </summary>
public sealed class ProviderRecipeRegistry
{
    private readonly string _recipesDirectory;
    private readonly ILogger<ProviderRecipeRegistry> _logger;
    /// <summary>
    /// Keyed by ProviderId ignoring case; two files with the same id leave only the one loaded
    /// later.
    /// </summary>
    private volatile ConcurrentDictionary<string, WebRecipeConfig> _recipes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Initializes a new instance of the <see cref="ProviderRecipeRegistry"/> class.
    /// </summary>
    /// <param name="logger">Logger instance for tracking registry loading events.</param>
    /// <param name="recipesDirectory">Optional custom directory path. Defaults to 'providers' folder under application base directory.</param>
    public ProviderRecipeRegistry(ILogger<ProviderRecipeRegistry> logger, string? recipesDirectory = null)
    {
        _logger = logger;
        _recipesDirectory = recipesDirectory ?? ResolveDefaultRecipesDirectory();

        // Loading happens in the constructor, so disk I/O and parse errors show up as log entries
        // during construction.
        Reload();
    }

    /// <summary>
    /// Returns all registered provider recipes in the system.
    /// </summary>
    public IReadOnlyList<WebRecipeConfig> GetAllRecipes()
    {
        return _recipes.Values.ToList();
    }

    /// <summary>
    /// Retrieves a provider recipe by its unique vendor ID (e.g., "ahlipay", "matrix99").
    /// </summary>
    public WebRecipeConfig? GetRecipe(string providerId)
    {
        _recipes.TryGetValue(providerId, out var recipe);
        return recipe;
    }

    /// <summary>
    /// Scans an incoming raw command string against all registered provider patterns,
    /// returning the first provider match along with the parsed <see cref="RensavoTransactionRequest"/>.
    /// </summary>
    /// <param name="rawCommand">The raw incoming command string (e.g. "DGPLN PLN 200000 idpel RE12345678" or "DGMS.SET.ID_IMEI.IMEI_PONSEL").</param>
    /// <param name="parser">The <see cref="RensavoParser"/> instance to use for matching.</param>
    /// <param name="clientIp">The IP address of the client (e.g. "127.0.0.1").</param>
    /// <returns>A tuple containing the matched <see cref="WebRecipeConfig"/> and parsed transaction request, or null for both if no match is found.</returns>
    public (WebRecipeConfig? Recipe, RensavoTransactionRequest? Request) MatchCommand(string rawCommand, RensavoParser parser, string clientIp = "127.0.0.1")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rawCommand);

        // Dictionary order is not guaranteed, so when several recipe patterns accept one command,
        // which recipe wins is undefined.
        foreach (var recipe in _recipes.Values)
        {
            // Recipes without a mapping or a pattern are kept in the registry but can never be
            // matched.
            if (string.IsNullOrWhiteSpace(recipe.RensavoMapping?.CommandPattern))
            {
                continue;
            }

            var result = parser.Parse(rawCommand, recipe.RensavoMapping.CommandPattern, clientIp);
            if (result.IsSuccess)
            {
                return (recipe, result.Value);
            }
        }

        return (null, null);
    }

    /// <summary>
    /// Reloads all JSON provider recipes from disk into memory.
    /// </summary>
    public void Reload()
    {
        // Recipes are read into a new dictionary that replaces the old one at the end, so
        // concurrent readers keep the previous set for the duration of the reload.
        var recipes = new ConcurrentDictionary<string, WebRecipeConfig>(StringComparer.OrdinalIgnoreCase);

        if (!Directory.Exists(_recipesDirectory))
        {
            _logger.LogWarning("Recipes directory '{Dir}' does not exist.", _recipesDirectory);
            _recipes = recipes;
            return;
        }

        var files = Directory.GetFiles(_recipesDirectory, "*.json", SearchOption.TopDirectoryOnly);
        _logger.LogInformation("Found {Count} recipe files in '{Dir}'", files.Length, _recipesDirectory);

        foreach (var file in files)
        {
            try
            {
                var json = File.ReadAllText(file);
                var recipe = JsonConvert.DeserializeObject<WebRecipeConfig>(json);

                // Files that deserialize to null or lack a ProviderId are skipped without any log
                // entry.
                if (recipe is not null && !string.IsNullOrWhiteSpace(recipe.ProviderId))
                {
                    recipes[recipe.ProviderId] = recipe;
                    _logger.LogInformation("Loaded provider recipe: {ProviderId} ({ProviderName}) from {FileName}", 
                        recipe.ProviderId, recipe.ProviderName, Path.GetFileName(file));
                }
            }
            catch (Exception ex)
            {
                // One bad file is logged and skipped; the remaining files still load.
                _logger.LogError(ex, "Failed to load recipe file: {FilePath}", file);
            }
        }

        _recipes = recipes;
    }

    private static string ResolveDefaultRecipesDirectory()
    {
        // 1. Check relative to application base directory
        var baseDir = Path.Combine(AppContext.BaseDirectory, "providers");
        if (Directory.Exists(baseDir)) return baseDir;

        // 2. Walk up the parent directories (for local dotnet run / test runs)
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up to the filesystem root and takes the nearest "providers" folder, which helps
        // during development runs.
        while (dir != null)
        {
            var candidate = Path.Combine(dir.FullName, "providers");
            if (Directory.Exists(candidate)) return candidate;
            dir = dir.Parent;
        }

        // Falls back to the missing base path, so Reload logs a warning and loads nothing.
        return baseDir;
    }
}
