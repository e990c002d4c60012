// Stand-in for the PhotoStudio editor (a WinUI 3 program, which can't run here). Packed as PhotoStudio.exe into an
// update, it is what the updater starts again: it notes its start in launched.txt beside itself and exits.
using System;
using System.IO;

internal static class Program {
    private static void Main(string[] args) {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launched.txt");
        File.AppendAllText(path, $"{DateTime.Now:O} {Environment.CurrentDirectory} {string.Join(" ", args)}{Environment.NewLine}");
    }
}
