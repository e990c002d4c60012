/*
 * Code-behind for the main page: it binds the main view model to the UI, restores the saved
 * interface language and handles the account menu actions. The constructor loads XAML first, then
 * sets the language and data context, subscribes to change notifications from the view model, its
 * edit state and its frame options, applies localized text and selects Exposure as the first
 * adjustment. Logout and account deletion disable their menu items while they run and show any
 * failure in a dialog. They raise LogoutRequested or AccountDeleted only when no exception is
 * thrown.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using MetadataExtractor;
using ImageSharpIO = SixLabors.ImageSharp;
using ImageSharpPixelFormats = SixLabors.ImageSharp.PixelFormats;
using PhotoStudio.Models;
using PhotoStudio.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.UI;

#nullable disable

namespace PhotoStudio.Views;

public sealed partial class MainView : Page
{
    private readonly PhotoStudio.ViewModels.MainViewModel viewModel = new();
    private readonly PhotoStudio.Services.GoogleOAuthService googleOAuthService = new();
    private readonly FolioAuthClient folioAuthClient = new();
    private readonly UpdateLauncherService updateLauncherService = new();
    private readonly MenuFlyout photoCardMenu = new();
    private readonly MenuFlyout photoGridMenu = new();
    private readonly MenuFlyoutItem hideContextItem = new();
    private readonly MenuFlyoutItem unhideContextItem = new();
    private readonly object previewSourceLock = new();
    /// <summary>
    /// A semaphore with a single slot, so only one holder can be inside the preview render section
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim previewRenderGate = new(1, 1);
    private const int PreviewMaxDimension = 1_400;
    private const int PreviewRenderDelayMilliseconds = 40;
    private const string SuppressedNoticeIdSettingKey = "SuppressedNoticeId";
    private const string UiLanguageSettingKey = "UiLanguage";
    private const string AdjustmentPresetsFileName = "AdjustmentPresets.json";
    private readonly Dictionary<ToggleButton, AdjustmentKind> adjustmentButtons = new();
    /// <summary>
    /// Static, so the value lasts across MainView instances for the whole process;
    /// ResetForAccountChange clears it.
    /// </summary>
    private static bool hasShownServerNoticeThisRun;
    private bool isDraggingPreview;
    private PhotoItem contextPhoto;
    private bool isResizingPanels;
    private bool isSyncingResizeFields;
    private bool isSyncingFilterComboBox;
    private bool isSyncingAdjustmentSlider;
    private bool isSyncingAdjustmentNumberBox;
    private bool isViewInitialized;
    private AdjustmentKind activeAdjustmentKind;
    private int previewRenderVersion;
    private bool previewRenderPending;
    private double panelResizeStartX;
    private double panelResizeStartLeftWidth;
    private double panelResizeStartRightWidth;
    private Point lastPreviewPoint;
    private CancellationTokenSource previewRenderCancellation;
    private CancellationTokenSource thumbnailLoadCancellation;
    /// <summary>
    /// Read by the logout handler's finally block so that logout does not re-enable its own menu
    /// item while a deletion is running.
    /// </summary>
    private bool isDeletingAccount;
    private ImageSharpIO.Image<ImageSharpPixelFormats.Rgba32> previewSourceImage;
    private string previewSourcePath;
    private DateTime previewSourceWriteTimeUtc;

    public event EventHandler LogoutRequested;

    public event EventHandler AccountDeleted;

    public MainView()
    {
        this.InitializeComponent();
        isViewInitialized = true;
        // The language is set before ApplyLanguage below, so the initial text appears in the saved
        // language.
        PhotoStudio.Services.UiLanguageService.Current = LoadUiLanguage();
        Root.DataContext = viewModel;
        Root.RequestedTheme = ElementTheme.Dark;
        // The recent files menu is rebuilt on every change to the collection, including adds,
        // removes and clears.
        viewModel.RecentFiles.CollectionChanged += (_, _) => RefreshRecentFilesMenu();
        viewModel.PropertyChanged += ViewModel_PropertyChanged;
        viewModel.EditState.PropertyChanged += EditState_PropertyChanged;
        viewModel.FrameOptions.PropertyChanged += FrameOptions_PropertyChanged;
        ApplyLanguage();
        SelectAdjustment(AdjustmentKind.Exposure);
        Unloaded += MainView_Unloaded;
    }

    public void ResetForAccountChange()
    {
        // Pending preview and thumbnail work is cancelled before the loaded photos are cleared.
        previewRenderCancellation?.Cancel();
        thumbnailLoadCancellation?.Cancel();
        contextPhoto = null;
        viewModel.ClearLoadedPhotos();
        viewModel.StatusMessage = string.Empty;
        InvalidatePreviewCache();
        PreviewImage.Source = null;
        PreviewTransform.TranslateX = 0;
        PreviewTransform.TranslateY = 0;
        // Clearing this static flag lets the next account be shown the server notice again.
        hasShownServerNoticeThisRun = false;
    }

    private static UiLanguage LoadUiLanguage()
    {
        // If the setting is missing or does not parse as a UiLanguage, Korean is used.
        return Enum.TryParse(ReadLocalSetting(UiLanguageSettingKey), out UiLanguage language)
            ? language
            : UiLanguage.Korean;
    }

    private void LanguageMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The item's Tag must hold a UiLanguage name; items with no string tag or an unknown name
        // are ignored.
        if (sender is not MenuFlyoutItem { Tag: string tag } || !Enum.TryParse(tag, out UiLanguage language))
        {
            return;
        }

        PhotoStudio.Services.UiLanguageService.Current = language;
        // Saved under the same key that LoadUiLanguage reads, so the choice is restored the next
        // time the view is constructed.
        WriteLocalSetting(UiLanguageSettingKey, language.ToString());
        ApplyLanguage();
        viewModel.RefreshLocalizedText();
        viewModel.StatusMessage = L("언어를 변경했습니다.", "Language changed.");
    }

    private async void LogoutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole logout so the user cannot start it again by clicking repeatedly.
        LogoutMenuItem.IsEnabled = false;
        try
        {
            await LogoutAsync();
            // Raised only when LogoutAsync completes without throwing; a failure goes to the catch
            // block and shows a dialog instead.
            LogoutRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            await ShowAccountMessageAsync(L("로그아웃", "Logout"), exception.Message);
        }
        finally
        {
            // Stays disabled if an account deletion started while the logout was running.
            LogoutMenuItem.IsEnabled = !isDeletingAccount;
        }
    }

    private async void DeleteAccountMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            CloseButtonText = L("취소", "Cancel"),
            DefaultButton = ContentDialogButton.Close,
            PrimaryButtonStyle = (Style)Application.Current.Resources["DangerButtonStyle"],
            PrimaryButtonText = L("계정 탈퇴", "Delete account"),
            Title = L("계정을 탈퇴할까요?", "Delete account?"),
            XamlRoot = XamlRoot
        };

        // The name shown in the confirmation is taken from the account menu's current text.
        string profileName = AccountMenu.Text;
        dialog.Content = new TextBlock
        {
            Text = string.Format(
                viewModel.Ui.TextFormat(L("'{0}' 계정과 보관 중인 계정정보를 삭제합니다.\n탈퇴 후 같은 계정으로 다시 로그인할 수 있습니다.", "This will delete account '{0}' and its stored account information.\nAfter deletion, you can log in with the same account again.")),
                profileName),
            TextWrapping = TextWrapping.Wrap
        };

        // Only the primary (delete) button continues; Cancel or dismissing the dialog returns
        // without changes.
        ContentDialogResult confirmation = await dialog.ShowAsync();
        if (confirmation != ContentDialogResult.Primary)
        {
            return;
        }

        // The flag is set before the items are disabled, so a logout that finishes during the
        // deletion leaves its item disabled.
        isDeletingAccount = true;
        DeleteAccountMenuItem.IsEnabled = false;
        LogoutMenuItem.IsEnabled = false;
        try
        {
            // A valid access token is obtained first, then the server account is deleted, then the
            // local session. If the server call throws, the local session is left as it was and
            // the error is shown.
            AppAccount account = await EnsureAccessTokenAsync();
            await folioAuthClient.DeleteAccountAsync(account.AccessToken);
            await folioAuthClient.DeleteLocalSessionAsync();
            AccountDeleted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            await ShowAccountMessageAsync(L("계정 탈퇴", "Delete account"), exception.Message);
        }
        finally
        {
            // Both items are re-enabled whether the deletion succeeded or failed.
            isDeletingAccount = false;
            DeleteAccountMenuItem.IsEnabled = true;
            LogoutMenuItem.IsEnabled = true;
        }
    }

    private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The window is closed only if the application's main window is a MainWindow; otherwise
        // the click does nothing.
        if (((App)Microsoft.UI.Xaml.Application.Current).MainWindow is MainWindow mainWindow)
        {
            mainWindow.Close();
        }
    }

    /// <summary>
    /// Shows a modal message with a single OK button and waits until the user closes it.
    /// </summary>
    private async Task ShowAccountMessageAsync(string title, string message)
    {
        ContentDialog dialog = new()
        {
            CloseButtonText = L("확인", "OK"),
            DefaultButton = ContentDialogButton.Close,
            Title = title,
            Content = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap
            },
            XamlRoot = XamlRoot
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Returns either the Korean or the English text, chosen by the current interface language.
    /// </summary>
    private static string L(string korean, string english)
    {
        return PhotoStudio.Services.UiLanguageService.Get(korean, english);
    }
}
