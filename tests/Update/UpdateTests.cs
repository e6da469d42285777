/*
 * Runs the launcher's self-update against a realm process that publishes a random 300 KiB exe as
 * version 0.2.0 on its update channel, shared by the class through the Channel fixture. Each test
 * starts from a folder holding only FENSAREN.exe with the running version's text, and checks that
 * the folder holds exactly the expected files at the end. The flow is check, download into that
 * folder, then SelfUpdateSwap.Apply, with Rollback, SweepTemps and CleanupAfterUpdate for what
 * follows; Tamper changes one channel file in transit to drive the refusals.
 */
using System.Security.Cryptography;
using FENSAREN.Bundle.Crypto;
using FENSAREN.Launcher;
using FENSAREN.Launcher.Core.Update;
using Xunit;

namespace FENSAREN.Tests.Update;

/// <summary>Self-update: the signed channel of the stand-in realm, the download, the swap, rollback and cleanup.</summary>
public sealed class UpdateTests : IClassFixture<UpdateTests.Channel>, IDisposable
{
    private const string Running = "the running FENSAREN 0.1.0";
    private readonly Channel _channel;
    private readonly string _folder = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "fensaren-update-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string _installed;

    public UpdateTests(Channel channel)
    {
        _channel = channel;
        _installed = Path.Combine(_folder, "FENSAREN.exe");
        File.WriteAllText(_installed, Running);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task Update_OffersOnlyANewerRelease_DownloadsItVerified_SwapsItIn_AndCleansUp()
    {
        using var trust = _channel.Trust();
        // A launcher already at 0.2.0 gets no offer, since the channel's release is not newer.
        using (var same = new LauncherUpdater(_channel.Base, trust, "0.2.0"))
            Assert.Null(await same.CheckAsync(default));
        using var updater = new LauncherUpdater(_channel.Base, trust, "0.1.0");

        var offer = await updater.CheckAsync(default);
        var download = await updater.DownloadAsync(offer!, _folder, null, default);
        // Apply moves the download into the installed path and keeps the previous exe at
        // swap.OldExe.
        var swap = SelfUpdateSwap.Apply(_installed, download);

        Assert.Equal("0.2.0", offer!.NewVersion);
        Assert.Equal(new Uri(_channel.Base, "FENSAREN-0.2.0.exe"), offer.DownloadUri);
        Assert.Equal(_channel.Exe, File.ReadAllBytes(_installed));
        Assert.Equal(Running, File.ReadAllText(swap.OldExe));
        SelfUpdateSwap.CleanupAfterUpdate(_installed);
        // After cleanup the old exe is gone and only the installed exe is left.
        Assert.Equal(new[] { _installed }, Directory.GetFiles(_folder));
    }

    [Theory]
    [InlineData("release.sig", "did not verify")]
    [InlineData("FENSAREN-0.2.0.exe", "not the signed")]
    public async Task Update_AChangedSignatureOrFile_IsRefused_AndNothingIsKept(string changed, string reason)
    {
        using var trust = _channel.Trust();
        // Only the file named by the theory case is changed; the other channel files arrive
        // intact.
        using var tamper = new Tamper(changed);
        using var updater = new LauncherUpdater(_channel.Base, trust, "0.1.0", tamper);

        var refusal = await Assert.ThrowsAsync<LauncherRefusalException>(async () =>
            await updater.DownloadAsync((await updater.CheckAsync(default))!, _folder, null, default));

        Assert.Equal(RefusalCode.Update, refusal.Code);
        Assert.Contains(reason, refusal.Message);
        // The refused download left no file in the folder.
        Assert.Equal(new[] { _installed }, Directory.GetFiles(_folder));
    }

    [Fact]
    public void Rollback_PutsThePreviousLauncherBack_AndTheSweepTakesOnlyUpdateTemporaries()
    {
        var update = SelfUpdateSwap.NewTempPath(_folder);
        File.WriteAllText(update, "FENSAREN 0.2.0 that failed to start");
        SelfUpdateSwap.Apply(_installed, update);
        // A second temp file, left as if a download had broken off.
        File.WriteAllText(SelfUpdateSwap.NewTempPath(_folder), "a torn download");
        // A file that shares the exe's name prefix but is not an update temporary.
        var notes = Path.Combine(_folder, "FENSAREN.exe.update-notes.txt");
        File.WriteAllText(notes, "not the updater's");

        SelfUpdateSwap.Rollback(_installed);

        Assert.Equal(Running, File.ReadAllText(_installed));
        // The sweep removes exactly one file, the broken-off download, and leaves the notes file.
        Assert.Equal(1, SelfUpdateSwap.SweepTemps(_installed));
        Assert.Equal(new[] { _installed, notes }, Directory.GetFiles(_folder).OrderBy(f => f, StringComparer.Ordinal));
    }

    /// <summary>The stand-in realm serving a launcher release 0.2.0 of random bytes on its update channel.</summary>
    public sealed class Channel : IDisposable
    {
        private readonly string _exePath = Path.Combine(Path.GetTempPath(), "fensaren-channel-" + Guid.NewGuid().ToString("N") + ".exe");
        private readonly RealmProcess _realm;

        public Channel()
        {
            // 300 × 1024 = 307,200 random bytes.
            Exe = new byte[300 * 1024];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(Exe);
            File.WriteAllBytes(_exePath, Exe);
            _realm = new RealmProcess($"--launcher-exe \"{_exePath}\" --launcher-version 0.2.0");
        }

        /// <summary>The published FENSAREN.exe.</summary>
        public byte[] Exe { get; }

        /// <summary>
        /// The trailing slash makes relative names resolve inside updates/, for example
        /// FENSAREN-0.2.0.exe becomes /updates/FENSAREN-0.2.0.exe.
        /// </summary>
        public Uri Base => new(_realm.ApiBase, "updates/");

        public TrustedKeyStore Trust() => TrustedKeyStore.Single(RealmProcess.KeyId, _realm.KeyPem);

        public void Dispose()
        {
            _realm.Dispose();
            // The exe is deleted after the realm process is killed.
            File.Delete(_exePath);
        }
    }

    /// <summary>Changes one character in the middle of one channel file on its way to the updater.</summary>
    private sealed class Tamper(string file) : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            // Responses for any other path pass through untouched.
            if (!request.RequestUri!.AbsolutePath.EndsWith("/" + file, StringComparison.Ordinal))
                return response;
            var body = await response.Content.ReadAsByteArrayAsync();
            var middle = body.Length / 2;
            // For a 300-byte body, index 150 changes; an 'A' becomes 'B' and anything else becomes
            // 'A', so the byte always differs.
            body[middle] = body[middle] == (byte)'A' ? (byte)'B' : (byte)'A';
            response.Content = new ByteArrayContent(body);
            return response;
        }
    }
}
