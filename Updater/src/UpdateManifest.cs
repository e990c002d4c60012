/*
 * Holds an update manifest as a record whose properties map to camel-case JSON names, and
 * registers a source-generated serializer context for it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Updater;

public sealed record UpdateManifest(
    string Version,
    string PackageUrl,
    string Sha256,
    string LaunchExecutable,
    string ReleaseNotes)
{
    /// <summary>
    /// Each property repeats its positional parameter so the JSON name attribute lands on the
    /// property, and its initializer copies the constructor argument.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = Version;

    [JsonPropertyName("packageUrl")]
    public string PackageUrl { get; init; } = PackageUrl;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = Sha256;

    [JsonPropertyName("launchExecutable")]
    public string LaunchExecutable { get; init; } = LaunchExecutable;

    [JsonPropertyName("releaseNotes")]
    public string ReleaseNotes { get; init; } = ReleaseNotes;
}

[JsonSerializable(typeof(UpdateManifest))]
internal sealed partial class UpdateJsonContext : JsonSerializerContext
{
}
