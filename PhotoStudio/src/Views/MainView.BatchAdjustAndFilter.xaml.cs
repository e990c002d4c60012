/*
 * Two handlers on the main page build modal dialogs that push edits to every checked photo. The
 * adjustment dialog works on the shared per-kind adjustment settings and the selected photo's edit
 * state, with a live preview. On Apply it copies that state into a batch snapshot and hands it to
 * the view model; on Cancel it restores the snapshot taken before the dialog opened. Presets can
 * be loaded into the batch values or saved from them. The filter dialog only hands the chosen
 * filter to the view model.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Text;
using PhotoStudio.Models;
using PhotoStudio.Services;
using PhotoStudio.Services.Rendering;
using PhotoStudio.ViewModels;
using WinRT.Interop;
using Windows.Storage.Pickers;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace PhotoStudio.Views;

public sealed partial class MainView : Page
{
    private async void ApplyCheckedAdjustmentsButton_Click(object sender, RoutedEventArgs e)
    {
        // With nothing checked, no dialog is built and the user gets a notice instead.
        if (viewModel.CheckedPhotos.Count == 0) { await ShowNoCheckedPhotosAsync(); return; }
        // This snapshot is the restore point, used on Cancel or when the selected photo was not
        // among the checked ones.
        var originalState = CreateAdjustmentStateSnapshot();
        // The working batch comes from a separate call, so loading a preset into it leaves
        // originalState as it was; it is overwritten from EditState before being applied.
        var batchAdjustments = CreateAdjustmentStateSnapshot();
        // A Reset selection on the main panel is mapped to Exposure, so the dialog never opens on
        // Reset; any other active kind carries over.
        var activeDialogKind = activeAdjustmentKind == AdjustmentKind.Reset ? AdjustmentKind.Exposure : activeAdjustmentKind;
        var dialogButtons = new Dictionary<ToggleButton, AdjustmentKind>();
        // Raised while the code moves the slider itself, so the slider's ValueChanged handler does
        // not write that value back into the setting or re-render the preview.
        var isSyncingDialogSlider = false;
        var controls = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top, Spacing = 8 };
        var titleText = new TextBlock { Width = 110, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var valueSlider = new Slider { VerticalAlignment = VerticalAlignment.Center };
        var valueNumberBox = new NumberBox { Width = 88, Height = 34, Minimum = -100, Maximum = 100, SmallChange = 1, LargeChange = 10, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact, VerticalAlignment = VerticalAlignment.Center };
        var isSyncingDialogValueBox = false;
        var adjustmentPresets = LoadAdjustmentPresets();
        // The refresh helper sets this through the callback while it repopulates the list, so
        // SelectionChanged ignores selections the refresh makes and reacts only to the user.
        var isRefreshingPresetBox = false;
        var presetBox = new ComboBox { PlaceholderText = L("저장된 필터 선택", "Select a saved preset"), MinWidth = 150, MaxWidth = 190, HorizontalAlignment = HorizontalAlignment.Right };
        var presetStatusText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        var presetNameBox = new TextBox { Header = L("필터 이름", "Preset name"), PlaceholderText = L("이름을 입력하세요", "Enter a name"), MinWidth = 220, MaxLength = 50 };
        var presetNameStatusText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        var savePresetButton = new Button { Content = L("저장", "Save"), HorizontalAlignment = HorizontalAlignment.Right };
        var savePresetFlyout = new Flyout
        {
            Placement = FlyoutPlacementMode.Bottom,
            Content = new StackPanel { Spacing = 8, Children = { presetNameBox, presetNameStatusText, savePresetButton } }
        };
        var saveFilterButton = new Button { Content = L("필터값 저장", "Save preset"), MinWidth = 100, Flyout = savePresetFlyout };
        // The lambda lets the shared helper flip the captured local guard flag, so callers here
        // only pass the preset to select.
        void RefreshPresetBox(AdjustmentPreset? selectedPreset) => RefreshAdjustmentPresetBox(presetBox, adjustmentPresets, selectedPreset, value => isRefreshingPresetBox = value);
        // Brings every control in line with one kind: title, slider range, step and value, number
        // box, and toggle states. A kind with no setting leaves everything untouched.
        void SyncControls(AdjustmentKind kind)
        {
            if (!_adjustmentSettingsByKind.TryGetValue(kind, out var setting)) return;
            titleText.Text = setting.Name;
            isSyncingDialogSlider = true;
            // Colorize keeps the slider disabled with its previous range, but the number box below
            // is still refreshed.
            if (kind == AdjustmentKind.Colorize)
                valueSlider.IsEnabled = false;
            else
            {
                valueSlider.IsEnabled = true;
                valueSlider.Minimum = setting.Minimum;
                valueSlider.Maximum = setting.Maximum;
                valueSlider.StepFrequency = setting.Step;
                // With a stored value of 150 and a range of -100 to 100, the slider sits at 100,
                // while the number box is refreshed with the unclamped setting.Value.
                valueSlider.Value = Math.Clamp(setting.Value, setting.Minimum, setting.Maximum);
            }
            isSyncingDialogSlider = false;
            RefreshAdjustmentDialogValueBox(valueNumberBox, isSyncingDialogValueBox, setting.Value);
            // Only the toggle mapped to this kind stays checked, so the row acts as a radio group
            // even though each ToggleButton flips its own state when clicked.
            foreach (var button in dialogButtons) button.Key.IsChecked = button.Value == kind;
        }
        // One toggle per definition, in definition order, placed in the horizontal scrolling row.
        foreach (var definition in AdjustmentDefinitions)
        {
            var title = GetAdjustmentTitle(definition.Kind);
            var button = new ToggleButton
            {
                Style = (Style)Resources["AdjustmentToggleButtonStyle"],
                Width = definition.ButtonWidth,
                Tag = definition.Kind,
                Content = new StackPanel { Width = definition.ButtonWidth, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center, Children = { CreateAdjustmentIcon(definition.Kind), new TextBlock { Text = title, Width = definition.ButtonWidth, FontSize = 12, MaxLines = 1, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap } } }
            };
            // Name and tooltip carry the full title, because the visible label can be cut off with
            // an ellipsis at the button width.
            AutomationProperties.SetName(button, title);
            ToolTipService.SetToolTip(button, title);
            button.Click += (_, __) =>
            {
                // The Tag holds the kind set above. A click changes the kind that the slider and
                // number box handlers write to, then resyncs the controls.
                if (button.Tag is not AdjustmentKind kind) return;
                activeDialogKind = kind;
                SyncControls(kind);
            };
            // SyncControls reads this map to set the check states.
            dialogButtons[button] = definition.Kind;
            controls.Children.Add(button);
        }
        // A user move is rounded to a whole number (12.6 becomes 13) and stored. The number box
        // then shows the stored value, and the preview is updated for this one setting.
        valueSlider.ValueChanged += (_, __) =>
        {
            if (isSyncingDialogSlider || !_adjustmentSettingsByKind.TryGetValue(activeDialogKind, out var setting)) return;
            var newValue = (int)Math.Round(valueSlider.Value);
            setting.SetValue(newValue);
            RefreshAdjustmentDialogValueBox(valueNumberBox, isSyncingDialogValueBox, setting.Value);
            UpdatePreviewWithSelectedAdjustment(setting);
        };
        valueNumberBox.ValueChanged += (_, __) =>
        {
            if (isSyncingDialogValueBox || !_adjustmentSettingsByKind.TryGetValue(activeDialogKind, out var setting)) return;
            // If the box value is not accepted, the handler stops and the slider and preview stay
            // as they were.
            if (!TrySetSelectedAdjustmentValueFromBox(setting, valueNumberBox)) return;
            isSyncingDialogSlider = true;
            // The Colorize slider is disabled and left alone; other kinds are clamped the same way
            // SyncControls clamps them.
            if (activeDialogKind != AdjustmentKind.Colorize) valueSlider.Value = Math.Clamp(setting.Value, setting.Minimum, setting.Maximum);
            isSyncingDialogSlider = false;
            UpdatePreviewWithSelectedAdjustment(setting);
        };
        presetBox.SelectionChanged += (_, __) =>
        {
            if (isRefreshingPresetBox || presetBox.SelectedItem is not AdjustmentPreset preset) return;
            // After the preset values go into the batch, the controls are read again for the
            // active kind so they show what loading changed.
            SetBatchAdjustments(batchAdjustments, preset);
            SyncControls(activeDialogKind);
            // A loaded preset is only shown on the selected photo; the checked photos get it when
            // Apply is pressed, and Cancel puts the selected photo's edit state back.
            QueuePreviewRender();
            presetNameBox.Text = preset.Name;
            presetStatusText.Text = L($"필터를 불러왔습니다: {preset.Name}", $"Loaded preset: {preset.Name}");
        };
        // Each opening clears the previous name and error and focuses the name box.
        savePresetFlyout.Opened += (_, __) => { presetNameBox.Text = ""; presetNameStatusText.Text = ""; presetNameBox.Focus(FocusState.Programmatic); };
        savePresetButton.Click += (_, __) =>
        {
            // The name is trimmed before the checks, so a name of only spaces is rejected; the
            // 50-character limit matches the box's MaxLength.
            var name = presetNameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name)) { presetNameStatusText.Text = L("필터 이름을 입력하세요.", "Enter a preset name."); return; }
            if (name.Length > 50) { presetNameStatusText.Text = L("필터 이름은 50자 이내로 입력하세요.", "Preset names must be 50 characters or fewer."); return; }
            // Copying the current edit state first makes the preset record what the sliders show,
            // including changes made after a preset was loaded.
            CopyAdjustmentValues(viewModel.EditState, batchAdjustments);
            var preset = CreateAdjustmentPreset(name, batchAdjustments);
            // The new preset is passed as the selection, and the guard flag keeps that
            // programmatic selection from being handled as a user load.
            RefreshAdjustmentPresetBox(presetBox, adjustmentPresets, preset, value => isRefreshingPresetBox = value);
            savePresetFlyout.Hide();
            presetStatusText.Text = L($"필터를 저장했습니다: {preset.Name}", $"Saved preset: {preset.Name}");
        };
        // The list starts with no selection, so the placeholder shows; the controls are then
        // synced to the starting kind before the dialog appears.
        RefreshPresetBox(null);
        SyncControls(activeDialogKind);
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = L("체크 항목 일괄 수정", "Adjust checked items"),
            Content = new StackPanel
            {
                Spacing = 12,
                MinWidth = 420,
                MaxWidth = 560,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                            new ColumnDefinition { Width = GridLength.Auto },
                            new ColumnDefinition { Width = GridLength.Auto }
                        },
                        ColumnSpacing = 8,
                        Children = { new TextBlock { Text = L($"체크된 사진 {viewModel.CheckedPhotos.Count:N0}개에 적용합니다.", $"Apply to {viewModel.CheckedPhotos.Count:N0} checked photos."), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap }, saveFilterButton, presetBox }
                    },
                    presetStatusText,
                    new ScrollViewer { HorizontalScrollMode = ScrollMode.Enabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Content = controls, Height = 86, VerticalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled }
                    ,
                    new Grid
                    {
                        ColumnSpacing = 10,
                        Children = { titleText, valueSlider, valueNumberBox },
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = GridLength.Auto },
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                            new ColumnDefinition { Width = GridLength.Auto }
                        }
                    }
                }
            },
            PrimaryButtonText = L("적용", "Apply"),
            CloseButtonText = L("취소", "Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };
        // Attached column properties are set after construction. The title and the header's count
        // text stay in column 0 by default.
        Grid.SetColumn(valueSlider, 1);
        Grid.SetColumn(valueNumberBox, 2);
        Grid.SetColumn(saveFilterButton, 1);
        Grid.SetColumn(presetBox, 2);
        // ShowAsync waits until the dialog closes; only Apply keeps the edits, and any other
        // result restores the original state.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            var selected = viewModel.SelectedPhoto;
            // Captured before applying: if the selected photo is one of the checked ones, its edit
            // state already holds the batch values and is kept.
            var selectedWasChecked = selected is not null && viewModel.CheckedPhotos.Contains(selected);
            // The dialog's sliders edit the selected photo's state, so its values are the batch.
            CopyAdjustmentValues(viewModel.EditState, batchAdjustments);
            // The view model receives the same batch values for every checked photo.
            viewModel.ApplyCheckedAdjustments(batchAdjustments);
            // 선택하지 않은 사진이 체크됐던 경우에는 선택 중이던 프리뷰를 원래 상태로 복구한다.
            if (!selectedWasChecked) CopyAdjustmentValues(originalState, viewModel.EditState);
        }
        else CopyAdjustmentValues(originalState, viewModel.EditState);
        // Every path re-renders, so the preview shows whichever state was kept or restored.
        QueuePreviewRender();
    }

    /// <summary>
    /// Unlike the adjustment dialog, this one has no live preview, so nothing changes until Apply
    /// is pressed.
    /// </summary>
    private async void ApplyCheckedFilterButton_Click(object sender, RoutedEventArgs e)
    {
        if (viewModel.CheckedPhotos.Count == 0) { await ShowNoCheckedPhotosAsync(); return; }
        // The list opens on the filter currently set in the selected photo's edit state.
        var filterBox = CreateFilterComboBox(viewModel.EditState.Filter);
        var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = L("체크 항목 필터 적용", "Apply filter to checked items"), Content = new StackPanel { Spacing = 12, Children = { new TextBlock { Text = L($"체크된 사진 {viewModel.CheckedPhotos.Count:N0}개에 적용합니다.", $"Apply to {viewModel.CheckedPhotos.Count:N0} checked photos.") }, filterBox } }, PrimaryButtonText = L("적용", "Apply"), CloseButtonText = L("취소", "Cancel"), DefaultButton = ContentDialogButton.Primary };
        // Applies only when Apply was pressed and the selection is a ComboBoxItem tagged with a
        // PhotoFilter; otherwise nothing changes.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && filterBox.SelectedItem is ComboBoxItem { Tag: PhotoFilter selectedFilter })
        {
            viewModel.ApplyCheckedFilter(selectedFilter);
            // The main panel's filter box is read again from the edit state, so it matches after
            // the view model has applied the filter.
            SyncPhotoFilterComboBoxToState();
            QueuePreviewRender();
        }
    }
}
