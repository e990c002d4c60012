/*
 * Handles the main page's photo actions: deleting, checking, opening a photo's folder and batch
 * rotation. It also saves and loads adjustment presets as JSON, builds small dialog controls, pans
 * and zooms the preview, and draws the adjustment toggle buttons with vector icons. Most handlers
 * hand the real work to viewModel and report problems through its StatusMessage or a dialog.
 * Presets move from EditState to a snapshot, then to an AdjustmentPreset record and a JSON file,
 * and come back through loading and clamped application. Preview panning relies on
 * isDraggingPreview and lastPreviewPoint, which the pressed, moved and released handlers share in
 * that order.
 */
namespace PhotoStudio.Views;

using CommunityToolkit.Mvvm.ComponentModel;
using MetadataExtractor;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Interop;
using PhotoStudio.Controls;
using PhotoStudio.Models;
using PhotoStudio.ViewModels;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.ComponentModel;
using SixLabors.Fonts;
using System.Runtime.InteropServices.WindowsRuntime;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using Windows.Storage;
using Windows.System;
using DrawingRectangle = System.Drawing.Rectangle;
using Point = Windows.Foundation.Point;
using Size = Windows.Foundation.Size;
using Brush = Microsoft.UI.Xaml.Media.Brush;

public sealed partial class MainView : Microsoft.UI.Xaml.Controls.Page
{
    private async void DeleteContext_Click(object sender, RoutedEventArgs e)
    {
        var targets = GetContextTargets();
        // An empty target list does nothing; confirmation and the per-item deletion both happen in
        // PermanentlyDeleteAsync.
        if (targets.Count > 0) await PermanentlyDeleteAsync(targets);
    }

    private void ClearChecked_Click(object sender, RoutedEventArgs e)
    {
        // The early return keeps the "no checked photos" status from overwriting whatever
        // ClearCheckedPhotos reports.
        if (viewModel.CheckedPhotos.Count > 0)
        {
            viewModel.ClearCheckedPhotos();
            return;
        }

        viewModel.StatusMessage = L("체크된 사진이 없습니다.", "There are no checked photos.");
    }

    /// <summary>
    /// This button always checks the visible photos, while the keyboard accelerator handler below
    /// toggles them instead.
    /// </summary>
    private void SelectAll_Click(object sender, RoutedEventArgs e) => viewModel.CheckAllVisiblePhotos();

    private void OpenSelectedFolder_Click(object sender, RoutedEventArgs e)
    {
        // With no selection the null-conditional yields null, which the whitespace check treats
        // the same as an empty path.
        var path = viewModel.SelectedPhoto?.Path;
        if (string.IsNullOrWhiteSpace(path))
        {
            viewModel.StatusMessage = L("선택된 파일이 없습니다.", "No file is selected.");
            return;
        }

        // GetDirectoryName can return null, for example for a root path, so a null folder and a
        // missing folder give the same message.
        var folder = System.IO.Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder))
        {
            viewModel.StatusMessage = L("파일 폴더를 찾을 수 없습니다.", "The file folder could not be found.");
            return;
        }

        try
        {
            // The folder is wrapped in quotes so a path containing spaces reaches explorer.exe as
            // one argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{folder}\"",
                UseShellExecute = true
            });
            // Clearing the status on success stops an earlier error message from lingering.
            viewModel.StatusMessage = string.Empty;
        }
        catch
        {
            // Any failure to start the process is turned into a status message instead of being
            // rethrown.
            viewModel.StatusMessage = L("폴더를 열 수 없습니다.", "The folder could not be opened.");
        }
    }

    private void SelectAllKeyboardAccelerator_Invoked(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender, Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
    {
        viewModel.ToggleAllVisiblePhotos();
        // Marking the event handled stops the key combination from being processed further after
        // the toggle.
        args.Handled = true;
    }

    private async void BatchRotateLeftChecked_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is shown instead of a status line, and no rotation or render is queued when
        // nothing is checked.
        if (viewModel.CheckedPhotos.Count == 0)
        {
            await ShowNoCheckedPhotosAsync();
            return;
        }

        viewModel.RotateCheckedPhotos(-90);
        // A preview render is queued after the rotation so the preview shows the new angle.
        QueuePreviewRender(0);
    }

    private async void BatchRotateRightChecked_Click(object sender, RoutedEventArgs e)
    {
        if (viewModel.CheckedPhotos.Count == 0)
        {
            await ShowNoCheckedPhotosAsync();
            return;
        }

        viewModel.RotateCheckedPhotos(90);
        QueuePreviewRender(0);
    }

    private async Task ShowNoCheckedPhotosAsync()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = L("알림", "Notice"),
            Content = Message(L($"체크된 사진이 없습니다.", $"There are no checked photos.")),
            PrimaryButtonText = L("확인", "OK"),
            DefaultButton = ContentDialogButton.Primary
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Uses the same fixed width of 260 as the number boxes and the filter combo box, so the dialog
    /// fields line up.
    /// </summary>
    private static Slider CreateDialogSlider(string header, double minimum, double maximum, double value) => new()
    {
        Header = header,
        Minimum = minimum,
        Maximum = maximum,
        Value = value,
        Width = 260
    };

    /// <summary>
    /// Copies only the eleven adjustment fields into a new, separate EditState, so later edits to
    /// the live state leave the snapshot unchanged; every other member keeps its default.
    /// </summary>
    private EditState CreateAdjustmentStateSnapshot() => new()
    {
        Brightness = viewModel.EditState.Brightness,
        Contrast = viewModel.EditState.Contrast,
        Highlights = viewModel.EditState.Highlights,
        Shadows = viewModel.EditState.Shadows,
        WhiteBalance = viewModel.EditState.WhiteBalance,
        Saturation = viewModel.EditState.Saturation,
        Sharpness = viewModel.EditState.Sharpness,
        Vignette = viewModel.EditState.Vignette,
        Temperature = viewModel.EditState.Temperature,
        Tint = viewModel.EditState.Tint,
        Texture = viewModel.EditState.Texture
    };

    /// <summary>
    /// The positional arguments must follow the record's constructor order, which is the same field
    /// order used in the snapshot above.
    /// </summary>
    private static AdjustmentPreset CreateAdjustmentPreset(string name, EditState state) => new(
        name,
        state.Brightness,
        state.Contrast,
        state.Highlights,
        state.Shadows,
        state.WhiteBalance,
        state.Saturation,
        state.Sharpness,
        state.Vignette,
        state.Temperature,
        state.Tint,
        state.Texture);

    /// <summary>
    /// Contrast and Saturation default to 1 and everything else to 0; that 1 sits inside the 0 to 2
    /// range that ApplyAdjustmentPreset enforces for those two fields.
    /// </summary>
    private static AdjustmentPreset CreateDefaultAdjustmentPreset() => new(
        L("기본값", "Default"),
        0,
        1,
        0,
        0,
        0,
        1,
        0,
        0,
        0,
        0,
        0);

    /// <summary>
    /// Matches the default name in either language, trimmed and case-insensitively, so a stored
    /// preset called " default" is rejected whichever language is active. The name must not be
    /// null, because Trim is called on it.
    /// </summary>
    private static bool IsDefaultAdjustmentPresetName(string name) =>
        string.Equals(name.Trim(), "기본값", StringComparison.CurrentCultureIgnoreCase)
        || string.Equals(name.Trim(), "Default", StringComparison.CurrentCultureIgnoreCase);

    private static void CopyAdjustmentValues(EditState source, EditState target) =>
        MainViewModel.CopyAdjustments(source, target);

    /// <summary>
    /// Clamps every value as it is copied: Contrast and Saturation to 0 to 2, all other fields to
    /// -100 to 100. A hand-edited file with Brightness 250 therefore applies as 100.
    /// </summary>
    private static void ApplyAdjustmentPreset(AdjustmentPreset preset, EditState state)
    {
        state.Brightness = Math.Clamp(preset.Brightness, -100, 100);
        state.Contrast = Math.Clamp(preset.Contrast, 0, 2);
        state.Highlights = Math.Clamp(preset.Highlights, -100, 100);
        state.Shadows = Math.Clamp(preset.Shadows, -100, 100);
        state.WhiteBalance = Math.Clamp(preset.WhiteBalance, -100, 100);
        state.Saturation = Math.Clamp(preset.Saturation, 0, 2);
        state.Sharpness = Math.Clamp(preset.Sharpness, -100, 100);
        state.Vignette = Math.Clamp(preset.Vignette, -100, 100);
        state.Temperature = Math.Clamp(preset.Temperature, -100, 100);
        state.Tint = Math.Clamp(preset.Tint, -100, 100);
        state.Texture = Math.Clamp(preset.Texture, -100, 100);
    }

    /// <summary>
    /// A missing file, unreadable JSON or a null result all give an empty list. Blank or
    /// default-named entries are dropped, and names are grouped after trimming without regard to
    /// case. The last entry of a group supplies the values, while the trimmed name of the first
    /// becomes the name. So " Warm" followed by "warm" yields one preset named "Warm" holding the
    /// values of "warm". The result is sorted by name.
    /// </summary>
    private static List<AdjustmentPreset> LoadAdjustmentPresets()
    {
        try
        {
            var settingsDirectory = GetLocalSettingsDirectory();
            var path = System.IO.Path.Combine(settingsDirectory, AdjustmentPresetsFileName);
            if (!File.Exists(path)) return [];
            var presets = JsonSerializer.Deserialize<List<AdjustmentPreset>>(File.ReadAllText(path));
            return presets?.Where(preset => !string.IsNullOrWhiteSpace(preset.Name) && !IsDefaultAdjustmentPresetName(preset.Name))
                .GroupBy(preset => preset.Name.Trim(), StringComparer.CurrentCultureIgnoreCase)
                .Select(group => group.Last() with { Name = group.Key })
                .OrderBy(preset => preset.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList() ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Creates the settings directory if needed and overwrites the whole file with indented JSON.
    /// Any exception makes it return false, leaving the caller to report the failure.
    /// </summary>
    private static bool SaveAdjustmentPresets(IReadOnlyCollection<AdjustmentPreset> presets)
    {
        try
        {
            var settingsDirectory = GetLocalSettingsDirectory();
            System.IO.Directory.CreateDirectory(settingsDirectory);
            var path = System.IO.Path.Combine(settingsDirectory, AdjustmentPresetsFileName);
            File.WriteAllText(path, JsonSerializer.Serialize(presets, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts 0 to 30000; a negative starting value is raised to 0 before display.
    /// </summary>
    private static NumberBox CreateDialogNumberBox(string header, int value) => new()
    {
        Header = header,
        Minimum = 0,
        Maximum = 30000,
        SmallChange = 1,
        LargeChange = 100,
        Value = Math.Max(0, value),
        Width = 260
    };

    /// <summary>
    /// A cleared NumberBox reports NaN, which becomes 0. Other values are clamped and then rounded:
    /// 123.6 becomes 124 and 40000 becomes 30000. Math.Round's default banker's rounding turns 2.5
    /// into 2.
    /// </summary>
    private static int GetWholeNumber(NumberBox numberBox) => double.IsNaN(numberBox.Value)
        ? 0
        : (int)Math.Round(Math.Clamp(numberBox.Value, 0, 30000));

    /// <summary>
    /// The enum value goes into Tag so the selection can be read back without parsing the displayed
    /// text.
    /// </summary>
    private static void AddFrameKindItem(ComboBox comboBox, string text, FrameKind kind) =>
        comboBox.Items.Add(new ComboBoxItem { Content = text, Tag = kind });

    private static ComboBox CreateFilterComboBox(PhotoFilter selectedFilter)
    {
        var combo = new ComboBox
        {
            Header = L("필터", "Filter"),
            MinWidth = 260
        };

        // Adds one item per PhotoFilter value, in enum order, before selecting the requested one.
        foreach (PhotoFilter filter in Enum.GetValues<PhotoFilter>())
        {
            AddFilterItem(combo, GetLocalizedFilterName(filter), filter);
        }

        SelectFilterComboBoxItem(combo, selectedFilter);
        return combo;
    }

    private static void AddFilterItem(ComboBox comboBox, string text, PhotoFilter filter) =>
        comboBox.Items.Add(new ComboBoxItem { Content = text, Tag = filter });

    private static void SelectFilterComboBoxItem(ComboBox comboBox, PhotoFilter filter)
    {
        // If no item carries the filter, FirstOrDefault gives null and the combo box ends up with
        // nothing selected.
        comboBox.SelectedItem = comboBox.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(item => item.Tag is PhotoFilter value && value == filter);
    }

    private async Task PermanentlyDeleteAsync(IReadOnlyCollection<PhotoItem> items)
    {
        // One item shows its file name; several show a count such as "3 photos", and that English
        // text is used in both language variants of the title.
        var title = items.Count == 1 ? items.First().FileName : $"{items.Count} photos";
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = L($"삭제 - {title}", $"Delete - {title}"),
            Content = Message(L($"정말 {title}을(를) 완전 삭제하시겠습니까?", $"Are you sure you want to permanently delete {title}?")),
            PrimaryButtonText = L("확인", "OK"),
            CloseButtonText = L("취소", "Cancel"),
            DefaultButton = ContentDialogButton.Close
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Deletes one item at a time, and only after the user explicitly chose the primary button.
        foreach (var item in items) viewModel.PermanentlyDelete(item);
    }

    private void Preview_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        isDraggingPreview = true;
        // Positions are taken relative to Root and not to the image, so moving the image does not
        // skew the next delta.
        lastPreviewPoint = e.GetCurrentPoint(Root).Position;
        // Capturing the pointer keeps move and release events coming even after the pointer leaves
        // the image.
        PreviewImage.CapturePointer(e.Pointer);
    }

    private void Preview_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!isDraggingPreview) return;
        var current = e.GetCurrentPoint(Root).Position;
        // Adds only the change since the last event: going from (100,50) to (112,47) shifts the
        // image by +12, -3.
        PreviewTransform.TranslateX += current.X - lastPreviewPoint.X;
        PreviewTransform.TranslateY += current.Y - lastPreviewPoint.Y;
        lastPreviewPoint = current;
    }

    private void Preview_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        isDraggingPreview = false;
        PreviewImage.ReleasePointerCapture(e.Pointer);
    }

    private void Preview_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(Root);
        // The wheel zooms only while Control is held; otherwise the event is left unhandled so
        // normal scrolling goes on.
        var ctrlState = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control);
        if (!ctrlState.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
        {
            return;
        }

        var delta = point.Properties.MouseWheelDelta;
        // Only the sign of the wheel delta matters, so each event zooms a single step however far
        // the wheel turned.
        if (delta > 0) viewModel.ZoomIn(); else viewModel.ZoomOut();
        e.Handled = true;
    }
    private void BuildAdjustmentButtons()
    {
        // Both the panel and the lookup dictionary are emptied, so rebuilding never duplicates
        // buttons or leaves stale entries.
        AdjustmentButtonPanel.Children.Clear();
        adjustmentButtons.Clear();

        foreach (var definition in AdjustmentDefinitions)
        {
            var title = GetAdjustmentTitle(definition.Kind);
            var button = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton
            {
                Style = (Microsoft.UI.Xaml.Style)Resources["AdjustmentToggleButtonStyle"],
                Width = definition.ButtonWidth,
                Tag = definition.Kind
            };
            var icon = CreateAdjustmentIcon(definition.Kind);
            // The stack panel and the label share the button width, so long titles stay on one
            // line and are trimmed with an ellipsis.
            button.Content = new Microsoft.UI.Xaml.Controls.StackPanel
            {
                Width = definition.ButtonWidth,
                Spacing = 2,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                Children =
                {
                    icon,
                    new Microsoft.UI.Xaml.Controls.TextBlock
                    {
                        Text = title,
                        Width = definition.ButtonWidth,
                        FontSize = 12,
                        MaxLines = 1,
                        TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center,
                        TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
                        TextWrapping = Microsoft.UI.Xaml.TextWrapping.NoWrap
                    }
                }
            };
            // The automation name and the tooltip carry the full title, which may be cut short on
            // screen.
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, title);
            Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(button, title);
            button.Click += AdjustmentButton_Click;
            adjustmentButtons[button] = definition.Kind;
            AdjustmentButtonPanel.Children.Add(button);
        }
    }

    /// <summary>
    /// Each icon is drawn on a 30 by 30 canvas centred at (15,15), and the Viewbox scales it down
    /// to 28 by 28. Shapes are added in order, so later ones are drawn on top of earlier ones.
    /// </summary>
    private static UIElement CreateAdjustmentIcon(AdjustmentKind kind)
    {
        var canvas = new Canvas
        {
            Width = 30,
            Height = 30,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
        };
        switch (kind)
        {
            case AdjustmentKind.Exposure:
                AddStripedDisc(canvas, 9, 6.8, 12.8, Brush(42, 42, 42), Brush(232, 232, 232), Brush(228, 228, 228), true);
                break;
            case AdjustmentKind.Contrast:
                AddEllipse(canvas, 8.4, 8.4, 13.2, null, Brush(38, 38, 38), 1.4);
                AddHalfDisc(canvas, true, Brush(238, 238, 238), 6.6);
                AddHorizontalStripes(canvas, 15, 15, 6.6, Brush(195, 195, 195), 0.65);
                AddLine(canvas, 15, 8.4, 15, 21.6, Brush(218, 218, 218), 1);
                break;
            case AdjustmentKind.Highlights:
                AddEllipse(canvas, 8, 8, 14, Brush(242, 242, 242), Brush(36, 36, 36), 1.2);
                AddHalfDisc(canvas, true, Brush(245, 245, 245), 7);
                AddLine(canvas, 15, 8, 15, 22, Brush(224, 224, 224), .9);
                break;
            case AdjustmentKind.Shadows:
                AddEllipse(canvas, 12.3, 12.3, 5.4, null, Brush(242, 242, 242), 1.4);
                AddRadialDots(canvas, 15, 15, 7.1, 1.4, Brush(242, 242, 242));
                break;
            case AdjustmentKind.WhiteBalance:
                AddEllipse(canvas, 8.4, 8.4, 13.2, null, Brush(242, 242, 242), 1.4);
                AddEllipse(canvas, 13.1, 13.1, 3.8, null, Brush(36, 36, 36), 1.4);
                break;
            case AdjustmentKind.Saturation:
                // The four quarter slices run from -90 to 270 degrees, and an outline-only ring is
                // drawn over their edge.
                AddPieSlice(canvas, 15, 15, 6.9, -90, 0, Brush(238, 65, 87));
                AddPieSlice(canvas, 15, 15, 6.9, 0, 90, Brush(249, 206, 49));
                AddPieSlice(canvas, 15, 15, 6.9, 90, 180, Brush(42, 195, 105));
                AddPieSlice(canvas, 15, 15, 6.9, 180, 270, Brush(70, 115, 255));
                AddEllipse(canvas, 8.1, 8.1, 13.8, Brush(235, 235, 235), null, 0.8);
                break;
            case AdjustmentKind.Sharpness:
                AddTriangle(canvas, 9.4, 21.2, 21.4, 21.2, 19.2, 8.8, Brush(242, 242, 242));
                AddLine(canvas, 14.1, 18.2, 18.1, 14.1, Brush(205, 205, 205), 1);
                break;
            case AdjustmentKind.Vignette:
                AddEllipse(canvas, 7, 7, 16, null, Brush(44, 44, 44), 1.4);
                AddEllipse(canvas, 9.2, 9.2, 11.6, null, Brush(92, 92, 92), 1.4);
                AddEllipse(canvas, 11.8, 11.8, 6.4, null, Brush(172, 172, 172), 1.4);
                break;
            case AdjustmentKind.Temperature:
                AddLine(canvas, 15, 8.2, 15, 18, Brush(242, 242, 242), 1.7);
                AddEllipse(canvas, 12.2, 16.4, 5.6, Brush(242, 242, 242), null, 1.4);
                AddEllipse(canvas, 13.6, 17.8, 2.8, null, Brush(242, 242, 242), 1.4);
                break;
            case AdjustmentKind.Tint:
                AddDroplet(canvas);
                break;
            case AdjustmentKind.Texture:
                AddTriangle(canvas, 9, 21, 21, 21, 19, 9, Brush(242, 242, 242));
                AddLine(canvas, 11.8, 19, 18.5, 12.3, Brush(242, 242, 242), 1.1);
                break;
            case AdjustmentKind.Reset:
                AddResetArrow(canvas);
                break;
        }
        // The outer ring is added last so it lies over every glyph. Contrast gets a yellow ring
        // with a thicker stroke; every other icon gets a light grey ring.
        var border = kind == AdjustmentKind.Contrast ? Brush(245, 218, 35) : Brush(232, 232, 232);
        AddEllipse(canvas, 3, 3, 24, border, null, kind == AdjustmentKind.Contrast ? 1.6 : 1.2);
        return new Microsoft.UI.Xaml.Controls.Viewbox { Width = 28, Height = 28, Child = canvas };
    }

    /// <summary>
    /// left and top give the corner of the bounding square, so a circle centred at 15 with size
    /// 13.2 needs left = 15 - 6.6 = 8.4.
    /// </summary>
    private static void AddEllipse(Canvas canvas, double left, double top, double size, Brush? stroke, Brush? fill, double strokeThickness = 1.4)
    {
        var ellipse = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = size, Height = size, Stroke = stroke, Fill = fill, StrokeThickness = strokeThickness };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(ellipse, left);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(ellipse, top);
        canvas.Children.Add(ellipse);
    }

    private static void AddLine(Canvas canvas, double x1, double y1, double x2, double y2, Brush stroke, double strokeThickness)
    {
        // Round caps make the short strokes look softer at this small icon size.
        canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = stroke, StrokeThickness = strokeThickness, StrokeStartLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round, StrokeEndLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round });
    }

    private static void AddHalfDisc(Canvas canvas, bool rightHalf, Brush fill, double radius = 7)
    {
        // The figure starts at the top of a circle centred at (15,15). With radius 6.6 it arcs
        // from (15,8.4) to (15,21.6): clockwise gives the right half, counterclockwise the left. A
        // straight line then closes it along the vertical diameter.
        var figure = new Microsoft.UI.Xaml.Media.PathFigure { StartPoint = new Point(15, 15 - radius), IsClosed = true };
        figure.Segments.Add(new Microsoft.UI.Xaml.Media.ArcSegment { Point = new Point(15, 15 + radius), Size = new Size(radius, radius), SweepDirection = rightHalf ? Microsoft.UI.Xaml.Media.SweepDirection.Clockwise : Microsoft.UI.Xaml.Media.SweepDirection.Counterclockwise });
        figure.Segments.Add(new Microsoft.UI.Xaml.Media.LineSegment { Point = new Point(15, 15 - radius) });
        var geometry = new Microsoft.UI.Xaml.Media.PathGeometry();
        geometry.Figures.Add(figure);
        canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = geometry, Fill = fill });
    }
}
