using System.Text.Json.Serialization;

namespace PhotoStudio.Models;

/// <summary>
/// Server response for the latest notice
/// </summary>
/// <param name="Id">Notice ID</param>
/// <param name="Title">Notice title</param>
/// <param name="Content">Notice content</param>
public sealed record NoticeResponse(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("content")] string? Content,
    // Optional image attached to the notice, as Base64-encoded file bytes.
    [property: JsonPropertyName("attachmentData")] string? AttachmentData = null
);
