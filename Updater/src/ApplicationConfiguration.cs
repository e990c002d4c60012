namespace Updater;

// What the .NET 6+ Windows Forms SDK generates from the project's settings; net48 has no generator for it.
internal static class ApplicationConfiguration {
    public static void Initialize() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
