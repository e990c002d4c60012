/*
 * Partial MainView code for choosing an export folder, accepting dropped files and showing simple
 * modal notices. ChooseExportFolderAsync ties a folder picker to this window through its native
 * handle and returns the chosen path, or null on cancel or error. Root_Drop collects the paths of
 * dropped storage items and hands them to LoadPathsWithSplashAsync. Each dialog is a ContentDialog
 * hosted on Root.XamlRoot and awaited until the user closes it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoStudio.Models;
using PhotoStudio.Services;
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
            // The picker needs a WindowId derived from the native window handle so it opens owned
            // by this window.
            var windowHandle = GetWindowHandle();
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(windowHandle);
            // SettingsIdentifier lets the picker keep its remembered state separately for export
            // folder choices.
            var picker = new Microsoft.Windows.Storage.Pickers.FolderPicker(windowId)
            {
                SuggestedStartLocation = Microsoft.Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
                CommitButtonText = L("이 폴더 선택", "Select this folder"),
                Title = L("내보낼 폴더를 선택하세요.", "Select a folder to export to."),
                SettingsIdentifier = "PhotoStudioExportFolder"
            };

            var folderResult = await picker.PickSingleFolderAsync();
            // A cancelled pick gives a null result, so the caller gets null for both cancel and
            // failure.
            return folderResult?.Path;
        }
        catch
        {
            // Any picker exception is reported only through the status bar, and the method then
            // returns null as if the user had cancelled.
            viewModel.StatusMessage = L("내보낼 폴더를 선택할 수 없습니다.", "Could not select an export folder.");
            return null;
        }
    }

    private async void Root_Drop(object sender, DragEventArgs e)
    {
        // Drags that carry no files or folders, such as plain text, are ignored.
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
            return;

        var items = await e.DataView.GetStorageItemsAsync();
        // Items without a file system path, such as virtual items, have a blank Path and are
        // dropped. For example, two files plus one virtual item give a list of two paths.
        var paths = items
            .Select(item => item.Path)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToList();

        await LoadPathsWithSplashAsync(paths);
    }

    private async Task ShowMessageAsync(string title, string message)
    {
        // The dialog must get the page's XamlRoot, or ShowAsync fails in a desktop app. Only one
        // ContentDialog can be open at a time.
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
        // The status text is set first, so the notice stays visible after the dialog closes.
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
        // The launch result is not checked, so a failed launch shows nothing.
        await Windows.System.Launcher.LaunchUriAsync(new Uri("https://support.example/place/studio"));
    }


    /// <summary>
    /// Reset is one of the kinds, alongside the individual adjustment values.
    /// </summary>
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
        Colorize,
        Reset
    }

}
