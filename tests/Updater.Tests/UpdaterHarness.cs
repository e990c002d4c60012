/*
 * Runs a built Updater.exe under Mono on a private Xvfb display and reports what its window
 * showed, then closes it. RunExe sets a Mono trace on Label.set_Text and TextBoxBase.AppendText
 * and reads the texts back out of the merged stdout/stderr with LabelText and LogText. It polls
 * until the last status is a final one, clicks close with xdotool, and gives up after 90 seconds.
 * UninstallValues reads the registry values Mono stored as XML under the test's HOME. UpdateServer
 * starts the Python stub server and keeps its process until disposed.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Updater.Tests;

/// <summary>What the updater's window showed: every status text in turn and the log lines (without their time).</summary>
internal sealed record UpdaterResult(IReadOnlyList<string> Statuses, IReadOnlyList<string> Log, int ExitCode) {
    /// <summary>
    /// Throws when Statuses is empty, so a run whose label was set only once has no Status.
    /// </summary>
    public string Status => Statuses[^1];
}

/// <summary>Runs the built Updater.exe under Mono on its own Xvfb display, reads its window's texts from Mono's
/// trace of the label and text box it fills, and closes it by clicking 닫기 with xdotool.</summary>
internal static partial class UpdaterHarness {
    /// <summary>
    /// Throws at type initialization if no PhotoStudio.sln is found above the test binaries, so
    /// every test using the harness fails.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();
    /// <summary>
    /// The test assembly must carry an AssemblyMetadata item keyed "Configuration", otherwise First
    /// throws; its value picks the bin subfolder, so the updater and the tests must be built in the
    /// same configuration.
    /// </summary>
    private static readonly string Configuration = typeof(UpdaterHarness).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "Configuration").Value!;
    public static readonly string UpdaterExe = Path.Combine(RepoRoot, "Updater", "bin", Configuration, "net48", "Updater.exe");
    /// <summary>The copy the editor's build puts beside the app, which the editor starts from a lone temp copy.</summary>
    public static readonly string EditorUpdaterExe = Path.Combine(RepoRoot, "PhotoStudio", "bin", Configuration, "net10.0-windows10.0.19041.0", "Updater.exe");
    public static readonly string AppStandIn = Path.Combine(RepoRoot, "stubs", "PhotoStudioApp", "bin", Configuration, "net48", "PhotoStudio.exe");
    public static readonly string ServerScript = Path.Combine(RepoRoot, "stubs", "UpdateServer", "update_server.py");

    public static UpdaterResult Run(string home, params string[] arguments) => RunExe(UpdaterExe, home, arguments);

    public static UpdaterResult RunExe(string updaterExe, string home, params string[] arguments) {
        using Process xvfb = Start("Xvfb", ["-displayfd", "1", "-screen", "0", "1024x768x24", "-nolisten", "tcp"]);
        // With -displayfd 1, Xvfb prints its chosen display number on stdout once it is ready, so
        // this read also waits for the server to start.
        string display = ":" + xvfb.StandardOutput.ReadLine();
        try {
            ProcessStartInfo info = new("mono", [updaterExe, .. arguments]) {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            info.Environment["DISPLAY"] = display;
            info.Environment["HOME"] = home;
            // Points the updater's temp files into the per-test home so they are deleted with it.
            info.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(home, "tmp")).FullName;
            // Mono writes an ENTER line with the string argument for each call to these two
            // methods, and that trace is the only source of the texts parsed below.
            info.Environment["MONO_ENV_OPTIONS"] = "--trace=M:System.Windows.Forms.Label:set_Text,M:System.Windows.Forms.TextBoxBase:AppendText";
            StringBuilder output = new();
            using Process updater = new() { StartInfo = info };
            // Both handlers run on pool threads and share one buffer, so each append and each read
            // of it takes the same lock.
            updater.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            updater.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            updater.Start();
            updater.BeginOutputReadLine();
            updater.BeginErrorReadLine();

            Stopwatch clock = Stopwatch.StartNew();
            while (!updater.HasExited && clock.Elapsed < TimeSpan.FromSeconds(90)) {
                string text;
                lock (output) text = output.ToString();
                List<string> statuses = Texts(LabelText(), text);
                // Clicks once the last status is the completed, failed or already-up-to-date text;
                // the click repeats on each 500 ms pass until the process exits.
                if (statuses.Count > 0 && statuses[^1] is "업데이트가 완료되었습니다." or "업데이트 실패" or "이미 최신 버전입니다.") {
                    ClickClose(display);
                }

                updater.WaitForExit(500);
            }

            // After 90 seconds the updater is killed and the full trace goes into the exception.
            if (!updater.HasExited) {
                updater.Kill();
                throw new TimeoutException("The updater did not close:\n" + output);
            }

            // The parameterless WaitForExit also waits until the redirected streams reach end of
            // file, so the trace read next is complete.
            updater.WaitForExit();
            string trace = output.ToString();
            // Drops a leading "[hh:mm:ss] " and trailing whitespace, e.g. "[12:00:01] 압축 해제 완료\n"
            // becomes "압축 해제 완료".
            List<string> log = Texts(LogText(), trace).Select(line => TimePrefix().Replace(line, string.Empty).TrimEnd()).ToList();
            // The first traced label assignment is skipped, so Statuses starts from the second
            // one.
            return new UpdaterResult(Texts(LabelText(), trace).Skip(1).ToList(), log, updater.ExitCode);
        } finally {
            xvfb.Kill();
        }
    }

    /// <summary>The values the updater wrote under HKCU\...\Uninstall\PhotoStudio (Mono keeps the registry as files under ~/.mono).</summary>
    public static Dictionary<string, string> UninstallValues(string home) {
        string file = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "photostudio", "values.xml");
        // Returns an empty dictionary when the updater wrote no values, which AssertAppUntouched
        // relies on.
        return File.Exists(file) ? XDocument.Load(file).Root!.Elements("value").ToDictionary(v => (string)v.Attribute("name")!, v => v.Value) : [];
    }

    public static Process Start(string file, IEnumerable<string> arguments) =>
        Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false })!;

    private static void ClickClose(string display) {
        // Finds the first visible window titled "PhotoStudio Updater", moves the pointer to a
        // fixed offset inside it and left-clicks.
        ProcessStartInfo info = new("xdotool", ["search", "--onlyvisible", "--name", "PhotoStudio Updater", "mousemove", "--window", "%1", "502", "322", "click", "1"]) {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        info.Environment["DISPLAY"] = display;
        using Process xdotool = Process.Start(info)!;
        xdotool.WaitForExit();
    }

    /// <summary>
    /// Group 1 of each match is the traced string, in trace order.
    /// </summary>
    private static List<string> Texts(Regex pattern, string trace) => pattern.Matches(trace).Select(match => match.Groups[1].Value).ToList();

    private static string FindRepoRoot() {
        DirectoryInfo? directory = new(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "PhotoStudio.sln"))) {
            directory = directory.Parent;
        }

        return directory?.FullName ?? throw new DirectoryNotFoundException("PhotoStudio.sln not found above " + AppContext.BaseDirectory);
    }

    /// <summary>
    /// Singleline with the lazy group lets a traced string span lines; a capture ends at the first
    /// "])".
    /// </summary>
    [GeneratedRegex(@"ENTER: System\.Windows\.Forms\.Label:set_Text \(string\)\(this:[^\]]*\], \[STRING:0x[0-9a-f]+:(.*?)\]\)", RegexOptions.Singleline)]
    private static partial Regex LabelText();

    [GeneratedRegex(@"ENTER: System\.Windows\.Forms\.TextBoxBase:AppendText \(string\)\(this:[^\]]*\], \[STRING:0x[0-9a-f]+:(.*?)\]\)", RegexOptions.Singleline)]
    private static partial Regex LogText();

    /// <summary>
    /// Matches only at the very start of a line.
    /// </summary>
    [GeneratedRegex(@"^\[\d\d:\d\d:\d\d\] ")]
    private static partial Regex TimePrefix();
}

/// <summary>stubs/UpdateServer serving a package of the given folder; the manifest's URL is its first line.</summary>
internal sealed class UpdateServer : IDisposable {
    private readonly Process process;

    public UpdateServer(string source, string root, params string[] options) {
        process = UpdaterHarness.Start("python3", [UpdaterHarness.ServerScript, source, "--root", root, .. options]);
        // The script's first stdout line is the manifest URL; a null read means it ended before
        // printing one.
        ManifestUrl = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The update server did not start.");
    }

    public string ManifestUrl { get; }

    /// <summary>
    /// Killing is the only shutdown; the server holds no other state.
    /// </summary>
    public void Dispose() {
        process.Kill();
        process.Dispose();
    }
}
