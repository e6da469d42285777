using FENSAREN.Api.Ladders;
using Xunit;

namespace FENSAREN.Tests.Api;

public class D2RBuildGateTests
{
    /// <summary>
    /// A gate is two to four dot-separated numbers; a wildcard or an empty part is refused.
    /// </summary>
    [Theory]
    [InlineData("3.4", true)]
    [InlineData("3.4.95032", true)]
    [InlineData("3.4.95032.0", true)]
    [InlineData("3", false)]
    [InlineData("3.4.95032.0.1", false)]
    [InlineData("*", false)]
    [InlineData("3..4", false)]
    public void IsValid_takes_2_to_4_numbers(string gate, bool ok)
        => Assert.Equal(ok, D2RBuildGate.IsValid(gate));

    /// <summary>
    /// Matching is by whole parts. "3.4.9503" does not match build 95032, and a gate with more
    /// parts than the file version never matches.
    /// </summary>
    [Theory]
    [InlineData("3.4.95032", "3.4.95032.0", true)]
    [InlineData("3.4", "3.4.95032.0", true)]
    [InlineData("3.4.95032", "3.4.95033.0", false)]
    [InlineData("3.4.9503", "3.4.95032.0", false)]
    [InlineData("3.4.95032.0", "3.4.95032", false)]
    public void Matches_when_the_file_version_starts_with_the_gate(string gate, string fileVersion, bool ok)
        => Assert.Equal(ok, D2RBuildGate.Matches(gate, fileVersion));
}
