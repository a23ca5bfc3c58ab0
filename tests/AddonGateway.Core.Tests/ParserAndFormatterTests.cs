/*
 * Checks that the parser turns a trimmed raw command into a transaction request through a regex's
 * named groups, using synonym groups and a fallback command type. It also checks that the
 * formatter fills template placeholders from that request and a response dictionary. Parse takes
 * one pattern, ParseFirstMatching tries a list in order, and both report no match as a failed
 * result.
 */
using AddonGateway.Core.Server;
using AddonGateway.Core.Server.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace AddonGateway.Core.Tests;

public class ParserAndFormatterTests
{
    private readonly RensavoParser _parser = new(NullLogger<RensavoParser>.Instance);
    private readonly RensavoResponseFormatter _formatter = new();

    [Fact]
    public void Parse_FillsStandardFieldsFromNamedGroups()
    {
        // Leading and trailing spaces are trimmed before matching, because the anchored pattern
        // still matches and RawCommand holds the trimmed text.
        var result = _parser.Parse(" pulsa.10000.0812.R1.QRIS ",
            @"^(?<command>[a-z]+)\.(?<nominal>\d+)\.(?<tujuan>\d+)\.(?<refid>\w+)\.(?<metode>\w+)$", "10.0.0.9");

        Assert.True(result.IsSuccess);
        var request = result.Value;
        Assert.Equal(("pulsa", 10000L, "0812", "R1", "QRIS"), (request.CommandType, request.Nominal, request.Destination, request.RefId, request.Method));
        Assert.Equal("pulsa.10000.0812.R1.QRIS", request.RawCommand);
        Assert.Equal("10.0.0.9", request.ClientIp);
        // Group values are also kept by name and looked up without regard to case, so TUJUAN finds
        // the tujuan group.
        Assert.Equal("0812", request.GetParameter("TUJUAN"));
    }

    [Fact]
    public void Parse_UsesSynonymsInPriorityAndCommandTypeBeforeFirstDot()
    {
        // No command group here, so CommandType comes from the text before the first dot,
        // upper-cased. The idpel and hp groups both match, and idpel wins for Destination.
        var request = _parser.Parse("dgms.5.ID9.0813.X7.VA",
            @"^\w+\.(?<denom>\d+)\.(?<idpel>\w+)\.(?<hp>\d+)\.(?<ref_id>\w+)\.(?<channel>\w+)$").Value;

        Assert.Equal("DGMS", request.CommandType);
        Assert.Equal(5, request.Nominal);
        Assert.Equal("ID9", request.Destination);
        Assert.Equal("X7", request.RefId);
        Assert.Equal("VA", request.Method);

        // Without a dot the whole input becomes CommandType, and it keeps its case.
        var noDot = _parser.Parse("Saldo", @"^(?<x>\w+)$").Value;
        Assert.Equal("Saldo", noDot.CommandType);
    }

    [Fact]
    public void Parse_NonNumberNominalStaysZeroAndLaterSynonymsAreNotTried()
    {
        // The nominal group matches first, but A1 is no number, so Nominal stays 0 rather than
        // falling back to the denom value 5.
        var request = _parser.Parse("A1.5", @"^(?<nominal>\w+)\.(?<denom>\d+)$").Value;
        Assert.Equal(0, request.Nominal);
    }

    [Fact]
    public void Parse_FailsOnNoMatchOrBlankInput()
    {
        // No match, whitespace-only input and an empty pattern all fail rather than yielding an
        // empty request.
        Assert.True(_parser.Parse("PULSA", @"^\d+$").IsFailure);
        Assert.True(_parser.Parse(" ", @"^.*$").IsFailure);
        Assert.True(_parser.Parse("PULSA", "").IsFailure);
    }

    [Fact]
    public void ParseFirstMatching_TakesTheFirstPatternThatMatches()
    {
        // Order matters: AB12 fails the digits-only first pattern and is taken by the second, so
        // the idpel pattern is never reached.
        var patterns = new[] { @"^(?<tujuan>\d+)$", @"^(?<refid>\w+)$", @"^(?<idpel>\w+)$" };

        var result = _parser.ParseFirstMatching("AB12", patterns);
        Assert.True(result.IsSuccess);
        Assert.Equal("AB12", result.Value.RefId);
        // Fields with no matching group come back as empty strings, not null.
        Assert.Equal(string.Empty, result.Value.Destination);

        // The hyphen is outside \w, so none of the three patterns matches.
        Assert.True(_parser.ParseFirstMatching("A-B", patterns).IsFailure);
    }

    [Fact]
    public void Format_FillsRequestAndResponseValuesAndRemovesUnresolved()
    {
        var request = new RensavoTransactionRequest { CommandType = "PULSA", Nominal = 10000, Destination = "0812", RefId = "R1" };
        request.Parameters["produk"] = "TSEL";
        var data = new Dictionary<string, string>
        {
            ["purchase.sn"] = "SN-1",
            ["price"] = "10500",
            ["other.sn"] = "SN-2",
        };

        // {hp} resolves as a synonym of Destination and {produk} from Parameters. The bare {sn}
        // takes the purchase.sn value rather than other.sn, and the unknown placeholder is
        // dropped.
        var reply = _formatter.Format("{refid} SUKSES {command} {produk} {nominal} ke {hp} SN:{sn} {purchase.sn} Rp{price}{unknown}", request, data);

        Assert.Equal("R1 SUKSES PULSA TSEL 10000 ke 0812 SN:SN-1 SN-1 Rp10500", reply);
        // A blank template formats to an empty string.
        Assert.Equal(string.Empty, _formatter.Format(" ", request, data));
    }

    [Fact]
    public void FormatGenericError_AddsReferenceOnlyWhenGiven()
    {
        // The reference is appended as R# plus its value only when one is passed.
        Assert.Equal("GAGAL Perintah 'X.1', Ket: rusak R#R9", _formatter.FormatGenericError("X.1", "rusak", "R9"));
        Assert.Equal("GAGAL Perintah 'X.1', Ket: rusak", _formatter.FormatGenericError("X.1", "rusak"));
    }
}
