/*
 * Handlers for two batch actions on the photos the user has checked: applying a frame and
 * resizing. Each one stops with a notice when nothing is checked. Otherwise it builds a
 * ContentDialog at run time, seeded from the view model's current frame or resize settings. Only
 * the primary button passes the user's choice on to the view model, which does the work on every
 * checked photo.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoStudio.Models;
using PhotoStudio.ViewModels;

namespace PhotoStudio.Views;

public sealed partial class MainView : Page
{
    /// <summary>
    /// async void because it is a UI event handler. Any exception after an await reaches the
    /// dispatcher rather than a caller.
    /// </summary>
    private async void ApplyCheckedFrame_Click(object sender, RoutedEventArgs e)
    {
        // Returns before building the dialog, so an empty selection never shows a picker that
        // would do nothing.
        if (viewModel.CheckedPhotos.Count == 0)
        {
            await ShowNoCheckedPhotosAsync();
            return;
        }

        // A new ComboBox is built on each click. The code below reads the chosen FrameKind back
        // from each item's Tag.
        var frameKindComboBox = new ComboBox
        {
            Header = L("프레임 종류", "Frame type"),
            MinWidth = 260,
        };
        AddFrameKindItem(frameKindComboBox, GetLocalizedFrameKindName(FrameKind.None), FrameKind.None);
        AddFrameKindItem(frameKindComboBox, GetLocalizedFrameKindName(FrameKind.CameraMetadata), FrameKind.CameraMetadata);
        AddFrameKindItem(frameKindComboBox, GetLocalizedFrameKindName(FrameKind.SoftPrintWarm), FrameKind.SoftPrintWarm);
        AddFrameKindItem(frameKindComboBox, GetLocalizedFrameKindName(FrameKind.SoftPrintCool), FrameKind.SoftPrintCool);
        AddFrameKindItem(frameKindComboBox, GetLocalizedFrameKindName(FrameKind.SoftPrintGreen), FrameKind.SoftPrintGreen);
        // Preselects the item whose tag equals the current frame kind. For example, SoftPrintCool
        // gives index 3. If no item matches, FirstOrDefault yields null and the fallback index 1
        // picks the second item added, CameraMetadata.
        frameKindComboBox.SelectedIndex = Math.Max(
            0,
            frameKindComboBox.Items.OfType<ComboBoxItem>()
                .Select((item, index) => new { item, index })
                .FirstOrDefault(entry => entry.item.Tag is FrameKind kind && kind == viewModel.FrameOptions.Kind)?.index ?? 1);

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = L("체크 항목 프레임 적용", "Apply frame to checked items"),
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        // The count is formatted with N0, so 1200 checked photos shows as "1,200"
                        // in an English culture.
                        Text = L($"체크된 사진 {viewModel.CheckedPhotos.Count:N0}개에 적용합니다.", $"Apply to {viewModel.CheckedPhotos.Count:N0} checked photos."),
                    },
                    frameKindComboBox,
                },
            },
            PrimaryButtonText = L("적용", "Apply"),
            CloseButtonText = L("취소", "Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };

        var result = await dialog.ShowAsync();
        // Cancel, closing the dialog, an empty selection or a tag that is not a FrameKind all end
        // the handler without changing anything.
        if (result != ContentDialogResult.Primary || frameKindComboBox.SelectedItem is not ComboBoxItem selectedItem || selectedItem.Tag is not FrameKind selectedKind)
        {
            return;
        }

        viewModel.ApplyCheckedFrame(selectedKind);
    }

    private async void ApplyCheckedResize_Click(object sender, RoutedEventArgs e)
    {
        if (viewModel.CheckedPhotos.Count == 0)
        {
            await ShowNoCheckedPhotosAsync();
            return;
        }

        // Both boxes start from the single-photo resize values in EditState, so the dialog opens
        // with the last used size.
        var widthBox = CreateDialogNumberBox(L("가로 px", "Width px"), viewModel.EditState.ResizeWidth);
        var heightBox = CreateDialogNumberBox(L("세로 px", "Height px"), viewModel.EditState.ResizeHeight);

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = L("체크 항목 리사이즈", "Resize checked items"),
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        Text = L($"체크된 사진 {viewModel.CheckedPhotos.Count:N0}개에 적용합니다. 0은 비율 유지로 자동 계산합니다.", $"Apply to {viewModel.CheckedPhotos.Count:N0} checked photos. A value of 0 is calculated from the aspect ratio."),
                    },
                    widthBox,
                    heightBox,
                },
            },
            PrimaryButtonText = L("적용", "Apply"),
            CloseButtonText = L("취소", "Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        // The resize is applied first, then a preview render is queued.
        viewModel.ApplyCheckedResize(GetWholeNumber(widthBox), GetWholeNumber(heightBox));
        QueuePreviewRender();
    }
}
