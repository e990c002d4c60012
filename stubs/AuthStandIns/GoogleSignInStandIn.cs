// Stand-in for Google's OAuth 2.0 sign-in for installed apps (not Google's code, no real accounts):
// /authorize takes the usual query (client_id, redirect_uri on 127.0.0.1, response_type=code,
// code_challenge with S256, state) and, as if the user had consented as Email, redirects back with a
// code and the state; /token exchanges that code once, checking client, redirect and the PKCE
// verifier, and answers an unsigned ID token (alg "none") made from the request.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace AuthStandIns;

public sealed class GoogleSignInStandIn(int port) : StandInHost(port)
{
    private readonly ConcurrentDictionary<string, (string ClientId, string RedirectUri, string Challenge)> grants = new();

    /// <summary>The account the stand-in signs in as.</summary>
    public string Email { get; set; } = "user@example.com";

    public string AuthorizationUrl => BaseUrl + "authorize";

    public string TokenUrl => BaseUrl + "token";

    protected override async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        switch (request.Url!.AbsolutePath)
        {
            case "/authorize":
                var query = request.QueryString;
                var redirectUri = query["redirect_uri"] ?? string.Empty;
                if (query["response_type"] != "code" || query["code_challenge_method"] != "S256"
                    || string.IsNullOrEmpty(query["code_challenge"]) || string.IsNullOrEmpty(query["client_id"])
                    || !redirectUri.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
                {
                    await WriteJsonAsync(context.Response, 400, new { error = "invalid_request" });
                    return;
                }

                var code = Base64Url(RandomNumberGenerator.GetBytes(24));
                grants[code] = (query["client_id"]!, redirectUri, query["code_challenge"]!);
                context.Response.Redirect($"{redirectUri}?code={code}&state={Uri.EscapeDataString(query["state"] ?? string.Empty)}");
                return;

            case "/token" when request.HttpMethod == "POST":
                var form = HttpUtility.ParseQueryString(await ReadBodyAsync(request));
                var verifier = form["code_verifier"] ?? string.Empty;
                if (form["grant_type"] != "authorization_code" || !grants.TryRemove(form["code"] ?? string.Empty, out var grant)
                    || grant.ClientId != form["client_id"] || grant.RedirectUri != form["redirect_uri"]
                    || grant.Challenge != Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))))
                {
                    await WriteJsonAsync(context.Response, 400, new { error = "invalid_grant" });
                    return;
                }

                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var payload = new
                {
                    iss = BaseUrl,
                    aud = grant.ClientId,
                    sub = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Email)))[..21],
                    email = Email,
                    email_verified = true,
                    iat = now,
                    exp = now + 3600
                };
                var idToken = Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}"u8.ToArray()) + "."
                    + Base64Url(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(payload)) + ".";
                await WriteJsonAsync(context.Response, 200, new
                {
                    access_token = Base64Url(RandomNumberGenerator.GetBytes(24)),
                    token_type = "Bearer",
                    expires_in = 3600,
                    scope = "openid email profile",
                    id_token = idToken
                });
                return;

            default:
                await WriteJsonAsync(context.Response, 404, new { error = "not_found" });
                return;
        }
    }
}
