/*
 * Checks that the recipe registry loads every readable JSON recipe with a provider id from its
 * folder, skipping broken files and ones without an id. It also checks that recipes are looked up
 * by id, that a command is matched against recipe patterns through the parser, and that Reload
 * rereads the folder.
 */
using AddonGateway.Core.Providers;
using AddonGateway.Core.Server;
using Microsoft.Extensions.Logging.Abstractions;

namespace AddonGateway.Core.Tests;

public class RecipeRegistryTests
{
    [Fact]
    public void Reload_LoadsValidRecipesAndMatchCommandFindsThem()
    {
        var dir = Directory.CreateTempSubdirectory("recipes").FullName;
        File.WriteAllText(Path.Combine(dir, "demo.json"), """
            {"provider_id":"demo","provider_name":"Demo","rensavo_mapping":{"command_pattern":"^(?<command>PULSA)\\.(?<nominal>\\d+)\\.(?<tujuan>\\d+)$"}}
            """);
        // A recipe without command_pattern still loads, while broken JSON and a recipe lacking
        // provider_id are left out.
        File.WriteAllText(Path.Combine(dir, "nopattern.json"), """{"provider_id":"plain","provider_name":"Plain"}""");
        File.WriteAllText(Path.Combine(dir, "broken.json"), "{ not json");
        File.WriteAllText(Path.Combine(dir, "noid.json"), """{"provider_name":"Nameless"}""");
        var registry = new ProviderRecipeRegistry(NullLogger<ProviderRecipeRegistry>.Instance, dir);
        var parser = new RensavoParser(NullLogger<RensavoParser>.Instance);

        Assert.Equal(["demo", "plain"], registry.GetAllRecipes().Select(r => r.ProviderId).Order());
        // Lookup ignores the case of the id.
        Assert.Equal("Demo", registry.GetRecipe("DEMO")?.ProviderName);
        Assert.Null(registry.GetRecipe("nameless"));

        // MatchCommand returns the matched recipe together with the parsed request, passing the
        // client IP through.
        var (recipe, request) = registry.MatchCommand("PULSA.5000.0812", parser, "127.0.0.2");
        Assert.Equal("demo", recipe?.ProviderId);
        Assert.Equal((5000L, "0812", "127.0.0.2"), (request!.Nominal, request.Destination, request.ClientIp));

        // When no pattern matches, both parts of the pair are null.
        Assert.Equal((null, null), registry.MatchCommand("SALDO", parser));

        File.Delete(Path.Combine(dir, "demo.json"));
        registry.Reload();
        // Reload drops recipes whose files are gone instead of only adding new ones.
        Assert.Null(registry.GetRecipe("demo"));
    }
}
