/*
 * Handles the main page's menu actions: a creator dialog, account deletion confirmed by signing in
 * again, sign-out confirmation, adding photos through a file picker, and permanent deletion from
 * disk. It also fills in thumbnails from a shared queue in the background. Every dialog attaches
 * to Root.XamlRoot. Account deletion and sign-out only raise AccountDeleted or LogoutRequested and
 * leave the follow-up to whoever handles those events. The thumbnail queue is drained with
 * TryDequeue, so each photo is taken exactly once even if several loops share the queue.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using MetadataExtractor;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoStudio.Models;
using PhotoStudio.Services;
using PhotoStudio.ViewModels;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;
using WinRTColor = Windows.UI.Color;

namespace PhotoStudio.Views;

public sealed partial class MainView : Page
{
    /// <summary>
    /// Shows the creator card. Choosing the primary button opens an external contact page, and
    /// closing the dialog does nothing.
    /// </summary>
    private async void AboutCreatorMenu_Click(object? _, RoutedEventArgs __)
    {
        // A corner radius of 66, half the 132 width and height, turns the border into a circle
        // around the avatar image.
        var creatorAvatar = new Border { Width = 132, Height = 132, CornerRadius = new CornerRadius(66), Background = new ImageBrush { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill, ImageSource = new BitmapImage(new Uri("ms-appx:///Assets/Creator.png")) } };
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = L("만든 사람", "Creator"),
            Content = new StackPanel
            {
                Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    creatorAvatar,
                    new TextBlock { Text = "홍길동", FontSize = 22, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = "국민은행 000-00-0000-000 홍길동", TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center }
                }
            },
            PrimaryButtonText = L("문의하기", "Contact"),
            CloseButtonText = L("닫기", "Close"),
            DefaultButton = ContentDialogButton.Primary
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri("https://contact.example/creator"));
        }
    }

    private async void DeleteAccountAsync()
    {
        // Stops a second deletion from starting while an earlier one is still awaiting sign-in or
        // the server.
        if (isDeletingAccount)
        {
            return;
        }

        var confirmation = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = L("회원 탈퇴", "Delete account"),
            Content = L("회원 탈퇴를 진행하면 현재 Google 계정으로 PhotoStudio에 다시 로그인할 수 없습니다.\n\n탈퇴 확인을 위해 Google 로그인을 한 번 더 진행합니다.", "If you delete your account, this Google account will no longer be able to sign in to PhotoStudio.\n\nYou will be asked to sign in with Google again to confirm account deletion."),
            PrimaryButtonText = L("탈퇴", "Delete account"),
            CloseButtonText = L("취소", "Cancel"),
            DefaultButton = ContentDialogButton.Close
        };

        // Close is the default button, so pressing Enter or dismissing the dialog cancels without
        // deleting anything.
        if (await confirmation.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Sign-out is disabled along with deletion, so the user can't sign out while a deletion is
        // in progress.
        isDeletingAccount = true;
        DeleteAccountMenuItem.IsEnabled = false;
        LogoutMenuItem.IsEnabled = false;
        viewModel.StatusMessage = L("탈퇴 확인을 위해 Google 로그인 창을 여는 중입니다.", "Opening Google sign-in to confirm account deletion.");

        try
        {
            var tokens = await googleOAuthService.SignInAsync(CancellationToken.None);
            // Null tokens mean the sign-in was abandoned. The finally block still clears the flag
            // and re-enables both menu items.
            if (tokens is null)
            {
                viewModel.StatusMessage = L("회원 탈퇴가 취소되었습니다.", "Account deletion was canceled.");
                return;
            }

            viewModel.StatusMessage = L("회원 탈퇴를 처리하는 중입니다.", "Deleting account.");
            // Deletion uses the ID token from this fresh sign-in, not from the earlier session.
            var result = await folioAuthClient.DeleteAccountAsync(tokens.IdToken, CancellationToken.None);
            if (!result.Success)
            {
                await ShowAccountMessageAsync(L("회원 탈퇴 실패", "Account deletion failed"), result.Message);
                viewModel.StatusMessage = result.Message;
                return;
            }

            await ShowAccountMessageAsync(L("회원 탈퇴 완료", "Account deleted"), result.Message);
            // The event is raised only after the server reports success and the user has closed
            // the confirmation message.
            AccountDeleted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Any exception from sign-in or the server call ends here, so it is shown to the user
            // instead of escaping this async void method.
            await ShowAccountMessageAsync(L("회원 탈퇴 실패", "Account deletion failed"), ex.Message);
            viewModel.StatusMessage = ex.Message;
        }
        finally
        {
            // This runs on every exit path, including the early returns after a canceled sign-in
            // or a failed result.
            isDeletingAccount = false;
            DeleteAccountMenuItem.IsEnabled = true;
            LogoutMenuItem.IsEnabled = true;
        }
    }

    private async void LogoutMenu_Click(object? _, RoutedEventArgs __)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = L("로그아웃", "Sign out"),
            Content = L("현재 계정에서 로그아웃하시겠습니까?", "Do you want to sign out of the current account?"),
            PrimaryButtonText = L("로그아웃", "Sign out"),
            CloseButtonText = L("취소", "Cancel"),
            DefaultButton = ContentDialogButton.Close
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            LogoutRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private async void AddPhotosAsync()
    {
        var picker = new FileOpenPicker
        {
            ViewMode = PickerViewMode.Thumbnail,
            SuggestedStartLocation = PickerLocationId.PicturesLibrary
        };

        // The picker only offers the file types that PhotoImageLoader declares it supports.
        foreach (var extension in PhotoImageLoader.SupportedFileExtensions)
        {
            picker.FileTypeFilter.Add(extension);
        }

        // A desktop WinUI picker must be tied to the window handle before it is shown.
        InitializeWithWindow.Initialize(picker, GetWindowHandle());
        var files = await picker.PickMultipleFilesAsync();
        // If the picker is canceled it returns an empty list, so an empty path sequence is passed
        // on.
        await LoadPathsWithSplashAsync(files.Select(file => file.Path));
    }

    private async Task DeleteSelectedPermanentlyAsync(IReadOnlyCollection<PhotoItem> items)
    {
        // An empty selection returns at once, with no dialog.
        if (items.Count == 0)
        {
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = L("파일 완전 삭제", "Delete files permanently"),
            Content = L($"{items.Count}개 이미지 파일을 디스크에서 삭제합니다. 이 작업은 되돌릴 수 없습니다.", $"{items.Count} image files will be deleted from disk. This cannot be undone."),
            PrimaryButtonText = L("완전 삭제", "Delete permanently"),
            CloseButtonText = L("취소", "Cancel"),
            DefaultButton = ContentDialogButton.Close
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // The loop runs over a snapshot copy of the items. A path that no longer exists is still
        // removed from the view model.
        foreach (var item in items.ToArray())
        {
            if (File.Exists(item.Path))
            {
                File.Delete(item.Path);
            }

            viewModel.RemovePhoto(item);
        }
    }

    private static async Task PopulateThumbnailsAsync(ConcurrentQueue<PhotoItem> queue, CancellationToken cancellationToken)
    {
        while (queue.TryDequeue(out var photo))
        {
            // Cancellation is checked before each photo, and the OperationCanceledException goes
            // out to the caller, leaving the rest of the queue undrained.
            cancellationToken.ThrowIfCancellationRequested();
            if (!File.Exists(photo.Path))
            {
                continue;
            }

            try
            {
                // Decoding runs on the thread pool. The stream and BitmapImage work after the
                // await resumes on the caller's context.
                var bytes = await Task.Run(() => PhotoImageLoader.LoadThumbnailBytesForHost(photo.Path), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                using var stream = new InMemoryRandomAccessStream();
                await stream.WriteAsync(bytes.AsBuffer());
                // The stream is rewound to 0 after writing, so SetSourceAsync reads the image from
                // its first byte.
                stream.Seek(0);
                var image = new BitmapImage();
                await image.SetSourceAsync(stream);
                // If cancellation arrives while the image is being decoded, the photo keeps its
                // old thumbnail.
                if (!cancellationToken.IsCancellationRequested)
                {
                    photo.Thumbnail = image;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Other failures skip only this photo, leaving its thumbnail unchanged. The filter
                // lets cancellation keep propagating.
                continue;
            }
        }
    }
}
