using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoStudio.Models;
using PhotoStudio.Services;
using PhotoStudio.Services.Rendering;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace PhotoStudio.Views;

/// <summary>
/// Helpers the other pieces call: the account session, the notice dialog's brushes and attached
/// image, dialog text, and the batch-adjust dialog's settings and preset list.
/// </summary>
public sealed partial class MainView : Page
{
    /// <summary>
    /// The batch-adjust dialog's adjustments, one per adjustment button, named in the current
    /// language. Each reads and writes the selected photo's edit state, so the dialog previews on
    /// that photo.
    /// </summary>
    private Dictionary<AdjustmentKind, AdjustmentSetting> _adjustmentSettingsByKind =>
        AdjustmentDefinitions.ToDictionary(
            definition => definition.Kind,
            definition =>
            {
                var range = GetAdjustmentRange(definition.Kind);
                return new AdjustmentSetting(
                    GetAdjustmentTitle(definition.Kind),
                    range.Minimum,
                    range.Maximum,
                    range.Step,
                    () => GetAdjustmentValue(definition.Kind),
                    value => ApplyAdjustmentValue(viewModel.EditState, definition.Kind, value));
            });

    /// <summary>
    /// A fresh ID token: the user signs in with Google again (the one saved at login expires).
    /// </summary>
    private async Task<AppAccount> EnsureAccessTokenAsync()
    {
        var tokens = await googleOAuthService.SignInAsync(CancellationToken.None)
            ?? throw new OperationCanceledException(L("로그인이 취소되었습니다.", "Sign-in was canceled."));
        return new AppAccount(tokens.IdToken);
    }

    private Task LogoutAsync()
    {
        return folioAuthClient.DeleteLocalSessionAsync();
    }

    private static Brush GetBrush(string key)
    {
        return (Brush)Application.Current.Resources[key];
    }

    private static TextBlock Message(string text)
    {
        return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
    }

    /// <summary>
    /// The attachment is Base64-encoded image bytes; blank or undecodable data gives no image. A
    /// decode width, when given, limits the decoded size.
    /// </summary>
    private static bool TryCreateNoticeImage(string? attachmentData, int? decodePixelWidth, out Image? image)
    {
        image = null;
        if (string.IsNullOrWhiteSpace(attachmentData))
        {
            return false;
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(attachmentData);
        }
        catch (FormatException)
        {
            return false;
        }

        var bitmap = new BitmapImage();
        if (decodePixelWidth is int width)
        {
            bitmap.DecodePixelWidth = width;
        }

        bitmap.SetSource(new MemoryStream(bytes, writable: false).AsRandomAccessStream());
        image = new Image { Source = bitmap, Stretch = Stretch.Uniform };
        return true;
    }

    private UIElement WrapImageWithSaveButton(Image image, Func<Task> save)
    {
        var saveButton = new Button
        {
            Content = L("이미지 저장", "Save image"),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        saveButton.Click += async (_, _) => await save();
        return new StackPanel { Spacing = 8, Children = { image, saveButton } };
    }

    /// <summary>
    /// Saves the notice's attached image where the user picks, with the extension of its format.
    /// </summary>
    private async Task SaveNoticeImageAsync(NoticeResponse notice)
    {
        if (string.IsNullOrWhiteSpace(notice.AttachmentData))
        {
            return;
        }

        try
        {
            var bytes = Convert.FromBase64String(notice.AttachmentData);
            var extension = SixLabors.ImageSharp.Image.DetectFormat(bytes)?.FileExtensions.FirstOrDefault() ?? "png";
            var picker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.PicturesLibrary,
                SuggestedFileName = $"notice-{notice.Id}"
            };
            picker.FileTypeChoices.Add(extension.ToUpperInvariant(), new List<string> { "." + extension });
            InitializeWithWindow.Initialize(picker, GetWindowHandle());
            var file = await picker.PickSaveFileAsync();
            if (file is null)
            {
                return;
            }

            await File.WriteAllBytesAsync(file.Path, bytes);
            viewModel.StatusMessage = L($"이미지를 저장했습니다: {file.Name}", $"Image saved: {file.Name}");
        }
        catch (Exception exception)
        {
            viewModel.StatusMessage = L($"이미지를 저장하지 못했습니다: {exception.Message}", $"Could not save the image: {exception.Message}");
        }
    }

    /// <summary>
    /// A preset passed in is a new save: it replaces a stored one of the same name (ignoring case)
    /// and the list is written to disk; the default preset is never stored. The box then lists the
    /// default preset and the stored ones, with the passed preset selected.
    /// </summary>
    private static void RefreshAdjustmentPresetBox(ComboBox presetBox, List<AdjustmentPreset> presets, AdjustmentPreset? selectedPreset, Action<bool> setRefreshing)
    {
        if (selectedPreset is not null && !IsDefaultAdjustmentPresetName(selectedPreset.Name))
        {
            presets.RemoveAll(preset => string.Equals(preset.Name, selectedPreset.Name, StringComparison.CurrentCultureIgnoreCase));
            presets.Add(selectedPreset);
            presets.Sort((left, right) => StringComparer.CurrentCultureIgnoreCase.Compare(left.Name, right.Name));
            SaveAdjustmentPresets(presets);
        }

        setRefreshing(true);
        try
        {
            presetBox.Items.Clear();
            presetBox.Items.Add(CreateDefaultAdjustmentPreset());
            foreach (var preset in presets)
            {
                presetBox.Items.Add(preset);
            }

            presetBox.SelectedItem = selectedPreset;
        }
        finally
        {
            setRefreshing(false);
        }
    }

    private static void RefreshAdjustmentDialogValueBox(NumberBox valueBox, bool isSyncing, double value)
    {
        if (!isSyncing)
        {
            valueBox.Value = value;
        }
    }

    /// <summary>
    /// An empty box (NaN) is refused; other values are clamped to the setting's range and rounded.
    /// </summary>
    private static bool TrySetSelectedAdjustmentValueFromBox(AdjustmentSetting setting, NumberBox valueBox)
    {
        if (double.IsNaN(valueBox.Value))
        {
            return false;
        }

        setting.SetValue((int)Math.Round(Math.Clamp(valueBox.Value, setting.Minimum, setting.Maximum)));
        return true;
    }

    /// <summary>
    /// The setting has already written the selected photo's edit state; this renders it at once.
    /// </summary>
    private void UpdatePreviewWithSelectedAdjustment(AdjustmentSetting setting)
    {
        QueuePreviewRender(0);
    }

    /// <summary>
    /// The preset becomes the batch values and is shown on the selected photo, where the dialog's
    /// settings read it.
    /// </summary>
    private void SetBatchAdjustments(EditState batchAdjustments, AdjustmentPreset preset)
    {
        ApplyAdjustmentPreset(preset, batchAdjustments);
        CopyAdjustmentValues(batchAdjustments, viewModel.EditState);
    }
}
