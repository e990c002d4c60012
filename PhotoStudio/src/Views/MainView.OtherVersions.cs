// Kept out of the build (PhotoStudio.csproj, README "Stand-ins (stubs/) and files kept out of the build").
// Members of other versions of MainView that the program's version no longer calls and that need types
// this repository does not hold (FitMode, VersionDialog, BuildInfo, ImageProcessor, ...). Moved here
// verbatim from the pieces named below; the program's variants of these jobs are wired in MainView.xaml
// and in AddCheckedBatchMenuItems.
using PhotoStudio.Helpers;
using PhotoStudio.Core;
using PhotoStudio.Utils;

namespace PhotoStudio.Views;

public sealed partial class MainView : Page
{
    // From MainView.PresetsAndIcons.xaml.cs
    private async void ClearLoadedPhotos_Click(object sender, RoutedEventArgs e)
    {
        viewModel.ClearPhotoList();

        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = L("경고", "Warning"),
            Content = Message(L("'저장되지 않은 사진'을 제외한 모든 사진을 Gallery에서 제거하시겠습니까?\n\n저장되지 않은 사진은 Editor의 Saved 영역에 유지됩니다.", "Remove all photos from Gallery except for 'Unsaved Photos'?\n\nUnsaved photos remain in the Editor Saved area.")),
            PrimaryButtonText = L("저장", "Save"),
            SecondaryButtonText = L("제거", "Remove"),
            CloseButtonText = L("취소", "Cancel"),
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close
        };
        // Whichever button closes the dialog, CancelPhotoListClear runs next; only the primary
        // (Save) result goes on to save the unsaved group, while Remove and Cancel lead to no
        // further call in this handler.
        var result = await dialog.ShowAsync();
        viewModel.CancelPhotoListClear();
        if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
        {
            SaveUnsavedPhotosForContext(viewModel.UnsavedGroup);
        }
    }

    private async void BatchAdjustChecked_Click(object sender, RoutedEventArgs e)
    {
        // Each batch handler starts with this guard: with no checked photos it shows the notice
        // and returns before building any dialog.
        if (viewModel.CheckedPhotos.Count == 0)
        {
            await ShowNoCheckedPhotosAsync();
            return;
        }

        // Both sliders start from the selected photo's current edit state, brightness over
        // -100..100 and contrast over 0..2.
        var brightness = CreateDialogSlider(L("밝기", "Brightness"), -100, 100, viewModel.EditState.Brightness);
        var contrast = CreateDialogSlider(L("대비", "Contrast"), 0, 2, viewModel.EditState.Contrast);
        var panel = new StackPanel { Spacing = 12, Width = 300 };
        panel.Children.Add(brightness);
        panel.Children.Add(contrast);
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = L(
                $"선택된 사진 일괄 보정 ({viewModel.CheckedPhotos.Count}장)",
                $"Adjust Checked Photos ({viewModel.CheckedPhotos.Count})"),
            Content = panel,
            PrimaryButtonText = L("적용", "Apply"),
            CloseButtonText = L("취소", "Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };

        // HasWorkspace is read only after the dialog closes, so a workspace that goes away while
        // the dialog is open stops the apply even when Apply was pressed.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && HasWorkspace)
        {
            // Only brightness and contrast come from the dialog; the other five values are passed
            // through from the selected photo's edit state as they stand.
            viewModel.ApplyBatchAdjustments(
                brightness.Value,
                contrast.Value,
                viewModel.EditState.Highlights,
                viewModel.EditState.Shadows,
                viewModel.EditState.WhiteBalance,
                viewModel.EditState.Saturation,
                viewModel.EditState.Sharpness);
            // Queues a render of the selected photo's preview once the batch call has returned.
            QueuePreviewRender(0);
        }
    }

    private async void BatchFilterChecked_Click(object sender, RoutedEventArgs e)
    {
        if (viewModel.CheckedPhotos.Count == 0)
        {
            await ShowNoCheckedPhotosAsync();
            return;
        }

        // The combo starts on the current filter, and each item carries its PhotoFilter in Tag,
        // which the apply check below reads back.
        var combo = CreateFilterComboBox(viewModel.SelectedFilter);
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = L(
                $"선택된 사진 일괄 필터 ({viewModel.CheckedPhotos.Count}장)",
                $"Apply Filter to Checked Photos ({viewModel.CheckedPhotos.Count})"),
            Content = combo,
            PrimaryButtonText = L("적용", "Apply"),
            CloseButtonText = L("취소", "Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };

        // Every condition must hold: if no item is selected or its Tag is not a PhotoFilter, the
        // dialog closes without applying anything even after Apply.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && HasWorkspace && combo.SelectedItem is ComboBoxItem item && item.Tag is PhotoFilter filter)
        {
            viewModel.ApplyBatchFilter(filter);
            viewModel.SafeSelectedFilter = filter;
            QueuePreviewRender(0);
        }
    }

    private async void BatchFrameChecked_Click(object sender, RoutedEventArgs e)
    {
        if (viewModel.CheckedPhotos.Count == 0)
        {
            await ShowNoCheckedPhotosAsync();
            return;
        }

        var kindCombo = new ComboBox { Header = L("프레임 종류", "Frame Type"), MinWidth = 260 };
        AddFrameKindItem(kindCombo, L("없음", "None"), FrameKind.None);
        AddFrameKindItem(kindCombo, L("단색", "Solid"), FrameKind.Solid);
        AddFrameKindItem(kindCombo, L("그라데이션", "Gradient"), FrameKind.Gradient);
        // The kind items carry FrameKind values in Tag, and the box opens on the frame kind
        // currently chosen.
        SelectFrameKindComboBoxItem(kindCombo, viewModel.SelectedFrameKind);

        var panel = new StackPanel { Spacing = 12, Width = 300 };
        panel.Children.Add(kindCombo);
        panel.Children.Add(CreateDialogNumberBox(L("너비(px)", "Width (px)"), viewModel.FrameTop));
        panel.Children.Add(CreateDialogNumberBox(L("높이(px)", "Height (px)"), viewModel.FrameTop));
        // The color text is handed to ApplyBatchFrame as typed; the placeholder only shows the
        // expected form and is not a default value.
        var colorBox = new TextBox
        {
            Header = L("색상", "Color"),
            Text = viewModel.FrameColorHex,
            PlaceholderText = "#FFFFFF",
            Width = 260
        };
        panel.Children.Add(colorBox);
        var gradientCombo = new ComboBox { Header = L("그라데이션", "Gradient"), MinWidth = 260 };
        AddGradientItem(gradientCombo, L("그라데이션 없음", "No Gradient"), false);
        AddGradientItem(gradientCombo, L("가로 그라데이션", "Horizontal"), true);
        AddGradientItem(gradientCombo, L("세로 그라데이션", "Vertical"), true);
        AddGradientItem(gradientCombo, L("대각선 그라데이션", "Diagonal"), true);
        SelectGradientComboBoxItem(gradientCombo, viewModel.SelectedFrameGradientMode);
        panel.Children.Add(gradientCombo);

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = L(
                $"선택된 사진 일괄 프레임 ({viewModel.CheckedPhotos.Count}장)",
                $"Frame Checked Photos ({viewModel.CheckedPhotos.Count})"),
            Content = panel,
            PrimaryButtonText = L("적용", "Apply"),
            CloseButtonText = L("취소", "Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };

        // Apply needs a kind item whose Tag is a FrameKind and a gradient item whose Tag is a
        // string; if either pattern fails, nothing is changed.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && HasWorkspace && kindCombo.SelectedItem is ComboBoxItem kindItem && kindItem.Tag is FrameKind kind && gradientCombo.SelectedItem is ComboBoxItem gradientItem && gradientItem.Tag is string mode)
        {
            // The sizes are read by position: the first NumberBox in the panel is taken as width
            // and the last as height, so inserting another NumberBox into the panel would change
            // which boxes are read.
            viewModel.ApplyBatchFrame(kind, GetWholeNumber(panel.Children.OfType<NumberBox>().First()), GetWholeNumber(panel.Children.OfType<NumberBox>().Last()), colorBox.Text, mode);
            QueuePreviewRender(0);
        }
    }

    private async void BatchResizeChecked_Click(object sender, RoutedEventArgs e)
    {
        if (viewModel.CheckedPhotos.Count == 0)
        {
            await ShowNoCheckedPhotosAsync();
            return;
        }

        // The labels are localized once here and reused both by the mode buttons and by the
        // headers of the option inputs.
        var widthHeader = L("너비", "Width");
        var heightHeader = L("높이", "Height");
        var switchHeader = L("방식", "Method");
        var crop = L("중앙 자르기", "Center Crop");
        var fit = L("비율 유지(여백)", "Fit (Letterbox)");
        var stretch = L("늘리기", "Stretch");
        var primaryText = L("확인", "OK");
        var closeText = L("취소", "Cancel");
        var checkedCount = viewModel.CheckedPhotos.Count;
        // modeLabels, resizeModes and resizeOptions are parallel arrays: index i of each describes
        // the same mode, so they must keep the same length and order; for example index 3 is the
        // 'Smart (Fixed Count)' button, the "SmartCount" string and the columns/rows panel.
        var modeLabels = new[]
        {
            widthHeader,
            heightHeader,
            L("너비, 높이", "Width, Height"),
            L("스마트(칸 수 고정)", "Smart (Fixed Count)"),
            L("스마트(한 칸 크기 고정)", "Smart (Fixed Size)")
        };
        var resizeModes = new[] { "Width", "Height", "WidthHeight", "SmartCount", "SmartSize" };
        var resizeOptions = new UIElement[]
        {
            new NumberBox
            {
                // The single-dimension boxes accept whole pixel sizes from 1 to 12000, stepping by
                // 1, or by 100 for large changes.
                Header = widthHeader,
                MinWidth = 260,
                MaxWidth = 300,
                Minimum = 1,
                Maximum = 12000,
                SmallChange = 1,
                LargeChange = 100
            },
            new NumberBox
            {
                Header = heightHeader,
                MinWidth = 260,
                MaxWidth = 300,
                Minimum = 1,
                Maximum = 12000,
                SmallChange = 1,
                LargeChange = 100
            },
            new StackPanel
            {
                Spacing = 12,
                Width = 300,
                Children =
                {
                    new TextBox
                    {
                        // This pair is free text taking pixels or a percentage; the two texts are
                        // joined with a comma when the dialog applies.
                        Header = widthHeader,
                        PlaceholderText = L("픽셀 또는 +-00%", "Pixels or +-00%"),
                        Width = 260
                    },
                    new TextBox
                    {
                        Header = heightHeader,
                        PlaceholderText = L("픽셀 또는 +-00%", "Pixels or +-00%"),
                        Width = 260
                    }
                }
            },
            new StackPanel
            {
                Spacing = 12,
                Width = 300,
                Children =
                {
                    new TextBox
                    {
                        // The smart-count fields start from the edit state's stored columns and
                        // rows; the disabled Keep Ratio box below is always checked and is never
                        // read when applying.
                        Header = L("가로 칸 수", "Columns"),
                        Text = viewModel.EditState.SmartResizeColumns.ToString(),
                        PlaceholderText = "1",
                        Width = 260
                    },
                    new TextBox
                    {
                        Header = L("세로 칸 수", "Rows"),
                        Text = viewModel.EditState.SmartResizeRows.ToString(),
                        PlaceholderText = "1",
                        Width = 260
                    },
                    new CheckBox
                    {
                        Content = L("비율 유지", "Keep Ratio"),
                        IsChecked = true,
                        IsEnabled = false,
                        Width = 260
                    }
                }
            },
            new StackPanel
            {
                Spacing = 12,
                Width = 300,
                Children =
                {
                    new TextBox
                    {
                        // Math.Max keeps the shown cell size at least 1, so a stored width of 0
                        // appears as "1".
                        Header = L("칸 너비(px)", "Cell Width (px)"),
                        Text = Math.Max(1, viewModel.EditState.SmartResizeCellWidth).ToString(),
                        PlaceholderText = "600",
                        Width = 260
                    },
                    new TextBox
                    {
                        Header = L("칸 높이(px)", "Cell Height (px)"),
                        Text = Math.Max(1, viewModel.EditState.SmartResizeCellHeight).ToString(),
                        PlaceholderText = "600",
                        Width = 260
                    },
                    new CheckBox
                    {
                        Content = L("비율 유지", "Keep Ratio"),
                        IsChecked = true,
                        IsEnabled = false,
                        Width = 260
                    }
                }
            }
        };
        // The toggle handlers capture this array; it is fully filled by the end of the loop,
        // before any Checked or Unchecked event can fire.
        var modeButtons = new ToggleButton[resizeOptions.Length];

        for (var i = 0; i < resizeOptions.Length; i++)
        {
            // A per-iteration copy of i, so each handler captures its own index rather than the
            // shared loop variable's final value.
            var index = i;
            var toggle = new ToggleButton
            {
                MinWidth = 40,
                Height = 36,
                Padding = new Thickness(4, 3, 4, 3),
                Content = modeLabels[index],
                Tag = index,
                IsChecked = index == 0,
                CornerRadius = new CornerRadius(3)
            };
            // Overrides the theme's button radius resource for this toggle alone, alongside its
            // CornerRadius.
            toggle.Resources["ButtonBorderThemeRadius"] = new CornerRadius(3);
            // Checking one toggle unchecks all the others, so the toggles act as a single-choice
            // group.
            toggle.Checked += (_, _) =>
            {
                for (var j = 0; j < modeButtons.Length; j++)
                {
                    if (j != index)
                    {
                        modeButtons[j].IsChecked = false;
                    }
                }
            };
            // Unchecking the only checked toggle rechecks it, so one mode always stays selected;
            // when another toggle's Checked handler unchecks this one, that other toggle is
            // already checked and nothing is reverted.
            toggle.Unchecked += (_, _) =>
            {
                if (modeButtons.All(button => button.IsChecked != true))
                {
                    toggle.IsChecked = true;
                }
            };
            modeButtons[i] = toggle;

            // Focusing any input of a mode checks that mode's toggle, so typing into a box selects
            // its mode without a click.
            if (resizeOptions[index] is NumberBox numberBox)
            {
                numberBox.GotFocus += (_, _) => toggle.IsChecked = true;
            }
            else if (resizeOptions[index] is StackPanel panel)
            {
                foreach (var box in panel.Children.OfType<TextBox>())
                {
                    box.GotFocus += (_, _) => toggle.IsChecked = true;
                }
            }
        }

        var modePanel = new StackPanel { Spacing = 2 };
        var modeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // Buttons 0 to 2 go on the first row and 3 onward on the second; Math.Min guards against
        // fewer than three modes.
        for (var i = 0; i < Math.Min(3, modeButtons.Length); i++)
        {
            modeRow.Children.Add(modeButtons[i]);
        }
        modePanel.Children.Add(modeRow);
        modeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        for (var i = 3; i < modeButtons.Length; i++)
        {
            modeRow.Children.Add(modeButtons[i]);
        }
        modePanel.Children.Add(modeRow);

        // The tags differ by type: Fit and Center Crop carry bools, Stretch carries a FitMode, and
        // the switch below branches on that type.
        var switchCombo = new ComboBox
        {
            Header = switchHeader,
            MinWidth = 260,
            Items =
            {
                new ComboBoxItem { Content = fit, Tag = false },
                new ComboBoxItem { Content = crop, Tag = true },
                new ComboBoxItem { Content = stretch, Tag = FitMode.Fill }
            },
            SelectedIndex = 0
        };

        var optionsPanel = new StackPanel { Spacing = 6, Width = 300 };
        optionsPanel.Children.Add(modePanel);
        foreach (var content in resizeOptions)
        {
            optionsPanel.Children.Add(content);
        }
        optionsPanel.Children.Add(switchCombo);

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = L($"선택된 사진 일괄 크기 및 리사이즈 ({checkedCount}장)", $"Batch Size and Resize ({checkedCount} selected)"),
            Content = optionsPanel,
            PrimaryButtonText = primaryText,
            CloseButtonText = closeText,
            DefaultButton = ContentDialogButton.Primary
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary && HasWorkspace)
        {
            // If no toggle is checked, mode 0 (Width) is used.
            var selectedIndex = Array.FindIndex(modeButtons, button => button.IsChecked == true);
            if (selectedIndex < 0) selectedIndex = 0;

            // A NumberBox mode passes its own text; a panel mode joins its TextBoxes' text with
            // commas, so columns "3" and rows "2" give "3,2".
            var inputText = resizeOptions[selectedIndex] is NumberBox selectedNumberBox
                ? selectedNumberBox.Text
                : string.Join(",", ((StackPanel)resizeOptions[selectedIndex]).Children.OfType<TextBox>().Select(box => box.Text));
            var resizeMode = resizeModes[selectedIndex];
            var mode = FitMode.Contain;
            var smartUseOriginalAspectRatio = false;
            if (switchCombo.SelectedItem is ComboBoxItem switchItem)
            {
                // A bool tag keeps FitMode.Contain and sets the smart aspect-ratio flag, false for
                // Fit and true for Center Crop; any other tag, here Stretch, switches to
                // FitMode.Fill with the flag left false.
                switch (switchItem.Tag)
                {
                    case bool useSmartRatio:
                        smartUseOriginalAspectRatio = useSmartRatio;
                        break;
                    default:
                        mode = FitMode.Fill;
                        break;
                }
            }

            // The input text goes through unparsed, together with the mode string taken from the
            // same index.
            viewModel.ApplyBatchResize(inputText, mode, resizeMode, smartUseOriginalAspectRatio);
            QueuePreviewRender(0);
        }
    }

    // From MainView.AdjustmentPanel.xaml.cs
    private async void CreatorInfo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new VersionDialog();
        await dialog.ShowAsync();
    }

    private async void VersionInfo_Click(object sender, RoutedEventArgs e)
    {
        var build = new BuildInfo() { MessageUI = "Prod" };
        var info = build.GetMessageInfo();
        // info may be null, in which case the second line of the content is empty.
        var dialog = new ContentDialog
        {
            Title = L("버전", "Version"),
            Content = $"Version: {AppVersion.Version}\n{info?.DDayMessage ?? string.Empty}",
            CloseButtonText = L("확인", "OK"),
            XamlRoot = Content.XamlRoot
        };

        await dialog.ShowAsync();
    }

    private async void ContactDeveloper_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContactDeveloperDialog();
        dialog.XamlRoot = Content.XamlRoot;
        await dialog.ShowAsync();
    }

    // From MainView.AdjustmentDefinitions.xaml.cs
    /// <summary>
    /// Holds one value per adjustment kind plus a filter index, so adding a kind to the definitions
    /// means adding a field here too.
    /// </summary>
    private sealed record AdjustmentPreset(
        string Name,
        double Exposure,
        double Contrast,
        double Highlights,
        double Shadows,
        double WhiteBalance,
        double Saturation,
        double Sharpness,
        double Vignette,
        double Temperature,
        double Tint,
        double Texture,
        int FilterIndex);

    // From MainView.Dialogs.xaml.cs
    private async Task UpdatePreviewImageAsync(CancellationToken cancellationToken = default)
    {
        // Without a selected photo, or when its file is not on disk, the preview is cleared and no
        // render starts.
        var photo = viewModel.SelectedPhoto;
        if (photo == null || !File.Exists(photo.Path))
        {
            PreviewImage.Source = null;
            return;
        }

        // Each call takes a new version number; only the latest call may set the preview, so an
        // older render that finishes late is dropped.
        var renderVersion = ++previewRenderVersion;

        try
        {
            // The edit state and frame options are taken here on the calling thread, before
            // waiting on the gate and before the render moves to a background task.
            var editState = CreateEditStateSnapshot();
            var frameOptions = CreateFrameOptionsSnapshot();

            // The gate limits how many renders run at once; a cancellation while waiting throws
            // OperationCanceledException, which the catch below swallows.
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
                // Released in finally, so a render that throws or is canceled does not leave the
                // gate held and block later previews.
                previewRenderGate.Release();
            }

            // A canceled call or a null result leaves the current preview as it is.
            if (cancellationToken.IsCancellationRequested || rendered == null)
                return;

            // The JPEG bytes are written into an in-memory stream, which is rewound to position 0
            // so that SetSourceAsync reads from the start.
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await stream.WriteAsync(rendered.AsBuffer());
            stream.Seek(0);

            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream);

            // Checked again because the decode awaited, and a newer call may have started in the
            // meantime.
            if (!cancellationToken.IsCancellationRequested && renderVersion == previewRenderVersion)
                PreviewImage.Source = bitmap;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is silent and leaves the preview unchanged.
            return;
        }
        catch
        {
            // Any other failure shows the photo's thumbnail instead, under the same latest-call
            // and not-canceled rule.
            if (!cancellationToken.IsCancellationRequested && renderVersion == previewRenderVersion)
                PreviewImage.Source = photo.Thumbnail;
        }
    }
}
