/*
 * Runs the sign-in flow, the login, notice and account-deletion calls, and the update check end to
 * end against small HTTP hosts on 127.0.0.1. The test's HttpClient plays the browser that follows
 * the authorization URL. Each test gets a new instance, so each has its own hosts and data folder.
 * The constructor publishes the hosts' addresses and that folder through process-wide environment
 * variables, which GoogleOAuthService, FolioAuthClient and UpdateLauncherService must find already
 * set when they run. UpdateCheckTests serves a manifest carrying a chosen version and reads back
 * whether an update is offered.
 */
using System.Net;
using System.Text.Json;
using System.Web;
using AuthStandIns;
using PhotoStudio.Models;
using PhotoStudio.Services;
using Xunit;

namespace PhotoStudio.Tests;

/// <summary>
/// Sign-in and the app's server against the stand-ins on 127.0.0.1; the test plays the browser.
/// </summary>
public sealed class AuthTests : IDisposable
{
    /// <summary>
    /// Each host is created with 0 and exposes its address through its URL properties, which the
    /// constructor hands on to the app.
    /// </summary>
    private readonly GoogleSignInStandIn google = new(0);
    private readonly FolioServerStandIn server = new(0);
    private readonly HttpClient browser = new();
    private readonly FolioAuthClient client = new();
    // The local application-data folder (where the session is kept) is a temp folder, not the user's.
    private readonly string dataHome = Directory.CreateTempSubdirectory("auth-tests-").FullName;

    public AuthTests()
    {
        // On Unix, .NET resolves the local application-data folder from XDG_DATA_HOME, so the
        // session file the delete test writes and removes lands under dataHome.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Environment.SetEnvironmentVariable("PHOTOSTUDIO_GOOGLE_AUTH_URL", google.AuthorizationUrl);
        Environment.SetEnvironmentVariable("PHOTOSTUDIO_GOOGLE_TOKEN_URL", google.TokenUrl);
        Environment.SetEnvironmentVariable("PHOTOSTUDIO_SERVER_URL", server.BaseUrl);
    }

    /// <summary>The browser follows the authorization URL; its redirect lands on the app's loopback listener.</summary>
    private Task<GoogleTokenResponse?> SignInAsync() =>
        new GoogleOAuthService(url => browser.GetAsync(url)).SignInAsync(CancellationToken.None);

    [Fact]
    public async Task SignIn_TokenReachesServer_WhichRefusesWithItsMessage()
    {
        google.Email = "kim@example.com";
        var tokens = await SignInAsync();

        // The null-forgiving operator assumes sign-in returned tokens; if it returned null, the
        // test fails with a NullReferenceException rather than an assertion.
        var login = await client.LoginAsync(tokens!.IdToken, CancellationToken.None);

        // The token reaches the server, but the login is still refused, and the refusal text names
        // the account the sign-in host reported.
        Assert.False(login.IsAuthenticated);
        Assert.Equal("kim@example.com 계정은 이 프로그램의 사용 권한이 없습니다.", login.Message);
    }

    [Fact]
    public async Task SignIn_UserDeclines_ReturnsNull()
    {
        var service = new GoogleOAuthService(url =>
        {
            // The redirect target and state are read from the authorization URL. The reply then
            // differs from a successful one only by carrying error=access_denied instead of a
            // code.
            var query = HttpUtility.ParseQueryString(new Uri(url).Query);
            // The request is started but not awaited, so the callback returns at once while
            // SignInAsync's listener receives the error redirect.
            browser.GetAsync($"{query["redirect_uri"]}?error=access_denied&state={query["state"]}");
        });

        Assert.Null(await service.SignInAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Notice_FetchedWhenSet_NullWhenNone()
    {
        // Until the server has a notice, the client returns null rather than an empty
        // NoticeResponse.
        Assert.Null(await client.GetLatestNoticeAsync(CancellationToken.None));

        server.Notice = (7, "점검 안내", "오늘 밤 점검합니다.");

        // The three tuple values come back in order as the record's fields, so record equality
        // checks all of them at once.
        Assert.Equal(new NoticeResponse(7, "점검 안내", "오늘 밤 점검합니다."), await client.GetLatestNoticeAsync(CancellationToken.None));
    }

    [Fact]
    public async Task DeleteAccount_AfterSigningInAgain_ServerDeletes_LocalSessionGone()
    {
        // The session LoginAsync kept at an accepted login (the licence stand-in accepts none), its token expired since.
        var sessionPath = Path.Combine(dataHome, "PhotoStudio", "Session", "account.json");
        Directory.CreateDirectory(Path.GetDirectoryName(sessionPath)!);
        File.WriteAllText(sessionPath, JsonSerializer.Serialize(new AppAccount("expired-token")));

        // As MainView's delete: EnsureAccessTokenAsync signs in again, then the server deletes, then the session goes.
        var tokens = await SignInAsync();
        // Deletion uses the freshly issued ID token, not the expired access token kept in the
        // session file.
        var result = await client.DeleteAccountAsync(tokens!.IdToken);
        await client.DeleteLocalSessionAsync();

        Assert.True(result.Success);
        // The message names the sign-in host's default account, because this test leaves
        // google.Email unset.
        Assert.Equal("user@example.com 계정을 삭제했습니다.", result.Message);
        Assert.False(File.Exists(sessionPath));
    }

    [Fact]
    public async Task ServerErrors_ComeBackAsExceptionMessages()
    {
        // A token the server rejects surfaces as an InvalidOperationException whose message is the
        // server's user-facing text.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => client.DeleteAccountAsync("not-a-token"));
        Assert.Equal("인증 정보가 올바르지 않습니다. 다시 로그인해 주세요.", refused.Message);

        // Disposing the server first makes its address refuse connections, so the connection
        // failure gets its own message under the same exception type.
        server.Dispose();
        var unreachable = await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoginAsync("token", CancellationToken.None));
        Assert.Equal("서버에 연결할 수 없습니다. 잠시 후 다시 시도해 주세요.", unreachable.Message);
    }

    public void Dispose()
    {
        google.Dispose();
        server.Dispose();
        browser.Dispose();
        // The environment variables still point here after deletion; the next test's constructor
        // sets them again.
        Directory.Delete(dataHome, recursive: true);
    }
}

/// <summary>
/// UpdateLauncherService.CheckForUpdateAsync against a manifest served on 127.0.0.1.
/// </summary>
public sealed class UpdateCheckTests
{
    /// <summary>
    /// Every request, whatever its path, gets the same JSON manifest; the package URL points back
    /// at this host.
    /// </summary>
    private sealed class ManifestHost(string version) : StandInHost(0)
    {
        protected override Task HandleAsync(HttpListenerContext context) =>
            WriteJsonAsync(context.Response, 200, new { version, packageUrl = BaseUrl + "PhotoStudio.zip", releaseNotes = "고침" });
    }

    [Theory]
    [InlineData("9.0.0", true)]
    [InlineData("3.0.8", false)]
    public async Task CheckForUpdate_ComparesManifestVersion(string version, bool expected)
    {
        // The manifest URL is read from the environment, so it must be set before
        // CheckForUpdateAsync runs.
        using var host = new ManifestHost(version);
        Environment.SetEnvironmentVariable("PHOTOSTUDIO_UPDATE_MANIFEST_URL", host.BaseUrl + "manifest.json");

        var result = await new UpdateLauncherService().CheckForUpdateAsync(CancellationToken.None);

        Assert.Equal(expected, result.IsUpdateAvailable);
        Assert.Equal(version, result.LatestVersion);
    }

    [Fact]
    public async Task CheckForUpdate_Unreachable_IsUnavailableWithMessage()
    {
        var host = new ManifestHost("9.0.0");
        // The host is disposed before use, so its BaseUrl is a real address that nothing answers.
        host.Dispose();
        Environment.SetEnvironmentVariable("PHOTOSTUDIO_UPDATE_MANIFEST_URL", host.BaseUrl + "manifest.json");

        var result = await new UpdateLauncherService().CheckForUpdateAsync(CancellationToken.None);

        Assert.False(result.IsUpdateAvailable);
        // An unreachable manifest yields a result with no update rather than an exception.
        Assert.Equal("업데이트 정보를 확인할 수 없습니다.", result.Message);
    }
}
