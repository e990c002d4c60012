/*
 * Hosts the sign-in and main views, swapping between them as their events fire and retitling the
 * window. It colours the title bar and sends every window close through a confirmation dialog. On
 * first activation it checks for an update and, if one is found, tries to launch the updater.
 * isCloseConfirmed is the shared switch: each programmatic Close sets it first so the Closing
 * handler lets that close through instead of cancelling it again.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PhotoStudio.Services;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WinRT.Interop;

namespace PhotoStudio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Set by ApplyTitleBar during construction, so ResizeWindow can rely on it but still guards
    /// with a null check.
    /// </summary>
    private AppWindow? appWindow;
    private bool isCloseConfirmed;
    /// <summary>
    /// Stops a second close request, such as a repeated click on the close button, from stacking
    /// another dialog while one is open.
    /// </summary>
    private bool isCloseDialogShowing;
    /// <summary>
    /// Activated fires on every focus change, not just the first, so this one-shot flag keeps the
    /// update check to a single run.
    /// </summary>
    private bool hasCheckedUpdateOnStartup;
    private readonly UpdateLauncherService updateLauncherService = new();

    public MainWindow()
    {
        InitializeComponent();
        ExtendsContentIntoTitleBar = false;
        // Runs in the constructor, so the Closing handler is attached before any close can happen.
        ApplyTitleBar();

        LoginView.LoginSucceeded += LoginView_LoginSucceeded;
        MainView.LogoutRequested += MainView_LogoutRequested;
        MainView.AccountDeleted += MainView_AccountDeleted;
        Activated += MainWindow_Activated;
    }

    private async void LoginView_LoginSucceeded(object? sender, Models.GoogleLoginResponse e)
    {
        LoginView.Visibility = Visibility.Collapsed;
        MainView.Visibility = Visibility.Visible;
        Title = "Photo Space";

        await Task.Delay(200);
        await MainView.ShowServerNoticeIfNeededAsync();
    }

    private void MainView_LogoutRequested(object? sender, EventArgs e)
    {
        ShowLoginView("로그아웃되었습니다.");
    }

    private void MainView_AccountDeleted(object? sender, EventArgs e)
    {
        ShowLoginView("회원 탈퇴가 완료되었습니다.");
    }

    private void ShowLoginView(string message)
    {
        // The main view is reset before it is hidden and the login view is shown, so no state from
        // the previous account stays visible.
        MainView.ResetForAccountChange();
        MainView.Visibility = Visibility.Collapsed;
        LoginView.ResetAfterSignOut(message);
        LoginView.Visibility = Visibility.Visible;
        Title = "PhotoStudio";
    }

    private async void MainWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        if (hasCheckedUpdateOnStartup)
            return;

        // Set before the awaits, so activations during the 700 ms delay return early instead of
        // starting a second check.
        hasCheckedUpdateOnStartup = true;
        await Task.Delay(700);
        await CheckForUpdateOnStartupAsync();
    }

    private void ApplyTitleBar()
    {
        var hwnd = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
        appWindow = AppWindow.GetFromWindowId(windowId);
        // Title-bar and system close requests all pass through AppWindow_Closing, which applies
        // the confirmation logic.
        appWindow.Closing += AppWindow_Closing;
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "PhotoStudio.ico");
        // If the icon file is absent, the window keeps its default icon.
        if (File.Exists(iconPath))
            appWindow.SetIcon(iconPath);

        // When colour customization is unsupported, the method stops here, after the icon and
        // Closing hookup are already done.
        if (!AppWindowTitleBar.IsCustomizationSupported())
            return;

        var titleBar = appWindow.TitleBar;

        Windows.UI.Color titleBarColor = Windows.UI.Color.FromArgb(255, 0, 0, 0);
        Windows.UI.Color buttonHoverColor = Windows.UI.Color.FromArgb(255, 45, 45, 45);
        Windows.UI.Color buttonPressedColor = Windows.UI.Color.FromArgb(255, 64, 64, 64);
        Windows.UI.Color buttonForegroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255);

        titleBar.BackgroundColor = titleBarColor;
        titleBar.ForegroundColor = buttonForegroundColor;

        titleBar.InactiveBackgroundColor = titleBarColor;
        titleBar.InactiveForegroundColor = buttonForegroundColor;

        titleBar.ButtonBackgroundColor = titleBarColor;
        titleBar.ButtonForegroundColor = buttonForegroundColor;

        titleBar.ButtonInactiveBackgroundColor = titleBarColor;
        titleBar.ButtonInactiveForegroundColor = buttonForegroundColor;

        titleBar.ButtonHoverBackgroundColor = buttonHoverColor;
        titleBar.ButtonHoverForegroundColor = buttonForegroundColor;

        titleBar.ButtonPressedBackgroundColor = buttonPressedColor;
        titleBar.ButtonPressedForegroundColor = buttonForegroundColor;
    }

    private async void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (isCloseConfirmed)
            return;

        // Cancel is set before the first await because the handler returns to the event source at
        // that await, and the close decision is read at that point.
        args.Cancel = true;
        if (isCloseDialogShowing)
            return;

        isCloseDialogShowing = true;
        try
        {
            // With no XamlRoot, a dialog cannot be shown, so the window closes directly, and the
            // flag lets the re-entered Closing pass.
            if (Content is not FrameworkElement root || root.XamlRoot is null)
            {
                isCloseConfirmed = true;
                Close();
                return;
            }

            var dialog = new ContentDialog
            {
                XamlRoot = root.XamlRoot,
                Title = "프로그램 종료",
                Content = "프로그램을 종료하시겠습니까?",
                PrimaryButtonText = "종료",
                CloseButtonText = "취소",
                DefaultButton = ContentDialogButton.Close
            };

            var result = await dialog.ShowAsync();
            // Only the Primary button closes; Cancel or dismissal leaves the already-cancelled
            // close in place.
            if (result == ContentDialogResult.Primary)
            {
                isCloseConfirmed = true;
                Close();
            }
        }
        finally
        {
            // Cleared even if ShowAsync throws, so a later close attempt can show the dialog
            // again.
            isCloseDialogShowing = false;
        }
    }

    private async Task CheckForUpdateOnStartupAsync()
    {
        var result = await updateLauncherService.CheckForUpdateAsync(CancellationToken.None);
        if (!result.IsUpdateAvailable)
            return;

        // On a successful launch, the window closes without the confirmation dialog; on failure,
        // launchMessage is shown to the user.
        if (updateLauncherService.TryLaunchUpdater(out var launchMessage))
        {
            isCloseConfirmed = true;
            Close();
            return;
        }

        // Without a XamlRoot, the launch failure is not shown.
        if (Content is not FrameworkElement root || root.XamlRoot is null)
            return;

        var failureDialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = "업데이트 실행 실패",
            Content = launchMessage,
            CloseButtonText = "확인"
        };

        await failureDialog.ShowAsync();
    }

    public void CloseForUpdate()
    {
        // Lets other code close the window without the confirmation dialog.
        isCloseConfirmed = true;
        Close();
    }

    public void ResizeWindow(int width, int height)
    {
        appWindow?.Resize(new Windows.Graphics.SizeInt32(width, height));
    }
}
