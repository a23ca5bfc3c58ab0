/*
 * Unit tests for the template engine and response evaluator, created directly without dependency
 * injection. The tests cover placeholder rendering into strings, headers and JSON, extraction of
 * mapped response values, and the lookup order for error messages.
 */
using AddonGateway.Core.Providers.Engine;
using Newtonsoft.Json.Linq;

namespace AddonGateway.Core.Tests;

public class EngineRulesTests
{
    /// <summary>
    /// xUnit creates a new class instance for each Fact, so each test gets fresh engine and
    /// evaluator objects.
    /// </summary>
    private readonly TemplateEngine _templates = new();
    private readonly ResponseEvaluator _evaluator = new();

    [Fact]
    public void RenderString_UsesFullKeyThenSuffixAndLeavesUnknownPlaceholders()
    {
        // The context ignores case, so {A} finds "a". {steps.INQ.ext} has no full-key match and
        // falls back to its last segment, "ext". {steps.x.a} matches its full key and gives "full"
        // rather than the "1" of its suffix. {missing} and {a-b} stay as written.
        var context = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["a"] = "1", ["ext"] = "E", ["steps.x.a"] = "full" };

        Assert.Equal("1-E-full-{missing}-{a-b}", _templates.RenderString("{A}-{steps.INQ.ext}-{steps.x.a}-{missing}-{a-b}", context));

        // The assertion expects the rendered header to be found under the lowercase name. A null
        // header template gives an empty set.
        var headers = _templates.RenderHeaders(new Dictionary<string, string> { ["Authorization"] = "Bearer {a}" }, context);
        Assert.Equal("Bearer 1", headers["authorization"]);
        Assert.Empty(_templates.RenderHeaders(null, context));
    }

    [Fact]
    public void RenderJson_TurnsLonePlaceholdersIntoNumbersAndBoolsButKeepsLeadingZeroText()
    {
        // A string that is only a placeholder becomes 12 or true. "0812" stays text because of its
        // leading zero, and "12.5" stays text too. "x{n}" is spliced as text. Placeholders inside
        // arrays and nested objects are rendered, and {inq.p} resolves through its suffix p.
        var template = JToken.Parse("""{"qty":"{n}","flag":"{b}","phone":"{p}","price":"{d}","text":"x{n}","arr":["{n}",{"v":"{inq.p}"}]}""");
        var context = new Dictionary<string, string> { ["n"] = "12", ["b"] = "true", ["p"] = "0812", ["d"] = "12.5" };

        var rendered = _templates.RenderJson(template, context)!;

        Assert.Equal("""{"qty":12,"flag":true,"phone":"0812","price":"12.5","text":"x12","arr":[12,{"v":"0812"}]}""",
            rendered.ToString(Newtonsoft.Json.Formatting.None));
        // The template still holds "{n}", so rendering works on a copy and the template can be
        // reused.
        Assert.Equal("{n}", template["qty"]!.Value<string>());
    }

    [Fact]
    public void ExtractMappings_StoresValuesWithAndWithoutStepPrefix()
    {
        const string json = """{"data":{"sn":"SN1","price":100,"none":null,"obj":{"k":1}}}""";
        // Paths may start with "$." or not. Both the missing path and the JSON null produce no
        // entry.
        var mapping = new Dictionary<string, string> { ["sn"] = "data.sn", ["price"] = "$.data.price", ["missing"] = "data.nope", ["none"] = "data.none" };

        // With a step name, each found value is stored twice, as "inquiry.sn" and "sn", and
        // likewise for price. Two values under two keys each give the count of 4.
        var prefixed = _evaluator.ExtractMappings(json, mapping, "inquiry");
        Assert.Equal("SN1", prefixed["inquiry.sn"]);
        Assert.Equal("100", prefixed["price"]);
        Assert.Equal(4, prefixed.Count);

        var plain = _evaluator.ExtractMappings(json, mapping);
        Assert.Equal(["price", "sn"], plain.Keys.Order());
        // A body that is not JSON gives an empty result rather than an exception.
        Assert.Empty(_evaluator.ExtractMappings("<html>", mapping));

        // The date-like string comes back exactly as sent, with its offset, not reformatted as a
        // date.
        var stamp = _evaluator.ExtractMappings("""{"data":{"time":"2026-12-13T10:00:00+07:00"}}""", new Dictionary<string, string> { ["time"] = "data.time" });
        Assert.Equal("2026-12-13T10:00:00+07:00", stamp["time"]);
    }

    [Fact]
    public void ExtractErrorMessage_FollowsPathOrderAndCutsNonJsonBodies()
    {
        // These cases pin the lookup order. error.message is taken before message, and msg before
        // a plain error string. A whitespace-only message is skipped in favour of status.message.
        Assert.Equal("A", _evaluator.ExtractErrorMessage("""{"message":"B","error":{"message":"A"}}""", "fb"));
        Assert.Equal("C", _evaluator.ExtractErrorMessage("""{"error":"D","msg":"C"}""", "fb"));
        Assert.Equal("E", _evaluator.ExtractErrorMessage("""{"message":" ","status":{"message":"E"}}""", "fb"));
        Assert.Equal("fb", _evaluator.ExtractErrorMessage("""{"ok":true}""", "fb"));
        Assert.Equal("fb", _evaluator.ExtractErrorMessage(null, "fb"));

        // For a body that is not JSON, the fallback is followed by the first 200 of its 250
        // characters and "...".
        var html = new string('h', 250);
        Assert.Equal($"fb (Raw: {new string('h', 200)}...)", _evaluator.ExtractErrorMessage(html, "fb"));
    }
}
