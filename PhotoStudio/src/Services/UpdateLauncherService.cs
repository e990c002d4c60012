/*
 * Checks a JSON update manifest for a newer version and, separately, launches an external updater
 * process with arguments describing the running app. Both paths share one manifest URL, which an
 * environment variable can override, and the current version from AppVersion.Current.
 * TryLaunchUpdater searches fixed locations for the updater, copies it into a fresh temporary
 * folder and starts that copy. Failures in either path are returned as results or messages rather
 * than thrown.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace PhotoStudio.Services;

public sealed class UpdateLauncherService
{
    private const string DefaultManifestUrl = "https://updates.example/photostudio/manifest.json";
    private static readonly HttpClient HttpClient = new();
    /// <summary>
    /// Web defaults bind JSON properties case-insensitively, so a camelCase "version" key fills
    /// UpdateManifest.Version.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken)
    {
        var currentVersion = GetCurrentVersion();
        try
        {
            // The catch-all below also absorbs HTTP errors, malformed JSON and cancellation, so a
            // cancelled token yields an Unavailable result instead of an exception.
            var manifest = await HttpClient.GetFromJsonAsync<UpdateManifest>(GetManifestUrl(), JsonOptions, cancellationToken);
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
            {
                return UpdateCheckResult.Unavailable(currentVersion, "업데이트 정보를 읽을 수 없습니다.");
            }

            var isUpdateAvailable = IsNewerVersion(manifest.Version, currentVersion);
            // LatestVersion is filled even when it is not newer, and Message stays empty on
            // success.
            return new UpdateCheckResult(
                isUpdateAvailable,
                currentVersion,
                manifest.Version,
                manifest.ReleaseNotes ?? string.Empty,
                string.Empty);
        }
        catch
        {
            return UpdateCheckResult.Unavailable(currentVersion, "업데이트 정보를 확인할 수 없습니다.");
        }
    }

    public bool TryLaunchUpdater(out string message)
    {
        var updaterPath = FindUpdaterExecutable();
        if (updaterPath is null)
        {
            message = "Updater.exe를 찾을 수 없습니다.";
            return false;
        }

        // Trimming the trailing separator keeps the quoted value from ending in \", which
        // command-line parsing would read as an escaped quote.
        var appDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var appExe = Environment.ProcessPath ?? Path.Combine(appDirectory, "PhotoStudio.exe");
        var currentVersion = GetCurrentVersion();
        // Produces pairs like --app-pid 1234 with every value quoted except the numeric process
        // id.
        var arguments = string.Join(" ",
            "--manifest", Quote(GetManifestUrl()),
            "--app-dir", Quote(appDirectory),
            "--app-exe", Quote(appExe),
            "--app-pid", Environment.ProcessId.ToString(),
            "--current-version", Quote(currentVersion));

        try
        {
            // The updater runs from its own temporary copy, so the executable at the found path is
            // not the file held open by the running process.
            var updaterLaunchPath = CreateUpdaterLaunchCopy(updaterPath);

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = updaterLaunchPath,
                Arguments = arguments,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(updaterLaunchPath) ?? appDirectory
            });
        }
        catch (Exception ex)
        {
            // A failed temp copy or a declined elevation prompt is reported, not thrown.
            message = $"업데이트 프로그램을 실행할 수 없습니다: {ex.Message}";
            return false;
        }

        message = "업데이트 프로그램을 실행했습니다.";
        return true;
    }

    private static string GetManifestUrl()
    {
        // A blank or whitespace-only value counts as unset; the same URL goes both to the check
        // and to the updater's --manifest argument.
        var environmentUrl = Environment.GetEnvironmentVariable("PHOTOSTUDIO_UPDATE_MANIFEST_URL");
        return string.IsNullOrWhiteSpace(environmentUrl) ? DefaultManifestUrl : environmentUrl;
    }

    public static string GetCurrentVersion() => AppVersion.Current;

    private static string? FindUpdaterExecutable()
    {
        var appDirectory = AppContext.BaseDirectory;
        // Candidates are tried in order: the app folder, its Updater subfolder, the parent folder
        // and its Updater subfolder, then two relative publish-output paths. The first existing
        // file wins.
        var candidates = new[]
        {
            Path.Combine(appDirectory, "PhotoStudioUpdater.exe"),
            Path.Combine(appDirectory, "Updater.exe"),
            Path.Combine(appDirectory, "Updater", "PhotoStudioUpdater.exe"),
            Path.Combine(appDirectory, "Updater", "Updater.exe"),
            Path.GetFullPath(Path.Combine(appDirectory, "..", "PhotoStudioUpdater.exe")),
            Path.GetFullPath(Path.Combine(appDirectory, "..", "Updater.exe")),
            Path.GetFullPath(Path.Combine(appDirectory, "..", "Updater", "PhotoStudioUpdater.exe")),
            Path.GetFullPath(Path.Combine(appDirectory, "..", "Updater", "Updater.exe")),
            Path.GetFullPath(Path.Combine(appDirectory, "..", "..", "..", "..", "..", "Updater", "bin", "Release", "net8.0-windows", "win-x64", "publish", "Updater.exe")),
            Path.GetFullPath(Path.Combine(appDirectory, "..", "..", "..", "..", "Updater", "bin", "Release", "net8.0-windows", "win-x64", "publish", "Updater.exe"))
        };

        return candidates.FirstOrDefault(File.Exists);
    }

    private static string CreateUpdaterLaunchCopy(string updaterPath)
    {
        // Each launch gets a new folder named by 32 hex digits, so copies from earlier launches
        // never collide with this one.
        var launchDirectory = Path.Combine(Path.GetTempPath(), "PhotoStudioUpdaterLauncher", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(launchDirectory);

        var launchPath = Path.Combine(launchDirectory, Path.GetFileName(updaterPath));
        File.Copy(updaterPath, launchPath, overwrite: true);
        return launchPath;
    }

    /// <summary>
    /// An unparseable remote version is never newer, while an unparseable current version makes any
    /// parseable remote version count as newer.
    /// </summary>
    private static bool IsNewerVersion(string remoteVersion, string currentVersion)
    {
        if (!TryParseVersion(remoteVersion, out var remote))
        {
            return false;
        }

        return !TryParseVersion(currentVersion, out var current) || remote > current;
    }

    private static bool TryParseVersion(string value, out Version version)
    {
        var parts = value.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Only two to four dot-separated integer parts are accepted, so "1" and "1.2.3.4.5" are
        // rejected.
        if (parts.Length is < 2 or > 4 || parts.Any(part => !int.TryParse(part, out _)))
        {
            version = new Version();
            return false;
        }

        return Version.TryParse(parts.Length == 3 ? value + ".0" : value, out version!);
    }

    /// <summary>
    /// Embedded quotes are backslash-escaped so the value stays a single argument.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
}

public sealed record UpdateCheckResult(
    bool IsUpdateAvailable,
    string CurrentVersion,
    string? LatestVersion,
    string ReleaseNotes,
    string Message)
{
    /// <summary>
    /// An unavailable result never reports an update and carries no latest version or release
    /// notes, only the message.
    /// </summary>
    public static UpdateCheckResult Unavailable(string currentVersion, string message)
    {
        return new UpdateCheckResult(false, currentVersion, null, string.Empty, message);
    }
}

/// <summary>
/// Mirrors the manifest JSON; this class reads only Version and ReleaseNotes from it.
/// </summary>
internal sealed record UpdateManifest(
    string Version,
    string PackageUrl,
    string? Sha256,
    string? LaunchExecutable,
    string? ReleaseNotes);
