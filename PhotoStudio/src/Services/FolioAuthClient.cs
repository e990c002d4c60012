using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using PhotoStudio.Models;

namespace PhotoStudio.Services;

/// <summary>
/// The signed-in account kept on this machine; AccessToken is the Google ID token the server
/// accepted at login (or, to delete the account, one from signing in again).
/// </summary>
public sealed record AppAccount(
    [property: JsonPropertyName("accessToken")] string AccessToken
);

/// <summary>
/// Client of the app's own server (login, notices, account deletion). Failures are thrown as
/// exceptions whose message can be shown to the user.
/// </summary>
public sealed class FolioAuthClient
{
    private const string DefaultServerUrl = "https://api.photostudio.example/";
    private static readonly HttpClient HttpClient = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<GoogleLoginResponse> LoginAsync(string idToken, CancellationToken cancellationToken)
    {
        var device = new ClientDeviceInfo(
            Environment.MachineName,
            RuntimeInformation.OSDescription,
            RuntimeInformation.OSArchitecture.ToString(),
            RuntimeInformation.ProcessArchitecture.ToString(),
            RuntimeInformation.FrameworkDescription);
        var login = await SendAsync<GoogleLoginResponse>(
            HttpMethod.Post, "api/auth/google", new GoogleLoginRequest(idToken, device), null, cancellationToken);

        // Only an accepted login is kept as the local session.
        if (login.IsAuthenticated)
        {
            var path = GetSessionPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new AppAccount(idToken), JsonOptions), cancellationToken);
        }

        return login;
    }

    /// <summary>
    /// Null when the server has no notice.
    /// </summary>
    public Task<NoticeResponse?> GetLatestNoticeAsync(CancellationToken cancellationToken)
    {
        return SendAsync<NoticeResponse?>(HttpMethod.Get, "api/notices/latest", null, null, cancellationToken);
    }

    /// <summary>
    /// The token is both the bearer credential and the body's ID token.
    /// </summary>
    public Task<AccountDeleteResponse> DeleteAccountAsync(string idToken, CancellationToken cancellationToken = default)
    {
        return SendAsync<AccountDeleteResponse>(
            HttpMethod.Post, "api/account/delete", new AccountDeleteRequest(idToken), idToken, cancellationToken);
    }

    public Task DeleteLocalSessionAsync()
    {
        // Windows throws for a missing folder, so a session never saved is checked for first.
        var path = GetSessionPath();
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        return Task.CompletedTask;
    }

    private static async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? bearerToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, new Uri(new Uri(GetServerUrl()), path));
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        }

        if (bearerToken is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        }

        HttpResponseMessage response;
        try
        {
            response = await HttpClient.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException)
        {
            throw new InvalidOperationException("서버에 연결할 수 없습니다. 잠시 후 다시 시도해 주세요.");
        }

        using (response)
        {
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                return default!;
            }

            if (!response.IsSuccessStatusCode)
            {
                // The server puts the reason in "message"; a body without one falls back to the
                // status code.
                ServerError? error = null;
                try
                {
                    error = await response.Content.ReadFromJsonAsync<ServerError>(JsonOptions, cancellationToken);
                }
                catch (JsonException)
                {
                }

                throw new InvalidOperationException(string.IsNullOrWhiteSpace(error?.Message)
                    ? $"서버 요청이 실패했습니다. ({(int)response.StatusCode})"
                    : error.Message);
            }

            return (await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken))!;
        }
    }

    /// <summary>
    /// An environment variable overrides the built-in server address; whitespace-only counts as
    /// unset.
    /// </summary>
    private static string GetServerUrl()
    {
        var environmentUrl = Environment.GetEnvironmentVariable("PHOTOSTUDIO_SERVER_URL");
        return string.IsNullOrWhiteSpace(environmentUrl) ? DefaultServerUrl : environmentUrl;
    }

    private static string GetSessionPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PhotoStudio",
            "Session",
            "account.json");
    }

    private sealed record ServerError(string? Message);
}
