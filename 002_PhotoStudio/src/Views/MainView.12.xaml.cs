using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoStudio.Models;
using PhotoStudio.Services;
using PhotoStudio.Utils;
using System;
using System.Text.Json;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI;
using Windows.Graphics;
using WinRT.Interop;

namespace PhotoStudio.Views;

public sealed partial class MainView
{
    private async Task<string?> ChooseExportFolderAsync()
    {
        try
        {
            // The picker needs the owning window's id so the dialog is parented to this app
            // window.
            var window = GetWindowHandle();
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(window);
            var picker = new Microsoft.Windows.Storage.Pickers.FolderPicker(windowId)
            {
                SuggestedStartLocation = Microsoft.Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
                CommitButtonText = L("이 폴더 선택", "Select this folder"),
                Title = L("내보낼 폴더를 선택하세요.", "Select a folder to export to."),
                SettingsIdentifier = "PhotoStudioExportFolder"
            };

            var folderResult = await picker.PickSingleFolderAsync();
            // Null when the user cancels the picker.
            return folderResult?.Path;
        }
        catch
        {
            // Any picker failure is reported in the status bar and treated the same as a cancel.
            viewModel.StatusMessage = L("내보낼 폴더를 선택할 수 없습니다.", "Could not select an export folder.");
            return null;
        }
    }

    private async Task UpdatePreviewImageAsync(CancellationToken cancellationToken = default)
    {
        var photo = viewModel.SelectedPhoto;
        // With no selection or a file that no longer exists on disk, the preview is cleared rather
        // than left showing the previous photo.
        if (photo == null || !File.Exists(photo.Path))
        {
            PreviewImage.Source = null;
            return;
        }

        // Each call claims a new version; a render only updates the preview if no later call has
        // started, so a slow earlier render cannot overwrite a newer one.
        var renderVersion = ++previewRenderVersion;

        try
        {
            // Edit and frame settings are captured on the UI thread before the wait, so the
            // background render sees one consistent set even if sliders move meanwhile.
            var editState = CreateEditStateSnapshot();
            var frameOptions = CreateFrameOptionsSnapshot();

            // The gate lets only a limited number of renders run at once; waiting honours
            // cancellation, and a cancelled wait lands in the OperationCanceledException handler
            // without releasing.
            await previewRenderGate.WaitAsync(cancellationToken);
            byte[]? rendered;

            try
            {
                rendered = await Task.Run(() =>
                {
                    return ImageProcessor.RenderPreviewJpegBytesPhoto(
                        photo.Path,
                        photo.CreatedAt,
                        photo.ExifData,
                        Face.None,
                        frameOptions,
                        new MarkupOptions
                        {
                            Enabled = false
                        },
                        editState,
                        new WatermarkOptions(),
                        PreviewFrameWidth,
                        PreviewJpegQuality);
                }, cancellationToken);
            }
            finally
            {
                // Released in finally so a failed or cancelled render never leaves the gate held
                // and blocks every later preview.
                previewRenderGate.Release();
            }

            if (cancellationToken.IsCancellationRequested || rendered == null)
                return;

            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await stream.WriteAsync(rendered.AsBuffer());
            // The stream position is at the end after writing; rewinding to zero lets the bitmap
            // read from the start.
            stream.Seek(0);

            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream);

            // Checked again after decoding because another render or a cancellation may have
            // arrived during the awaits.
            if (!cancellationToken.IsCancellationRequested && renderVersion == previewRenderVersion)
                PreviewImage.Source = bitmap;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is expected when a newer preview supersedes this one, so the current
            // image is left as is.
            return;
        }
        catch
        {
            // On any render failure the thumbnail is shown instead, under the same staleness rule
            // as a successful render.
            if (!cancellationToken.IsCancellationRequested && renderVersion == previewRenderVersion)
                PreviewImage.Source = photo.Thumbnail;
        }
    }

    private async void Root_Drop(object sender, DragEventArgs e)
    {
        // Drops that carry no files or folders, such as text, are ignored.
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
            return;

        var items = await e.DataView.GetStorageItemsAsync();
        // Items without a file-system path, such as virtual items, come back blank and are dropped
        // here.
        var paths = items
            .Select(item => item.Path)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToList();

        await LoadPathsWithSplashAsync(paths);
    }

    private async Task ShowMessageAsync(string title, string message)
    {
        // Every dialog needs the XamlRoot of this view to know where it is shown.
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = title,
            Content = message,
            CloseButtonText = L("확인", "OK"),
            DefaultButton = ContentDialogButton.Close
        };

        await dialog.ShowAsync();
    }

    private async Task ShowMissingCheckedPhotosDialogAsync()
    {
        viewModel.StatusMessage = L("체크된 사진이 없습니다.", "There are no checked photos.");

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = L("체크된 사진이 없습니다.", "No checked photos"),
            Content = L("먼저 카드 오른쪽 위 체크박스로 작업할 사진을 선택해주세요.", "Select photos to work on using the checkboxes at the top-right of each card."),
            CloseButtonText = L("확인", "OK")
        };

        await dialog.ShowAsync();
    }

    private async Task ShowNoticeDialogAsync(NoticeResponse notice, bool showDismissOption = false)
    {
        CheckBox? dismissCheckBox = null;
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(new ScrollViewer
        {
            MaxHeight = 360,
            Content = new TextBlock
            {
                Text = notice.Content,
                TextWrapping = TextWrapping.Wrap
            }
        });

        // The dismiss option only appears for notices with a positive id, since that id is what
        // gets stored as suppressed.
        if (showDismissOption && notice.Id > 0)
        {
            dismissCheckBox = new CheckBox
            {
                Content = L("다음 공지사항이 등록될 때까지 다시 보지 않기", "Do not show again until the next notice")
            };
            content.Children.Add(dismissCheckBox);
        }

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = string.IsNullOrWhiteSpace(notice.Title) ? L("공지사항", "Notice") : notice.Title,
            Content = content,
            CloseButtonText = L("확인", "OK"),
            DefaultButton = ContentDialogButton.Close
        };

        await dialog.ShowAsync();

        // Suppression is saved only after the dialog closes and only if the box was ticked.
        if (dismissCheckBox?.IsChecked == true)
            SaveSuppressedNoticeId(notice.Id);
    }

    private async Task ShowEmptyNoticeDialogAsync()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = L("공지사항", "Notice"),
            Content = L("현재 표시할 공지사항이 없습니다.", "There are no notices to display."),
            CloseButtonText = L("확인", "OK"),
            DefaultButton = ContentDialogButton.Close
        };

        await dialog.ShowAsync();
    }

    private async void About_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = L("버전 정보", "Version information"),
            Content = L($"현재 버전: {UpdateLauncherService.GetCurrentVersion()}", $"Current version: {UpdateLauncherService.GetCurrentVersion()}"),
            CloseButtonText = L("닫기", "Close"),
            DefaultButton = ContentDialogButton.Close
        };

        await dialog.ShowAsync();
    }

    private async void Contact_Click(object sender, RoutedEventArgs e)
    {
        await Windows.System.Launcher.LaunchUriAsync(new Uri("https://support.example/place/studio"));
    }


    private enum AdjustmentKind
    {
        Exposure,
        Contrast,
        Highlights,
        Shadows,
        WhiteBalance,
        Saturation,
        Sharpness,
        Vignette,
        Temperature,
        Tint,
        Texture,
        Reset
    }

}
