/*
 * Builds and runs the color-and-filter dialog for the photo view, and gathers image paths from a
 * folder tree. The dialog edits a cloned working copy of viewModel.EditState. Toggle buttons pick
 * the adjustment kind, and a slider and number box mirror each other under two reentrancy flags.
 * Presets load into, and save from, that copy. In batch mode nothing reaches the photos until
 * Apply, which copies the copy to every photo, while Cancel or Escape restores the state from the
 * dialog's opening. Otherwise each slider move goes straight to the photo selected when the dialog
 * opened. Closing the dialog saves through the view model and rerenders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.Storage.Pickers;
using Microsoft.Windows.System;
using Microsoft.Windows.Storage;
using PhotoStudio.Models;
using PhotoStudio.Services;
using PhotoStudio.Services.Imaging;
using PhotoStudio.ViewModels;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Media.Capture;
using Windows.UI.Text;
using WinRT.Interop;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using PhotoStudio.Services.Collage;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;

namespace PhotoStudio.Views;

public sealed partial class MainView : Page
{
    /// <summary>
    /// Slider dialog handlers share dialog-scoped state.
    /// </summary>
    private void OpenSliderDialog(AdjustmentKind initialKind, bool applyBatch)
    {
        // Working copy that every slider and preset change in the dialog writes to. It starts as a
        // clone, so batch-mode slider moves leave viewModel.EditState untouched until Apply.
        // Closures capture the variable itself, so the Reset handler's later reassignment is seen
        // by every handler.
        var batchAdjustments = CloneEditState(viewModel.EditState);
        // These arrays fix which kinds the dialog offers and their order in each row. Each row
        // reads exactly four entries by index, so a shorter array would throw when the rows are
        // built.
        var colorKinds = new[]
        {
            AdjustmentKind.Brightness,
            AdjustmentKind.Contrast,
            AdjustmentKind.Vibrance,
            AdjustmentKind.Saturation
        };
        var studioKinds = new[]
        {
            AdjustmentKind.Shadows,
            AdjustmentKind.Highlights,
            AdjustmentKind.Clarity,
            AdjustmentKind.Temperature
        };
        // Maps each toggle to its kind, so ConfigureSliderForKind can check the button for the
        // active kind and uncheck all the others.
        var dialogButtons = new Dictionary<ToggleButton, AdjustmentKind>();
        ToggleButton CreateDialogButton(AdjustmentKind kind)
        {
            var button = new ToggleButton
            {
                Content = GetAdjustmentTitle(kind),
                Tag = kind,
                Background = Brush(Theme.IconHoverBackground),
                Foreground = Brush(Theme.Text),
                BorderBrush = Brush(Theme.Border),
                Padding = new Thickness(12, 6, 12, 6),
                MinWidth = 86
            };
            // Whatever the click did to IsChecked, ConfigureSliderForKind then sets every button's
            // state again, so clicking the active kind leaves it checked rather than off. A Tag
            // that is not an AdjustmentKind makes the click do nothing.
            button.Click += (_, _) => {
                if (button.Tag is AdjustmentKind dialogKind) ConfigureSliderForKind(dialogKind);
            };
            dialogButtons[button] = kind;
            return button;
        }

        // Starts empty. ConfigureSliderForKind fills in the active kind's title before the dialog
        // is shown.
        var titleText = Text(string.Empty);
        titleText.FontSize = 14;
        titleText.Foreground = Brush(Theme.Text);
        titleText.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;

        // isSyncingDialogSlider marks slider changes made by ConfigureSliderForKind, so they are
        // not written into an edit state. isSyncingDialogValueBox marks number-box writes that
        // mirror the slider, so the box does not push the value back.
        var isSyncingDialogSlider = false;
        var isSyncingDialogValueBox = false;
        var activeDialogKind = initialKind;
        // The 0 to 100 range is only a starting value. ConfigureSliderForKind replaces the range,
        // the steps and the value from GetAdjustmentRange before the dialog appears.
        var valueSlider = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            StepFrequency = 1,
            SmallChange = 1,
            LargeChange = 5,
            ThumbToolTipValueConverter = AdjustmentValueConverter.Instance,
            MinWidth = 300
        };
        valueSlider.Background = Brush(Theme.PanelRaised);
        valueSlider.Foreground = Brush(Theme.Accent);

        // With InvalidInputOverwritten, text that does not parse is replaced by the box's previous
        // value instead of being kept.
        var valueNumberBox = new NumberBox
        {
            Minimum = 0,
            Maximum = 100,
            SmallChange = 1,
            LargeChange = 5,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            ValidationMode = NumberBoxValidationMode.InvalidInputOverwritten,
            Width = 96
        };
        // A number-box edit moves the slider, and the slider's handler applies the value as a
        // slider move would: to the working copy and the dialog preview in batch mode, and to the
        // dialog's own photo, with a rerender and save, otherwise.
        valueNumberBox.ValueChanged += (box, e) => {
            // NaN arrives when the box is cleared, and skipping it leaves the slider where it was.
            // The clamp uses the slider's current range: 150 typed while the range is 0 to 100
            // sets the slider to 100.
            if (isSyncingDialogValueBox || double.IsNaN(e.NewValue)) return;
            var clampedValue = Math.Clamp(e.NewValue, valueSlider.Minimum, valueSlider.Maximum);
            valueSlider.Value = clampedValue;
        };

        // Writes the box without running its handler. The finally resets the flag even if the
        // assignment throws, so later typing is not ignored for good.
        void SetDialogNumberValue(double value)
        {
            isSyncingDialogValueBox = true;
            try { valueNumberBox.Value = value; }
            finally { isSyncingDialogValueBox = false; }
        }

        // Switches the dialog to a kind: it checks that kind's button, retitles the dialog, and
        // loads the range and current value from the working copy. The range and value are set
        // under isSyncingDialogSlider because assigning Minimum, Maximum or Value can raise
        // ValueChanged. Without the guard, the slider handler would write the loaded or coerced
        // value back into an edit state and render again.
        void ConfigureSliderForKind(AdjustmentKind kind)
        {
            activeDialogKind = kind;
            foreach (var (button, dialogKind) in dialogButtons) button.IsChecked = dialogKind == kind;
            titleText.Text = GetAdjustmentTitle(kind);
            var range = GetAdjustmentRange(kind);
            isSyncingDialogSlider = true;
            try
            {
                valueSlider.Minimum = range.Minimum;
                valueSlider.Maximum = range.Maximum;
                valueSlider.SmallChange = range.SmallChange;
                valueSlider.LargeChange = range.LargeChange;
                valueSlider.StepFrequency = range.StepFrequency;
                // Value is set after the range, so it is clamped against the new kind's range and
                // not the previous kind's.
                valueSlider.Value = GetAdjustmentValue(batchAdjustments, kind);
                valueNumberBox.Minimum = range.Minimum;
                valueNumberBox.Maximum = range.Maximum;
                valueNumberBox.SmallChange = range.SmallChange;
                valueNumberBox.LargeChange = range.LargeChange;
            }
            finally { isSyncingDialogSlider = false; }
            // Runs after the guard is off, reading the slider's Value back, so the box shows
            // whatever value the slider actually kept.
            SetDialogNumberValue(valueSlider.Value);
        }

        // Each CreateDialogButton call also registers its button in dialogButtons, so building the
        // rows is what fills that map.
        var colorGroup = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { CreateDialogButton(colorKinds[0]), CreateDialogButton(colorKinds[1]), CreateDialogButton(colorKinds[2]), CreateDialogButton(colorKinds[3]) }
        };

        var studioGroup = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { CreateDialogButton(studioKinds[0]), CreateDialogButton(studioKinds[1]), CreateDialogButton(studioKinds[2]), CreateDialogButton(studioKinds[3]) }
        };

        var savePresetButton = new Button
        {
            Content = "☆",
            Padding = new Thickness(8, 4, 8, 4),
            MinWidth = 34
        };
        ToolTipService.SetToolTip(savePresetButton, L("사용자 필터 저장", "Save user preset"));

        var presetNameBox = new TextBox
        {
            PlaceholderText = L("필터 이름", "Preset name"),
            Width = 168,
            Padding = new Thickness(8)
        };
        var presetNameStatusText = new TextBlock
        {
            FontSize = 12,
            Foreground = Brush(Theme.Muted),
            TextWrapping = TextWrapping.WrapWholeWords
        };
        var savePresetCancelButton = new Button { Content = L("취소", "Cancel"), Padding = new Thickness(14, 6, 14, 6), MinWidth = 78 };
        var savePresetSaveButton = new Button
        {
            Content = L("저장", "Save"),
            Padding = new Thickness(16, 6, 16, 6),
            MinWidth = 78,
            Background = Brush(Theme.Accent),
            Foreground = Brush(Theme.AccentTextDark)
        };
        var savePresetFlyout = new Flyout
        {
            Content = new StackPanel
            {
                Spacing = 10,
                Width = 228,
                Children =
                {
                    new TextBlock
                    {
                        Text = L("필터 이름을 입력해주세요.", "Enter a preset name."),
                        FontSize = 13,
                        Foreground = Brush(Theme.Text),
                        TextWrapping = TextWrapping.WrapWholeWords
                    },
                    presetNameBox,
                    presetNameStatusText,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
                        Children = { savePresetCancelButton, savePresetSaveButton }
                    }
                }
            }
        };
        savePresetButton.Flyout = savePresetFlyout;
        // Each opening starts with an empty name and status and puts focus in the name box, so
        // text or an error from a previous attempt does not carry over.
        savePresetFlyout.Opened += (_, _) =>
        {
            presetNameBox.Text = string.Empty;
            presetNameStatusText.Text = string.Empty;
            presetNameBox.Focus(FocusState.Programmatic);
        };
        savePresetCancelButton.Click += (_, _) => savePresetFlyout.Hide();

        var presetPanel = new StackPanel { Spacing = 8 };
        presetPanel.Children.Add(new TextBlock { Text = L("필터", "Preset"), FontSize = 13, Foreground = Brush(Theme.Muted) });
        var presetBox = new ComboBox { MinWidth = 330, Foreground = Brush(Theme.Text), Background = Brush(Theme.PanelRaised) };
        var presetStatusText = new TextBlock
        {
            FontSize = 12,
            Foreground = Brush(Theme.Muted),
            TextWrapping = TextWrapping.WrapWholeWords
        };
        // Set while the combo box is rebuilt, so the SelectionChanged raised by Clear and by
        // setting SelectedIndex does not apply a preset.
        var isRefreshingPresetBox = false;
        // Rebuilds the list with the built-in Default item at index 0, followed by
        // adjustmentPresets in list order. It then selects the item whose text matches
        // selectedName, ignoring case. When no name is given, or FindIndex finds no match and
        // returns -1, Math.Max turns the index into 0 and Default is selected.
        void RefreshPresetBox(string? selectedName = null)
        {
            isRefreshingPresetBox = true;
            try
            {
                presetBox.Items.Clear();
                presetBox.Items.Add(new ComboBoxItem
                {
                    Content = L("기본값", "Default"),
                    Tag = CreateDefaultAdjustmentPreset(),
                    Foreground = Brush(Theme.Text)
                });
                foreach (var userPreset in adjustmentPresets)
                    presetBox.Items.Add(new ComboBoxItem
                    {
                        Content = userPreset.Name,
                        Tag = userPreset,
                        Foreground = Brush(Theme.Text)
                    });
                presetBox.SelectedIndex = string.IsNullOrWhiteSpace(selectedName) ? 0 : Math.Max(0,
                    presetBox.Items.Cast<ComboBoxItem>().ToList().FindIndex(item => string.Equals(item.Content?.ToString(), selectedName, StringComparison.CurrentCultureIgnoreCase)));
            }
            finally { isRefreshingPresetBox = false; }
        }
        // The first fill selects Default under the guard, so opening the dialog does not reset the
        // photo's adjustments.
        RefreshPresetBox();
        savePresetSaveButton.Click += (_, _) =>
        {
            // The name is trimmed, so "  Warm " is stored as "Warm". Each validation failure
            // writes to the flyout's own status line and returns, leaving the flyout open for
            // another try.
            var presetName = presetNameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(presetName))
            {
                presetNameStatusText.Text = L("필터 이름을 입력해주세요.", "Enter a preset name.");
                return;
            }
            if (IsDefaultAdjustmentPresetName(presetName))
            {
                presetNameStatusText.Text = L("'기본값'은 기본 프리셋 이름으로 예약되어 있습니다.", "'Default' is reserved for the built-in preset.");
                return;
            }

            // Snapshots the working copy under the typed name. A name matching an existing preset,
            // ignoring case, replaces that entry at its index instead of adding a second one:
            // saving "warm" while "Warm" exists leaves one entry.
            var presetValues = CreateAdjustmentPreset(presetName, batchAdjustments);
            var existingIndex = adjustmentPresets.FindIndex(item =>
                string.Equals(item.Name, presetName, StringComparison.CurrentCultureIgnoreCase));
            if (existingIndex >= 0) adjustmentPresets[existingIndex] = presetValues;
            else adjustmentPresets.Add(presetValues);
            // Sorting keeps the list, and so the combo box built from it, in case-insensitive name
            // order.
            adjustmentPresets.Sort((left, right) =>
                StringComparer.CurrentCultureIgnoreCase.Compare(left.Name, right.Name));

            // On failure the message goes to the flyout, which stays open, and the combo box is
            // not rebuilt.
            if (!SaveAdjustmentPresets(adjustmentPresets))
            {
                presetNameStatusText.Text = L("필터값을 저장하지 못했습니다.", "Could not save the preset.");
                return;
            }

            // Selects the saved preset by name. The guard inside RefreshPresetBox keeps that
            // selection from applying the preset again.
            RefreshPresetBox(presetValues.Name);
            presetStatusText.Text = existingIndex >= 0
                ? L("'" + presetValues.Name + "' 필터값을 덮어썼습니다.", "Updated the '" + presetValues.Name + "' preset.")
                : L("'" + presetValues.Name + "' 필터값을 저장했습니다.", "Saved the '" + presetValues.Name + "' preset.");
            savePresetFlyout.Hide();
        };
        // Only a user's pick applies a preset. It is written into both the working copy and
        // viewModel.EditState, the slider reloads the active kind's value, and a render is queued.
        // In batch mode a later Cancel or Escape still restores the opening state, because the
        // finish path is then given null.
        presetBox.SelectionChanged += (_, _) =>
        {
            if (!isRefreshingPresetBox
                && presetBox.SelectedItem is ComboBoxItem { Tag: AdjustmentPreset preset })
            {
                ApplyAdjustmentPreset(preset, batchAdjustments);
                ApplyAdjustmentPreset(preset, viewModel.EditState);
                ConfigureSliderForKind(activeDialogKind);
                QueuePreviewRender();
                presetStatusText.Text = IsDefaultAdjustmentPresetName(preset.Name)
                    ? L("보정값을 기본값으로 초기화했습니다.", "Reset adjustments to their default values.")
                    : L("'" + preset.Name + "' 필터값을 불러왔습니다.", "Loaded the '" + preset.Name + "' preset.");
            }
        };
        presetPanel.Children.Add(presetBox);
        presetPanel.Children.Add(presetStatusText);
        // The star column gives the preset panel the spare width, and the auto column keeps the
        // star button at its own size on the right.
        var presetSaveRow = new Grid();
        presetSaveRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        presetSaveRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        presetSaveRow.Children.Add(presetPanel);
        presetSaveRow.Children.Add(savePresetButton);
        Grid.SetColumn(savePresetButton, 1);

        var panel = new StackPanel { Spacing = 12, MinWidth = 320 };
        panel.Children.Add(new TextBlock { Text = L("색 보정", "Color"), FontSize = 13, Foreground = Brush(Theme.Muted) });
        panel.Children.Add(colorGroup);
        panel.Children.Add(new TextBlock { Text = L("스튜디오 보정", "Studio"), FontSize = 13, Foreground = Brush(Theme.Muted) });
        panel.Children.Add(studioGroup);
        // The slider takes the remaining width, and the number box keeps its fixed width in the
        // auto column.
        var valueEditRow = new Grid();
        valueEditRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        valueEditRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        valueSlider.Margin = new Thickness(0, 0, 12, 0);
        valueEditRow.Children.Add(valueSlider);
        valueEditRow.Children.Add(valueNumberBox);
        Grid.SetColumn(valueNumberBox, 1);
        panel.Children.Add(titleText);
        panel.Children.Add(new TextBlock { Text = L("조절값", "Value"), FontSize = 13, Foreground = Brush(Theme.Muted) });
        panel.Children.Add(valueEditRow);
        panel.Children.Add(presetSaveRow);

        // In batch mode the dialog has Apply as its primary button and Cancel as its close button.
        // Otherwise the primary text is empty, which ContentDialog shows as no button, and Close
        // is the default.
        var dialog = new ContentDialog
        {
            Title = L("필터 및 색 보정", "Color and filters"),
            PrimaryButtonText = applyBatch ? L("적용", "Apply") : string.Empty,
            CloseButtonText = applyBatch ? L("취소", "Cancel") : L("닫기", "Close"),
            DefaultButton = applyBatch ? ContentDialogButton.Primary : ContentDialogButton.Close,
            Content = panel,
            XamlRoot = XamlRoot
        };
        // Loads the initial kind before anything reads the slider. The guard keeps this from
        // touching an edit state, so previousAdjustments below still equals the state at opening.
        ConfigureSliderForKind(initialKind);
        // Snapshot of the state at opening. Batch Cancel and Escape restore it, and the
        // single-photo close paths copy its PreFilterColorProfile back if the current state has
        // none.
        var previousAdjustments = CloneEditState(viewModel.EditState);

        if (applyBatch)
        {
            // Shared finish path for batch mode. A null state means discard: the state from the
            // dialog's opening comes back and the preview is rerendered. A non-null state copies
            // the adjustments to every photo in the set.
            async Task ApplySelectedPhotoAdjustmentsAsync(EditState? appliedState)
            {
                // Cloning keeps the applied or restored state from sharing an object with the
                // working copy or the snapshot. HasUnsavedAdjustments is then recomputed from the
                // state just set.
                viewModel.EditState = CloneEditState(appliedState ?? previousAdjustments);
                viewModel.HasUnsavedAdjustments = HasAdjustments(viewModel.EditState);
                if (appliedState is null)
                {
                    await RenderPreviewAsync();
                    return;
                }
                foreach (var photo in viewModel.Photos)
                {
                    // The selected photo is stored through SaveCurrentPhotoAdjustments from the
                    // viewModel.EditState set above. Every other photo gets its own clone, so no
                    // two photos share one state object. Paths compare ignoring case. With no
                    // selected photo, no non-null path matches, so every photo takes the clone
                    // branch.
                    if (string.Equals(photo.Path, selectedPhoto?.Path, StringComparison.OrdinalIgnoreCase))
                        viewModel.SaveCurrentPhotoAdjustments();
                    else
                        viewModel.EditStates[photo.Path] = CloneEditState(appliedState);
                }
                // Thumbnails are invalidated before the filmstrip is redrawn, so it shows the new
                // adjustments. The states are persisted after that.
                filmstripController.InvalidateThumbnails();
                UpdateFilmstripThumbnails();
                await viewModel.SaveAdjustmentsAsync();
            }

            // In batch mode a slider move changes only the working copy and the dialog's preview.
            // The number box is mirrored before the guard check, so it follows the slider even
            // while a kind is being loaded.
            valueSlider.ValueChanged += (_, e) =>
            {
                SetDialogNumberValue(e.NewValue);
                if (isSyncingDialogSlider) return;
                ApplyAdjustmentValue(batchAdjustments, activeDialogKind, e.NewValue);
                _ = PreviewDialogAdjustmentAsync(batchAdjustments);
            };
            // Apply and Cancel both go through the finish path. The tasks are discarded, so the
            // dialog closes without waiting for the save.
            dialog.PrimaryButtonClick += (_, _) =>
                _ = ApplySelectedPhotoAdjustmentsAsync(batchAdjustments);
            dialog.CloseButtonClick += (_, _) =>
                _ = ApplySelectedPhotoAdjustmentsAsync(null);
            // Used by Escape, which does not go through the close button. It restores the opening
            // state first and only then hides the dialog.
            async void CloseWithoutApplying()
            {
                await ApplySelectedPhotoAdjustmentsAsync(null);
                dialog.Hide();
            }
            // When the preset flyout is open, Escape closes only the flyout. A second press then
            // discards the edits and closes the dialog.
            var closeBinding = new KeyboardAccelerator { Key = Windows.System.VirtualKey.Escape };
            closeBinding.Invoked += (_, args) =>
            {
                args.Handled = true;
                if (savePresetFlyout.IsOpen) savePresetFlyout.Hide();
                else CloseWithoutApplying();
            };
            dialog.KeyboardAccelerators.Add(closeBinding);
            // Used by Enter: it applies the working copy to every photo, then hides the dialog.
            async void ApplyByKeyboard()
            {
                await ApplySelectedPhotoAdjustmentsAsync(batchAdjustments);
                dialog.Hide();
            }
            // Dialog shortcuts: Enter applies to all photos and closes; each other key jumps to a
            // fixed kind, except that arrow keys stay with a focused slider or number box. The kind
            // paired with Enter is never read because isValue returns first.
            foreach (var (key, kind, isValue) in new[]
            {
                (global::Windows.System.VirtualKey.Enter, default(AdjustmentKind), true),
                (global::Windows.System.VirtualKey.Tab, AdjustmentKind.Brightness, false),
                (global::Windows.System.VirtualKey.Space, AdjustmentKind.Brightness, false),
                (global::Windows.System.VirtualKey.Left, AdjustmentKind.Brightness, false),
                (global::Windows.System.VirtualKey.Up, AdjustmentKind.Contrast, false),
                (global::Windows.System.VirtualKey.Right, AdjustmentKind.Vibrance, false),
                (global::Windows.System.VirtualKey.Down, AdjustmentKind.Saturation, false),
                (global::Windows.System.VirtualKey.PageUp, AdjustmentKind.Shadows, false),
                (global::Windows.System.VirtualKey.PageDown, AdjustmentKind.Highlights, false),
                (global::Windows.System.VirtualKey.Home, AdjustmentKind.Clarity, false),
                (global::Windows.System.VirtualKey.End, AdjustmentKind.Temperature, false)
            })
            {
                // Foreach variables are fresh on each iteration, so each handler keeps its own
                // key, kind and isValue. PageUp switches to Shadows and moves keyboard focus to
                // the slider.
                var accelerator = new KeyboardAccelerator { Key = key };
                accelerator.Invoked += (_, args) =>
                {
                    // Up with focus elsewhere switches to Contrast. With a slider or text box
                    // focused, the handler returns before setting Handled, so the focused control
                    // receives the arrow.
                    if (key is global::Windows.System.VirtualKey.Left or global::Windows.System.VirtualKey.Up or global::Windows.System.VirtualKey.Right or global::Windows.System.VirtualKey.Down
                        && FocusManager.GetFocusedElement(dialog.XamlRoot) is Slider or TextBox) return;
                    args.Handled = true;
                    if (isValue) { ApplyByKeyboard(); return; }
                    ConfigureSliderForKind(kind); valueSlider.Focus(FocusState.Keyboard);
                };
                dialog.KeyboardAccelerators.Add(accelerator);
            }
            // The dialog is shown without awaiting. The method returns here, so the single-photo
            // footer and handlers below are never added in batch mode.
            _ = dialog.ShowAsync();
            return;
        }

        // Footer buttons exist only in single-photo mode, where the dialog has no primary button.
        var resetButton = new Button { Content = L("초기화", "Reset"), Padding = new Thickness(16, 7, 16, 7), MinWidth = 78 };
        var closeButton = new Button { Content = L("닫기", "Close"), Padding = new Thickness(16, 7, 16, 7), MinWidth = 78 };
        var footerButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right };
        footerButtons.Children.Add(resetButton);
        footerButtons.Children.Add(closeButton);
        panel.Children.Add(footerButtons);
        // Resets the selected photo to a fresh EditState, stored as not explicitly adjusted; the
        // view model and the working copy get separate objects. Thumbnails are invalidated and the
        // state saved. The slider reloads the active kind's default, "preview" is dropped from
        // registeredVisuals before the rerender, and the adjustments panel is collapsed.
        resetButton.Click += async (_, _) =>
        {
            var defaultState = new EditState();
            viewModel.EditState = defaultState;
            batchAdjustments = CloneEditState(defaultState);
            viewModel.SaveCurrentPhotoAdjustments(isExplicitlyAdjusted: false);
            viewModel.ResetAdjustmentUi();
            filmstripController.InvalidateThumbnails();
            await viewModel.SaveAdjustmentsAsync();
            UpdateFilmstripThumbnails();
            ConfigureSliderForKind(activeDialogKind);
            registeredVisuals.Remove("preview");
            await RenderPreviewAsync(); adjustmentsPanel.Visibility = Visibility.Collapsed;
        };
        // Only hides the dialog; the Closing and Closed handlers below do the saving.
        closeButton.Click += (_, _) => dialog.Hide();

        // Photo the edits belong to, fixed when the dialog opens. If the selection moves, slider
        // moves still update the working copy but no longer reach viewModel.EditState, so another
        // photo does not receive them.
        var confirmedPhoto = selectedPhoto;
        void ApplyValueToViewModel(AdjustmentKind kind, double value)
        {
            ApplyAdjustmentValue(batchAdjustments, kind, value);
            if (selectedPhoto != confirmedPhoto) return;
            ApplyAdjustmentValue(viewModel.EditState, kind, value);
            viewModel.SaveCurrentPhotoAdjustments(isExplicitlyAdjusted: true);
        }

        // In single-photo mode, each move is stored on the photo at once and queues a render,
        // instead of the batch path's dialog-only preview.
        valueSlider.ValueChanged += (_, e) =>
        {
            SetDialogNumberValue(e.NewValue);
            if (isSyncingDialogSlider) return;
            ApplyValueToViewModel(activeDialogKind, e.NewValue);
            QueuePreviewRender();
        };

        // An empty secondary text means the dialog shows no secondary button.
        dialog.SecondaryButtonText = string.Empty;
        // After the dialog is gone, a missing PreFilterColorProfile is restored from the opening
        // snapshot and the states are saved with panel dismissal suppressed. If the selection
        // changed, the newly selected photo is loaded; otherwise the preview is rerendered.
        dialog.Closed += async (_, _) =>
        {
            suppressSliderPanelDismissal = true;
            if (viewModel.EditState.PreFilterColorProfile is null)
                viewModel.EditState.PreFilterColorProfile = previousAdjustments.PreFilterColorProfile;
            await viewModel.SaveAdjustmentsAsync();
            suppressSliderPanelDismissal = false;
            if (selectedPhoto != confirmedPhoto)
            {
                await SelectPhotoAsync(selectedPhoto);
                return;
            }
            await RenderPreviewAsync();
        };
        // e.Cancel is set before the first await, because the dialog reads the args once the async
        // handler yields there. A later assignment would have no effect.
        dialog.Closing += async (_, e) =>
        {
            // Keep a button-opened dialog from retracting the panel after the same click.
            suppressSliderPanelDismissal = true;
            if (selectedPhoto != confirmedPhoto)
            {
                e.Cancel = true;
                // Choosing Select Photo Again reselects the edited photo and shows the adjustments
                // panel. The dialog stays open either way, because the close was already
                // cancelled.
                var result = await ShowOpenedDialogAsync(CreateSystemDialog(
                    L("필터와 색 프로파일 변경", "Filters and color profile changes"),
                    L("변경된 필터와 색 프로파일은 \"" + (confirmedPhoto?.Filename ?? L("사진", "photo")) + "\" 사진에 속합니다. 선택한 사진은 아직 변경되지 않았습니다.", "The changed filters and color profile belong to \"" + (confirmedPhoto?.Filename ?? "the photo") + "\", which is still selected."),
                    L("다시 선택해 보기", "Select Photo Again"),
                    string.Empty,
                    L("취소", "Cancel")));
                if (result == ContentDialogResult.Primary)
                {
                    suppressSliderPanelDismissal = false;
                    await SelectPhotoAsync(confirmedPhoto);
                    adjustmentsPanel.Visibility = Visibility.Visible;
                }
                return;
            }
            // On a normal close the handler restores a missing PreFilterColorProfile, cancels the
            // view model's pending preview save, then stores the current photo's state and
            // persists it.
            if (viewModel.EditState.PreFilterColorProfile is null)
                viewModel.EditState.PreFilterColorProfile = previousAdjustments.PreFilterColorProfile;
            viewModel.CancelPendingPreviewAdjustmentSave();
            viewModel.SaveCurrentPhotoAdjustments();
            await viewModel.SaveAdjustmentsAsync();
            suppressSliderPanelDismissal = false;
        };

        _ = dialog.ShowAsync();
    }


/// <summary>
/// Walks a folder tree depth-first, adding each file whose path IsImageFile accepts. GetFilesAsync
/// lists only a folder's direct files, so subfolders are recursed explicitly. A folder's own files
/// come before those of its subfolders, and each subfolder is finished before the next. Whether
/// duplicates are kept depends on the collection passed in; an empty tree adds nothing.
/// </summary>
private static async Task AddImageFilesAsync(global::Windows.Storage.StorageFolder folder, ICollection<string> paths)
{
    foreach (var file in await folder.GetFilesAsync())
        if (IsImageFile(file.Path)) paths.Add(file.Path);
    foreach (var childFolder in await folder.GetFoldersAsync())
        await AddImageFilesAsync(childFolder, paths);
}
}
