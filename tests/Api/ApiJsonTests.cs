using System.Text.Json;
using FENSAREN.Api.Contracts;
using FENSAREN.Api.Data.Entities;
using FENSAREN.Api.Json;
using Xunit;

namespace FENSAREN.Tests.Api;

public class ApiJsonTests
{
    [Fact]
    public void A_ladder_with_its_active_bundle_comes_back_as_the_launcher_reads_it()
    {
        var ladderId = Guid.NewGuid();
        var bundle = new LadderBundleResponse(Guid.NewGuid(), ladderId, 3, 2, BundleStatus.Published, null, "key-1",
            new string('A', 64), "sig", "ladders/x/bundle.zip", "ladders/x/files", new string('B', 64), 1234,
            new LadderBundleCompatibility("1.0.0", "1.2.3", new string('C', 64), new string('D', 64), "1.0", "3.4.95032"),
            [new LadderBundleFileResponse("mods/M/d2rloader/patches/fensaren-ultrawide.json", "fensaren-ultrawide.json", 10, new string('E', 64), ExtensionKind.Patch, false)]);
        var ladder = new LadderResponse(ladderId, "Season 1", new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2025, 4, 1, 0, 0, 0, TimeSpan.Zero),
            [new LadderAllowedExtensionResponse(Guid.NewGuid(), "Wide", "fensaren-ultrawide.json", new string('E', 64), ExtensionKind.Patch, true, 10, "ext/1")],
            bundle, null);

        // The payload is kept as UTF-8 bytes so the same bytes are both searched as text and read
        // back, which is how the launcher receives them.
        var json = JsonSerializer.SerializeToUtf8Bytes(ladder, ApiJson.CreateOptions());
        var text = System.Text.Encoding.UTF8.GetString(json);
        // These checks pin camel-case property names and enum values written as names, not
        // numbers.
        Assert.Contains("\"activeBundle\":{", text);
        Assert.Contains("\"status\":\"Published\"", text);
        Assert.Contains("\"kind\":\"Patch\"", text);

        var back = JsonSerializer.Deserialize<LadderResponse>(json, ApiJson.CreateOptions())!;
        // Record equality compares the Files list by reference, so the read-back list is swapped
        // in before comparing the rest, and the single file is compared on its own below.
        Assert.Equal(bundle with { Files = back.ActiveBundle!.Files }, back.ActiveBundle);
        Assert.Equal(bundle.Files.Single(), back.ActiveBundle.Files.Single());
        Assert.Null(back.RequiredD2RLoader);
        Assert.Equal(ExtensionKind.Patch, back.AllowedExtensions.Single().Kind);
    }
}
