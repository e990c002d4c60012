/*
 * Runs a desktop updater that takes its settings from command-line switches, downloads a JSON
 * manifest and, if the manifest's version is newer, installs the update. The update is downloaded
 * as a zip package, checked against the manifest's SHA-256, extracted to a fresh temp folder, and
 * copied over the install folder once the running app has exited. After copying, the updater
 * rewrites the per-user uninstall registry entry and relaunches the app. The form drives this
 * whole sequence from its Shown event, and every step reports progress through the shared status
 * label, progress bar and log box.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Updater;

internal static class Program {
    [STAThread]
    private static void Main(string[] args) {
        ApplicationConfiguration.Initialize();
        // Arguments are parsed before the form exists, so missing switches come through as empty
        // strings and fail later in ValidateArguments, where the error is shown in the window
        // instead of crashing at startup.
        Application.Run(new UpdateForm(UpdateArguments.Parse(args)));
    }
}

internal sealed class UpdateForm : Form {
    /// <summary>
    /// One static client is shared by the manifest and package downloads for the lifetime of the
    /// process.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    private readonly UpdateArguments arguments;
    private readonly Label statusLabel = new();
    private readonly ProgressBar progressBar = new();
    private readonly TextBox logTextBox = new();
    private readonly Button closeButton = new();

    public UpdateForm(UpdateArguments arguments) {
        this.arguments = arguments;
        InitializeUserInterface();
        // The update starts only once the window is visible. Its awaits resume on the UI thread
        // through the Windows Forms synchronization context, which lets the steps touch controls
        // directly.
        Shown += async (_, _) => await RunUpdateAsync();
    }

    private void InitializeUserInterface() {
        Text = "PhotoStudio Updater";
        Width = 580;
        Height = 390;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Malgun Gothic", 9F);
        MaximizeBox = false;

        Label titleLabel = new() {
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Text = "PhotoStudio 업데이트",
            Location = new Point(20, 18)
        };

        statusLabel.AutoSize = false;
        statusLabel.Text = "업데이트 준비 중...";
        statusLabel.Location = new Point(20, 55);
        statusLabel.Size = new Size(520, 24);

        progressBar.Location = new Point(20, 88);
        progressBar.Size = new Size(520, 18);
        progressBar.Style = ProgressBarStyle.Marquee;

        logTextBox.Location = new Point(20, 122);
        logTextBox.Size = new Size(520, 170);
        logTextBox.Multiline = true;
        logTextBox.ReadOnly = true;
        logTextBox.ScrollBars = ScrollBars.Vertical;

        closeButton.Text = "닫기";
        closeButton.Enabled = false;
        closeButton.Location = new Point(465, 308);
        closeButton.Size = new Size(75, 28);
        closeButton.Click += (_, _) => Close();

        Controls.Add(titleLabel);
        Controls.Add(statusLabel);
        Controls.Add(progressBar);
        Controls.Add(logTextBox);
        Controls.Add(closeButton);
    }

    /// <summary>
    /// The step order matters. Extraction finishes before the app is asked to close, so the app
    /// stays open through download and verification. Files are replaced only after it has exited,
    /// and the registry is written after the copy so its check for the uninstaller sees the new
    /// files. Any exception stops the remaining steps and is shown in the log.
    /// </summary>
    private async Task RunUpdateAsync() {
        try {
            ValidateArguments();
            Log("업데이트 정보를 확인합니다.");
            UpdateManifest manifest = await DownloadManifestAsync(arguments.ManifestUrl);
            Log("서버 버전: " + manifest.Version);
            Log("현재 버전: " + arguments.CurrentVersion);

            if (!IsNewerVersion(manifest.Version, arguments.CurrentVersion)) {
                SetStatus("이미 최신 버전입니다.");
                Log("설치할 새 버전이 없습니다.");
                return;
            }

            string packagePath = await DownloadPackageAsync(manifest);
            await VerifyPackageAsync(packagePath, manifest.Sha256);
            string extractDirectory = ExtractPackage(packagePath);
            await WaitForPhotoStudioExitAsync();
            ReplaceApplicationFiles(extractDirectory, arguments.AppDirectory);
            UpdateUninstallRegistry(manifest);
            LaunchPhotoStudio(manifest);

            SetStatus("업데이트가 완료되었습니다.");
            Log("PhotoStudio를 다시 실행했습니다.");
        } catch (Exception exception) {
            SetStatus("업데이트 실패");
            Log(exception.Message);
        } finally {
            progressBar.Style = ProgressBarStyle.Continuous;
            closeButton.Enabled = true;
        }
    }

    private void ValidateArguments() {
        if (string.IsNullOrWhiteSpace(arguments.ManifestUrl)) {
            throw new InvalidOperationException("업데이트 manifest URL이 없습니다.");
        }

        if (string.IsNullOrWhiteSpace(arguments.AppDirectory) || !Directory.Exists(arguments.AppDirectory)) {
            throw new InvalidOperationException("PhotoStudio 설치 폴더를 찾을 수 없습니다.");
        }

        if (string.IsNullOrWhiteSpace(arguments.AppExecutable)) {
            throw new InvalidOperationException("PhotoStudio 실행 파일 경로가 없습니다.");
        }
    }

    /// <summary>
    /// If the manifest is missing a version, package URL or hash, it is rejected here, before any
    /// package download starts.
    /// </summary>
    private static async Task<UpdateManifest> DownloadManifestAsync(string manifestUrl) {
        using Stream stream = await HttpClient.GetStreamAsync(manifestUrl);
        UpdateManifest? manifest = await JsonSerializer.DeserializeAsync(stream, UpdateJsonContext.Default.UpdateManifest);
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.PackageUrl) || string.IsNullOrWhiteSpace(manifest.Sha256)) {
            throw new InvalidOperationException("업데이트 manifest 형식이 올바르지 않습니다.");
        }

        return manifest;
    }

    private async Task<string> DownloadPackageAsync(UpdateManifest manifest) {
        SetStatus("업데이트 파일 다운로드 중...");
        // The bar switches from the marquee to percent mode. If the server sends no
        // Content-Length, it stays at 0 until the download ends.
        progressBar.Style = ProgressBarStyle.Continuous;
        progressBar.Value = 0;

        string tempDirectory = CreateTempDirectory();
        string packagePath = Path.Combine(tempDirectory, "PhotoStudio.update.zip");
        Uri packageUri = ResolvePackageUri(manifest.PackageUrl);
        using HttpResponseMessage response = await HttpClient.GetAsync(packageUri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        long? totalBytes = response.Content.Headers.ContentLength;
        using Stream source = await response.Content.ReadAsStreamAsync();
        using FileStream target = File.Create(packagePath);
        // Each read fills a reusable 128 KiB buffer.
        byte[] buffer = new byte[128 * 1024];
        long downloadedBytes = 0;

        while (true) {
            // A read of zero bytes marks the end of the response stream.
            int read = await source.ReadAsync(buffer);
            if (read == 0) {
                break;
            }

            await target.WriteAsync(buffer.AsMemory(0, read));
            downloadedBytes += read;
            // The progress is a clamped percentage. For example, 65,536 of 262,144 bytes gives 25.
            if (totalBytes is > 0) {
                progressBar.Value = Math.Clamp((int)Math.Round(downloadedBytes * 100.0 / totalBytes.Value), 0, 100);
            }
        }

        Log("업데이트 파일 다운로드 완료");
        return packagePath;
    }

    private async Task VerifyPackageAsync(string packagePath, string expectedSha256) {
        SetStatus("업데이트 파일 검증 중...");
        using FileStream stream = File.OpenRead(packagePath);
        // HashDataAsync reads the whole file from the start. Convert.ToHexString returns 64
        // uppercase hex characters.
        string actual = Convert.ToHexString(await SHA256.HashDataAsync(stream));
        // Spaces and dashes are stripped from the expected value, so "AB-CD EF" becomes "ABCDEF".
        // The comparison that follows ignores case.
        string expected = expectedSha256.Replace(" ", string.Empty).Replace("-", string.Empty);
        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException("업데이트 파일 SHA-256 값이 일치하지 않습니다.");
        }

        Log("업데이트 파일 검증 완료");
    }

    private string ExtractPackage(string packagePath) {
        SetStatus("업데이트 파일 압축 해제 중...");
        string extractDirectory = CreateTempDirectory();
        ZipFile.ExtractToDirectory(packagePath, extractDirectory);
        Log("압축 해제 완료");
        // The returned folder can be a subfolder of the extraction folder, so the copy root
        // matches the package's own layout.
        return FindPayloadDirectory(extractDirectory);
    }

    private async Task WaitForPhotoStudioExitAsync() {
        // A PID of zero or less means the switch was absent or unparseable, and the wait is
        // skipped.
        if (arguments.AppProcessId <= 0) {
            return;
        }

        try {
            using Process process = Process.GetProcessById(arguments.AppProcessId);
            if (process.HasExited) {
                return;
            }

            SetStatus("PhotoStudio 종료 대기 중...");
            // The app is first asked to close its main window, then given 15 seconds. The blocking
            // wait runs on the thread pool so the UI keeps painting.
            process.CloseMainWindow();
            await Task.Run(() => process.WaitForExit(15000));
            if (!process.HasExited) {
                // If the app is still running, only that process is killed, not any child
                // processes.
                process.Kill(entireProcessTree: false);
                await process.WaitForExitAsync();
            }
        } catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) {
            // The app is gone: not running at all, or it exited between the calls above.
        }
    }

    private void ReplaceApplicationFiles(string sourceDirectory, string targetDirectory) {
        SetStatus("PhotoStudio 파일 교체 중...");
        // Every file under the payload is copied to the same relative path in the install folder
        // and overwrites any existing file. Files already installed but absent from the package
        // are left in place.
        foreach (string sourcePath in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories)) {
            string relativePath = Path.GetRelativePath(sourceDirectory, sourcePath);
            string targetPath = Path.Combine(targetDirectory, relativePath);
            // The updater skips any package file whose target is its own running executable.
            if (ShouldSkipPath(targetPath)) {
                continue;
            }

            // Missing subfolders are created first, because File.Copy does not create directories.
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath) ?? targetDirectory);
            File.Copy(sourcePath, targetPath, overwrite: true);
        }

        Log("파일 교체 완료");
    }

    private void UpdateUninstallRegistry(UpdateManifest manifest) {
        SetStatus("설치 정보 갱신 중...");
        using RegistryKey? key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PhotoStudio");
        if (key is null) {
            Log("설치 정보 레지스트리를 열 수 없습니다.");
            return;
        }

        // If the manifest names no launch executable, the file name of the app-exe switch is used
        // inside the install folder.
        string launchExecutable = string.IsNullOrWhiteSpace(manifest.LaunchExecutable) ? Path.GetFileName(arguments.AppExecutable) : manifest.LaunchExecutable;
        string launchPath = Path.Combine(arguments.AppDirectory, launchExecutable);
        string uninstallerPath = Path.Combine(arguments.AppDirectory, "Uninstall.exe");

        key.SetValue("DisplayName", "PhotoStudio", RegistryValueKind.String);
        key.SetValue("DisplayVersion", manifest.Version, RegistryValueKind.String);
        key.SetValue("Publisher", "DalvaRel", RegistryValueKind.String);
        key.SetValue("InstallLocation", arguments.AppDirectory, RegistryValueKind.String);
        // If the resolved launch path does not exist, the icon falls back to the original
        // executable path.
        key.SetValue("DisplayIcon", File.Exists(launchPath) ? launchPath : arguments.AppExecutable, RegistryValueKind.String);
        // UninstallString is written only when an uninstaller exists in the install folder.
        // Otherwise any earlier value is kept.
        if (File.Exists(uninstallerPath)) {
            key.SetValue("UninstallString", uninstallerPath, RegistryValueKind.String);
        }

        // The install date is written as eight invariant digits, year then month then day.
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture), RegistryValueKind.String);
        Log("설치 정보 갱신 완료");
    }

    private void LaunchPhotoStudio(UpdateManifest manifest) {
        // The launch path is chosen the same way as in UpdateUninstallRegistry, falling back to
        // the app-exe switch value when the file is absent.
        string launchExecutable = string.IsNullOrWhiteSpace(manifest.LaunchExecutable) ? Path.GetFileName(arguments.AppExecutable) : manifest.LaunchExecutable;
        string launchPath = Path.Combine(arguments.AppDirectory, launchExecutable);
        if (!File.Exists(launchPath)) {
            launchPath = arguments.AppExecutable;
        }

        Process.Start(new ProcessStartInfo {
            FileName = launchPath,
            UseShellExecute = true,
            WorkingDirectory = arguments.AppDirectory
        });
    }

    /// <summary>
    /// A relative package URL is resolved against the manifest URL, so "pkg.zip" replaces the
    /// manifest's file name in the same folder.
    /// </summary>
    private Uri ResolvePackageUri(string packageUrl) {
        if (Uri.TryCreate(packageUrl, UriKind.Absolute, out Uri? absoluteUri)) {
            return absoluteUri;
        }

        if (!Uri.TryCreate(arguments.ManifestUrl, UriKind.Absolute, out Uri? manifestUri)) {
            throw new InvalidOperationException("업데이트 package URL을 확인할 수 없습니다.");
        }

        return new Uri(manifestUri, packageUrl);
    }

    /// <summary>
    /// If the remote version cannot be parsed, the update is installed. If the current version
    /// cannot be parsed, the update is also installed.
    /// </summary>
    private static bool IsNewerVersion(string remoteVersion, string currentVersion) {
        if (!TryParseVersion(remoteVersion, out Version? remote)) {
            return true;
        }

        return !TryParseVersion(currentVersion, out Version? current) || remote > current;
    }

    private static bool TryParseVersion(string value, out Version version) {
        // Empty segments are dropped, so "1..2" counts as two parts. The result must have two to
        // four integer parts, so "1" or "1.x" fail.
        string[] parts = value.Split('.').Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();
        if (parts.Length is < 2 or > 4 || parts.Any(part => !int.TryParse(part, out _))) {
            version = new Version();
            return false;
        }

        return Version.TryParse(parts.Length == 3 ? value + ".0" : value, out version);
    }

    private static bool ShouldSkipPath(string targetPath) {
        string? currentPath = Environment.ProcessPath;
        // Both paths are made full before the case-insensitive comparison, so relative segments do
        // not hide a match.
        return !string.IsNullOrWhiteSpace(currentPath) && string.Equals(Path.GetFullPath(targetPath), Path.GetFullPath(currentPath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The search looks for the app's executable in the extraction root first, then in the
    /// immediate subfolders only. The first match wins, and the root is the fallback.
    /// </summary>
    private static string FindPayloadDirectory(string extractDirectory) {
        if (File.Exists(Path.Combine(extractDirectory, "PhotoStudio.exe"))) {
            return extractDirectory;
        }

        return Directory.EnumerateDirectories(extractDirectory).FirstOrDefault(directory => File.Exists(Path.Combine(directory, "PhotoStudio.exe"))) ?? extractDirectory;
    }

    private static string CreateTempDirectory() {
        // Each call creates a new folder named with 32 hex digits under a shared updater folder in
        // the temp path. This keeps the download and extraction apart from each other and from
        // earlier runs.
        string directory = Path.Combine(Path.GetTempPath(), "PhotoStudioUpdater", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    private void SetStatus(string text) => statusLabel.Text = text;

    private void Log(string text) {
        // Each log line gets a local HH:mm:ss prefix and a trailing newline, so the box scrolls in
        // order.
        logTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}");
    }
}

internal sealed record UpdateArguments(string ManifestUrl, string AppDirectory, string AppExecutable, int AppProcessId, string CurrentVersion) {
    /// <summary>
    /// A token starting with "--" takes the next token as its value, even if that token also starts
    /// with "--". Tokens without the prefix are skipped. Names ignore case, a repeated name keeps
    /// its last value, and a name at the very end gets an empty string. For example, "--app-pid 42
    /// --APP-PID 7" yields PID 7.
    /// </summary>
    public static UpdateArguments Parse(string[] args) {
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < args.Length; index++) {
            string key = args[index];
            if (!key.StartsWith("--", StringComparison.Ordinal)) {
                continue;
            }

            string name = key[2..];
            string value = index + 1 < args.Length ? args[++index] : string.Empty;
            values[name] = value;
        }

        return new UpdateArguments(
            GetValue(values, "manifest"),
            GetValue(values, "app-dir"),
            GetValue(values, "app-exe"),
            int.TryParse(GetValue(values, "app-pid"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int processId) ? processId : 0,
            GetValue(values, "current-version", "0.0.0"));
    }

    /// <summary>
    /// An absent switch yields the fallback: an empty string in general, or "0.0.0" for the current
    /// version.
    /// </summary>
    private static string GetValue(IReadOnlyDictionary<string, string> values, string key, string fallback = "") =>
        values.TryGetValue(key, out string? value) ? value : fallback;
}
