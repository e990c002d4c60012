/*
 * Handlers for the update check, for clearing the loaded photo list and for opening an external
 * link. The update check asks the updater service for a result and shows one of two dialogs. If
 * the user accepts an available update and the service starts the updater, the main window is
 * closed. Clearing the list asks for confirmation, then stops thumbnail loading and resets the
 * preview before and after the view model drops its photos.
 */
using MetadataExtractor;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoStudio.Models;
using PhotoStudio.Services;
using PhotoStudio.ViewModels;
using SixLabors.Fonts;
using SixLabors.ImageSharp.PixelFormats;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;

namespace PhotoStudio.Views;

public sealed partial class MainView : Page
{
    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Passes CancellationToken.None, so nothing in this handler can cancel the check once it
        // has started.
        var result = await updateLauncherService.CheckForUpdateAsync(CancellationToken.None);
        if (!result.IsUpdateAvailable)
        {
            var emptyDialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = L("업데이트 확인", "Check for updates"),
                Content = string.IsNullOrWhiteSpace(result.Message)
                    ? L("현재 최신 버전입니다.\n현재 버전: " + result.CurrentVersion, "You are up to date.\nCurrent version: " + result.CurrentVersion)
                    : result.Message + "\n" + L("현재 버전: " + result.CurrentVersion, "Current version: " + result.CurrentVersion),
                CloseButtonText = L("확인", "OK"),
            };
            await emptyDialog.ShowAsync();
            return;
        }

        // The release notes section is added only when the service returned non-blank notes.
        var content = string.IsNullOrWhiteSpace(result.ReleaseNotes)
            ? L("현재 버전: " + result.CurrentVersion + "\n최신 버전: " + result.LatestVersion, "Current version: " + result.CurrentVersion + "\nLatest version: " + result.LatestVersion)
            : L(
                $"현재 버전: {result.CurrentVersion}\n최신 버전: {result.LatestVersion}\n\n변경 이력\n{result.ReleaseNotes}",
                $"Current version: {result.CurrentVersion}\nLatest version: {result.LatestVersion}\n\nRelease notes\n{result.ReleaseNotes}");

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = L("업데이트 가능", "Update available"),
            Content = content,
            PrimaryButtonText = L("업데이트", "Update"),
            CloseButtonText = L("취소", "Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };

        var dialogResult = await dialog.ShowAsync();
        if (dialogResult != ContentDialogResult.Primary)
        {
            return;
        }

        // The same out message serves both outcomes. On success it becomes the status text; on
        // failure it is the error dialog's body.
        if (updateLauncherService.TryLaunchUpdater(out var message))
        {
            // The window is closed only when Application.Current is the App and its MainWindow is
            // a MainWindow. Otherwise the app stays open with the status set.
            viewModel.StatusMessage = message;
            (((App)Application.Current).MainWindow as MainWindow)?.CloseForUpdate();
        }
        else
        {
            var errorDialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = L("업데이트 실행 실패", "Could not start update"),
                Content = message,
                CloseButtonText = L("확인", "OK"),
            };
            await errorDialog.ShowAsync();
        }
    }

    private async void ResetLoadedFiles_Click(object sender, RoutedEventArgs e)
    {
        if (!viewModel.HasLoadedPhotos)
        {
            viewModel.StatusMessage = L("초기화할 사진이 없습니다.", "There are no photos to clear.");
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = L("불러온 파일 초기화", "Clear loaded files"),
            Content = L("현재 불러온 파일 목록을 모두 초기화할까요?", "Clear all currently loaded files?"),
            PrimaryButtonText = L("예", "Yes"),
            CloseButtonText = L("아니오", "No"),
            DefaultButton = ContentDialogButton.Close,
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        // Pending thumbnail loads are cancelled before the list is cleared. The null-conditional
        // handles the case where no load was ever started.
        thumbnailLoadCancellation?.Cancel();
        // The context photo is dropped so nothing keeps a photo that is no longer in the list.
        contextPhoto = null;
        var removedCount = viewModel.ClearLoadedPhotos();
        InvalidatePreviewCache();
        PreviewImage.Source = null;
        // The pan offset is reset only when the view model reports it actually removed photos.
        if (removedCount > 0)
        {
            PreviewTransform.TranslateX = 0;
            PreviewTransform.TranslateY = 0;
        }
    }

    private async void OpenKakao_Click(object sender, RoutedEventArgs e)
    {
        // Passes a fixed URI to the system launcher, which opens it with the default handler for
        // its scheme.
        await Windows.System.Launcher.LaunchUriAsync(new Uri("https://chat.example/me/sample-user"));
    }
}
