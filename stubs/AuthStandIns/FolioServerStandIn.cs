// Stand-in for PhotoStudio's own server, which decides whether an account may use the program and
// until when; as a licence server's stand-in its login ALWAYS refuses (isAuthenticated false, with a
// message naming the ID token's email). The latest notice is whatever Notice holds (set by a test or
// the command line; none answers 204). Account deletion checks the bearer token it is given: it
// must be a readable, unexpired ID token matching the body's idToken.
using System.Net;
using System.Text.Json;

namespace AuthStandIns;

public sealed class FolioServerStandIn(int port) : StandInHost(port)
{
    public (int Id, string Title, string Content)? Notice { get; set; }

    protected override async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        switch (request.HttpMethod + " " + request.Url!.AbsolutePath)
        {
            case "POST /api/auth/google":
                var email = (string?)ReadTokenPayload(ReadIdToken(await ReadBodyAsync(request)))?["email"];
                await WriteJsonAsync(context.Response, 200, new
                {
                    isAuthenticated = false,
                    isExpired = false,
                    message = email is null
                        ? "ID 토큰을 확인할 수 없습니다."
                        : $"{email} 계정은 이 프로그램의 사용 권한이 없습니다.",
                    email,
                    nickname = (string?)null,
                    expiredAt = (DateTimeOffset?)null,
                    status = "unlicensed"
                });
                return;

            case "GET /api/notices/latest":
                if (Notice is not { } notice)
                {
                    context.Response.StatusCode = 204;
                    return;
                }

                await WriteJsonAsync(context.Response, 200, new { id = notice.Id, title = notice.Title, content = notice.Content });
                return;

            case "POST /api/account/delete":
                var bearer = request.Headers["Authorization"] is { } header && header.StartsWith("Bearer ", StringComparison.Ordinal)
                    ? header["Bearer ".Length..]
                    : null;
                var payload = ReadTokenPayload(bearer);
                var expires = payload?["exp"]?.GetValue<long>() ?? 0;
                if (payload?["email"] is null || bearer != ReadIdToken(await ReadBodyAsync(request))
                    || expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                {
                    await WriteJsonAsync(context.Response, 401, new { success = false, message = "인증 정보가 올바르지 않습니다. 다시 로그인해 주세요." });
                    return;
                }

                await WriteJsonAsync(context.Response, 200, new { success = true, message = $"{payload["email"]} 계정을 삭제했습니다." });
                return;

            default:
                await WriteJsonAsync(context.Response, 404, new { message = "없는 주소입니다." });
                return;
        }
    }

    private static string? ReadIdToken(string body)
    {
        try
        {
            return JsonDocument.Parse(body).RootElement.TryGetProperty("idToken", out var token) ? token.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
