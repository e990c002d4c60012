using Microsoft.UI.Xaml;

namespace PhotoStudio;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The one window of the program; MainView reaches it for pickers, resizing and closing.
    /// </summary>
    public Window? MainWindow { get; private set; }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        MainWindow = new MainWindow();
        MainWindow.Activate();
    }
}
