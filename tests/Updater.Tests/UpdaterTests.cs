using System.Diagnostics;

namespace Updater.Tests;

/// <summary>The built Updater.exe run under Mono/Xvfb against stubs/UpdateServer, on temp folders.</summary>
public sealed class UpdaterTests : IDisposable {
    /// <summary>
    /// xUnit builds one instance per test, so each test gets a fresh folder that Dispose deletes.
    /// </summary>
    private readonly string work = Directory.CreateTempSubdirectory("updater-tests-").FullName;
    private readonly string home;
    private readonly string app;
    private readonly string release;

    public UpdaterTests() {
        home = Directory.CreateDirectory(Path.Combine(work, "home")).FullName;
        app = Directory.CreateDirectory(Path.Combine(work, "app")).FullName;
        // Creates release/sub for added.txt and keeps release itself.
        release = Directory.CreateDirectory(Path.Combine(work, "release", "sub")).Parent!.FullName;
        File.WriteAllText(Path.Combine(app, "PhotoStudio.exe"), "old exe");
        File.WriteAllText(Path.Combine(app, "data.txt"), "old data");
        // settings.txt has no counterpart in the release, so it shows whether files outside the
        // package survive an update.
        File.WriteAllText(Path.Combine(app, "settings.txt"), "kept");
        File.Copy(UpdaterHarness.AppStandIn, Path.Combine(release, "PhotoStudio.exe"));
        File.WriteAllText(Path.Combine(release, "data.txt"), "new data");
        File.WriteAllText(Path.Combine(release, "sub", "added.txt"), "added");
    }

    public void Dispose() => Directory.Delete(work, recursive: true);

    [Fact]
    public void UpdatesTheAppFromTheServerAndStartsItAgain() {
        using UpdateServer server = new(release, Path.Combine(work, "www"), "--version", "1.2.0");
        using Process running = UpdaterHarness.Start("sleep", ["2"]);

        UpdaterResult result = Run(server.ManifestUrl, "1.1.0", running.Id);

        // The log first: on a failure its last line says why.
        Assert.Equal([
            "업데이트 정보를 확인합니다.", "서버 버전: 1.2.0", "현재 버전: 1.1.0", "업데이트 파일 다운로드 완료", "업데이트 파일 검증 완료",
            "압축 해제 완료", "파일 교체 완료", "설치 정보 갱신 완료", "PhotoStudio를 다시 실행했습니다."], result.Log);
        Assert.Equal("업데이트가 완료되었습니다.", result.Status);
        Assert.Equal(0, result.ExitCode);
        Assert.True(running.HasExited);
        Assert.Equal(File.ReadAllBytes(UpdaterHarness.AppStandIn), File.ReadAllBytes(Path.Combine(app, "PhotoStudio.exe")));
        Assert.Equal("new data", File.ReadAllText(Path.Combine(app, "data.txt")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(app, "sub", "added.txt")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(app, "settings.txt")));
        Dictionary<string, string> values = UpdaterHarness.UninstallValues(home);
        Assert.Equal("1.2.0", values["DisplayVersion"]);
        Assert.Equal(app, values["InstallLocation"]);
        Assert.Equal(Path.Combine(app, "PhotoStudio.exe"), values["DisplayIcon"]);
        // Going by the assertion message, launched.txt appearing in the app folder within 10
        // seconds counts as the app having been restarted.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(app, "launched.txt")), TimeSpan.FromSeconds(10)), "the app was not started again");
    }

    /// <summary>
    /// The cases give no arguments at all, an app folder that does not exist, and an app folder
    /// without --app-exe; "{work}" becomes the test's temp folder before the run.
    /// </summary>
    [Theory]
    [InlineData("업데이트 manifest URL이 없습니다.")]
    [InlineData("PhotoStudio 설치 폴더를 찾을 수 없습니다.", "--manifest", "http://127.0.0.1:9/manifest.json", "--app-dir", "{work}/missing", "--app-exe", "PhotoStudio.exe")]
    [InlineData("PhotoStudio 실행 파일 경로가 없습니다.", "--manifest", "http://127.0.0.1:9/manifest.json", "--app-dir", "{work}")]
    public void MissingArgumentsStopBeforeAnyDownload(string message, params string[] arguments) {
        UpdaterResult result = UpdaterHarness.Run(home, arguments.Select(a => a.Replace("{work}", work)).ToArray());

        Assert.Equal("업데이트 실패", result.Status);
        Assert.Equal([message], result.Log);
    }

    /// <summary>
    /// A null manifest deletes the file so the server answers 404, "not json" fails parsing, and
    /// the third omits fields the updater requires; each must fail after the first log line with
    /// exactly one more.
    /// </summary>
    [Theory]
    [InlineData(null, "404")]
    [InlineData("not json", "is an invalid JSON literal")]
    [InlineData("""{"version": "1.2.0", "packageUrl": "PhotoStudio-1.2.0.zip"}""", "업데이트 manifest 형식이 올바르지 않습니다.")]
    public void UnreadableOrIncompleteManifestFails(string? manifest, string message) {
        string root = Path.Combine(work, "www");
        using UpdateServer server = new(release, root, "--version", "1.2.0");
        string manifestPath = Path.Combine(root, "manifest.json");
        if (manifest is null) {
            File.Delete(manifestPath);
        } else {
            File.WriteAllText(manifestPath, manifest);
        }

        UpdaterResult result = Run(server.ManifestUrl, "1.1.0");

        Assert.Equal("업데이트 실패", result.Status);
        Assert.Equal("업데이트 정보를 확인합니다.", result.Log[0]);
        Assert.Equal(2, result.Log.Count);
        Assert.Contains(message, result.Log[1]);

        AssertAppUntouched();
    }

    [Fact]
    public void TheEditorsUpdaterUpdatesAsALoneCopy() {
        // The editor's build of the updater is copied alone into an otherwise empty folder, so it
        // runs with no other files beside it.
        string lone = Path.Combine(Directory.CreateDirectory(Path.Combine(work, "lone")).FullName, "Updater.exe");
        File.Copy(UpdaterHarness.EditorUpdaterExe, lone);
        using UpdateServer server = new(release, Path.Combine(work, "www"), "--version", "1.2.0");

        UpdaterResult result = Run(server.ManifestUrl, "1.1.0", updaterExe: lone);

        Assert.Equal("업데이트가 완료되었습니다.", result.Status);
        Assert.Equal("new data", File.ReadAllText(Path.Combine(app, "data.txt")));
    }

    [Fact]
    public void PackageWhoseSha256DiffersLeavesTheAppUntouched() {
        string root = Path.Combine(work, "www");
        using UpdateServer server = new(release, root, "--version", "1.2.0");
        // The package gets one extra zero byte after the server has printed its URL, so the
        // download no longer matches the manifest's SHA-256.
        using (FileStream package = File.OpenWrite(Path.Combine(root, "PhotoStudio-1.2.0.zip"))) {
            package.Seek(0, SeekOrigin.End);
            package.WriteByte(0);
        }

        UpdaterResult result = Run(server.ManifestUrl, "1.1.0");

        Assert.Equal("업데이트 실패", result.Status);
        Assert.Equal(["업데이트 파일 다운로드 완료", "업데이트 파일 SHA-256 값이 일치하지 않습니다."], result.Log.TakeLast(2));
        AssertAppUntouched();
    }

    /// <summary>
    /// 1.2.0 equals the server's version and 1.10.0 is newer when compared part by part, though as
    /// strings "1.10.0" sorts before "1.2.0"; both must install nothing.
    /// </summary>
    [Theory]
    [InlineData("1.2.0")]
    [InlineData("1.10.0")]
    public void ServerVersionNotNewerInstallsNothing(string current) {
        using UpdateServer server = new(release, Path.Combine(work, "www"), "--version", "1.2.0");

        UpdaterResult result = Run(server.ManifestUrl, current);

        Assert.Equal("이미 최신 버전입니다.", result.Status);
        Assert.Equal(["업데이트 정보를 확인합니다.", "서버 버전: 1.2.0", "현재 버전: " + current, "설치할 새 버전이 없습니다."], result.Log);
        AssertAppUntouched();
    }

    [Fact]
    public void PackageUrlRelativeToTheManifestIsFetchedBesideIt() {
        using UpdateServer server = new(release, Path.Combine(work, "www"), "--version", "1.2.0", "--path", "releases/1.2", "--relative");

        UpdaterResult result = Run(server.ManifestUrl, "1.1.0");

        Assert.Equal("업데이트가 완료되었습니다.", result.Status);
        Assert.Equal("new data", File.ReadAllText(Path.Combine(app, "data.txt")));
    }

    /// <summary>
    /// Without an app process id, "0" is passed as --app-pid.
    /// </summary>
    private UpdaterResult Run(string manifestUrl, string currentVersion, int appProcessId = 0, string? updaterExe = null) =>
        UpdaterHarness.RunExe(updaterExe ?? UpdaterHarness.UpdaterExe, home, "--manifest", manifestUrl, "--app-dir", app, "--app-exe", Path.Combine(app, "PhotoStudio.exe"),
            "--app-pid", appProcessId.ToString(), "--current-version", currentVersion);

    private void AssertAppUntouched() {
        // The app folder must hold exactly the three original files, sorted ordinally, with no sub
        // folder or leftover from a partial install.
        Assert.Equal(["PhotoStudio.exe", "data.txt", "settings.txt"], Directory.GetFileSystemEntries(app).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(app, "PhotoStudio.exe")));
        Assert.Equal("old data", File.ReadAllText(Path.Combine(app, "data.txt")));
        Assert.Empty(UpdaterHarness.UninstallValues(home));
    }
}
