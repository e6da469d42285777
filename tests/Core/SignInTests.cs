using FENSAREN.Launcher;
using FENSAREN.Launcher.Api;
using FENSAREN.Launcher.Auth;
using FENSAREN.Launcher.Settings;
using Xunit;

namespace FENSAREN.Tests.Core;

/// <summary>
/// Runs against a realm process on loopback; tokens are kept under a temp folder of this test's
/// own.
/// </summary>
public sealed class SignInTests : IDisposable
{
    private const string User = RealmProcess.User;
    private const string Password = RealmProcess.Password;
    private readonly string _state = Path.Combine(Path.GetTempPath(), "fensaren-signin-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_state))
            Directory.Delete(_state, recursive: true);
    }

    [Fact]
    public async Task SignIn_Resume_RefreshAfterRefusal_SignOut_AgainstStandInRealm()
    {
        var realm = new RealmProcess();
        var apiBase = realm.ApiBase;
        try
        {
            using var http = LauncherApiClient.CreateHttpClient(apiBase);
            // Redirects are not followed automatically, so each response from the site reaches the
            // agent as it was sent.
            using var site = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = apiBase };
            using var loopback = new HttpClient();
            var api = new LauncherApiClient(http);
            var store = new DpapiTokenStore(LauncherPaths.StateFileSystem(_state), "tokens", api.ApiBase);
            var login = new LoginService(api, store, TimeProvider.System);

            var session = await login.LoginAsync(new TestAccountUserAgent(site, loopback, User, Password), TimeSpan.FromMinutes(1), default);
            Assert.Equal(User, session.DisplayName);
            Assert.Equal(session, store.Load());
            Assert.Equal(session, await login.ResumeAsync(default));

            // The realm refuses the saved access token; the refresh token still renews the sign-in.
            store.Save(session with { AccessToken = "refused" });
            Assert.Equal(RefusalCode.Auth, (await Assert.ThrowsAsync<LauncherRefusalException>(() => api.ScheduleAsync("refused", default))).Code);
            var refreshed = await login.RefreshNowAsync(default);
            Assert.NotNull(refreshed);
            // A refresh hands back a new refresh token.
            Assert.NotEqual(session.RefreshToken, refreshed!.RefreshToken);
            await api.ScheduleAsync(refreshed.AccessToken, default);

            await login.LogoutAsync(default);
            Assert.Null(store.Load());
            // After logout the realm itself refuses the old refresh token; it is not only
            // forgotten locally.
            Assert.Equal(RefusalCode.Auth, (await Assert.ThrowsAsync<LauncherRefusalException>(() => api.RefreshAsync(refreshed.RefreshToken, default))).Code);
        }
        finally
        {
            // Disposing in finally kills the realm process even when an assertion fails.
            realm.Dispose();
        }
    }
}
