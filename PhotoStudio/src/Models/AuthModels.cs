using System.Text.Json.Serialization;

namespace PhotoStudio.Models;

/// <summary>
/// Response from Google Sign-In containing the Id Token.
/// </summary>
public sealed record GoogleTokenResponse(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("idToken")] string IdToken
);

/// <summary>
/// Metadata about the client device.
/// </summary>
public sealed record ClientDeviceInfo(
    [property: JsonPropertyName("machineName")] string MachineName,
    [property: JsonPropertyName("osDescription")] string OsDescription,
    [property: JsonPropertyName("osArchitecture")] string OsArchitecture,
    [property: JsonPropertyName("processArchitecture")] string ProcessArchitecture,
    [property: JsonPropertyName("frameworkDescription")] string FrameworkDescription
);

/// <summary>
/// Request body for the Google login endpoint. Includes the IdToken and device metadata.
/// </summary>
public sealed record GoogleLoginRequest(
    [property: JsonPropertyName("idToken")] string IdToken,
    [property: JsonPropertyName("device")] ClientDeviceInfo Device
);

/// <summary>
/// Response from the Google login endpoint.
/// </summary>
public sealed record GoogleLoginResponse(
    [property: JsonPropertyName("isAuthenticated")] bool IsAuthenticated,
    [property: JsonPropertyName("isExpired")] bool IsExpired,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("nickname")] string? Nickname,
    [property: JsonPropertyName("expiredAt")] DateTimeOffset? ExpiredAt,
    [property: JsonPropertyName("status")] string? Status
);

/// <summary>
/// Request body for the account deletion endpoint.
/// </summary>
public sealed record AccountDeleteRequest(
    [property: JsonPropertyName("idToken")] string IdToken
);

/// <summary>
/// Response from the account deletion endpoint.
/// </summary>
public sealed record AccountDeleteResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("message")] string? Message
);
