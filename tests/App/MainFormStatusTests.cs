using FENSAREN.Launcher.App;
using Xunit;

namespace FENSAREN.Tests.App;

/// <summary>The main window's status sentence for the Play pipeline's tagged progress lines.</summary>
public sealed class MainFormStatusTests
{
    /// <summary>
    /// The bracketed tag picks the sentence. Login, gate, loader, pin and session lines become
    /// fixed sentences without the token or path details. Verify and launch lines keep their text,
    /// lose the tag and get a capital first letter.
    /// </summary>
    [Theory]
    [InlineData("[login] signed in as tester (saved sign-in (DPAPI, tokens))", "Signed in as tester.")]
    [InlineData("[login] no saved sign-in; opening the sign-in page (the default browser)", "Sign in in your browser and press Allow; the launcher waits for it.")]
    [InlineData("[gate] D2R 3.4.95032.0 matches the ladder's build 3.4.95032", "Checking your game version...")]
    [InlineData("[loader] downloading D2RLoader-1.0.0.zip (D2RLoader 1.0.0, 409 bytes)", "Downloading D2RLoader...")]
    [InlineData("[loader] D2RLoader 1.0.0 installed: D2RLoader.exe, D2RCore.dll", "Installing D2RLoader 1.0.0...")]
    [InlineData("[pin] D2RLoader 1.0.0 matches the realm's pin", "Verifying D2RLoader 1.0.0...")]
    [InlineData("[session] fensaren-secrets/session.toml written (game token and launch ticket)", "Starting the game...")]
    [InlineData("[verify] PROBLEM: mods/FENSARENLadder/modinfo.json is missing", "PROBLEM: mods/FENSARENLadder/modinfo.json is missing")]
    [InlineData("[launch] the launcher stopped waiting; the game keeps running", "The launcher stopped waiting; the game keeps running")]
    public void PipelineLinesBecomePlainSentences(string line, string status) =>
        Assert.Equal(status, MainForm.FriendlyStatus(line));
}
