/*
 * Draws small vector icons onto Canvas elements and drives the adjustment panel, where toggle
 * buttons choose an AdjustmentKind and a slider and number box edit that kind's value in
 * viewModel.EditState. User edits from either control are written once to EditState through
 * ApplyAdjustmentValue and read back through GetAdjustmentValue. The isSyncingAdjustmentSlider and
 * isSyncingAdjustmentNumberBox flags mark changes made by code, so each handler can tell those
 * apart from user input and no change echoes back into EditState. Contrast and saturation are
 * stored as multipliers around 1 but shown as -100..100 percentages, while the other kinds pass
 * through unchanged. The same partial also handles zoom, reset, theme switching, the support
 * dialog, drag-over and exporting to a picked folder.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;

using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;

using PhotoStudio.Controls;
using PhotoStudio.Models;
using PhotoStudio.ViewModels;
using PhotoStudio.Services;

using WinRT.Interop;

using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace PhotoStudio.Views;

public sealed partial class MainView : Page
{
    /// <summary>
    /// Builds a closed wedge that starts at the center, runs a straight line out to the start
    /// angle, then arcs clockwise to the end angle before closing back to the center. Angles follow
    /// PointOnCircle, so with center (15,15) and radius 10, a slice from 0 to 90 degrees spans
    /// (25,15) to (15,25), the lower-right quarter.
    /// </summary>
    private static void AddPieSlice(Canvas canvas, double centerX, double centerY, double radius, double startDegrees, double endDegrees, Brush fill)
    {
        var start = PointOnCircle(centerX, centerY, radius, startDegrees);
        var end = PointOnCircle(centerX, centerY, radius, endDegrees);
        var figure = new PathFigure
        {
            StartPoint = new Windows.Foundation.Point(centerX, centerY),
            IsClosed = true
        };
        figure.Segments.Add(new LineSegment { Point = start });
        figure.Segments.Add(new ArcSegment
        {
            Point = end,
            Size = new Windows.Foundation.Size(radius, radius),
            SweepDirection = SweepDirection.Clockwise
        });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        canvas.Children.Add(new Path
        {
            Data = geometry,
            Fill = fill
        });
    }

    /// <summary>
    /// The disc is added before the stripes, so the stripes draw on top of its fill. The stripe
    /// radius is 1.8 units smaller than the disc so stripe ends stay inside the outline.
    /// </summary>
    private static void AddStripedDisc(Canvas canvas, double left, double top, double size, Brush fill, Brush stroke, Brush stripe, bool horizontal)
    {
        AddEllipse(canvas, left, top, size, stroke, fill, 0.9);
        var centerX = left + size / 2;
        var centerY = top + size / 2;
        var radius = size / 2 - 1.8;
        if (horizontal)
        {
            AddHorizontalStripes(canvas, centerX, centerY, radius, stripe, 0.65);
            return;
        }

        // Vertical stripes are spaced 2.2 units apart and start and stop 1 unit in from the left
        // and right edges of the stripe circle.
        for (var x = centerX - radius + 1; x <= centerX + radius - 1; x += 2.2)
        {
            var dx = x - centerX;
            // Half the chord length at horizontal offset dx keeps each stripe inside the circle.
            // For example, radius 5 and dx 3 give half 4, so the line runs from centerY-4 to
            // centerY+4. Math.Max(0, …) keeps a slightly negative rounding result from reaching
            // Math.Sqrt and producing NaN.
            var half = Math.Sqrt(Math.Max(0, radius * radius - dx * dx));
            AddLine(canvas, x, centerY - half, x, centerY + half, stripe, 0.65);
        }
    }

    /// <summary>
    /// Horizontal version of the striping in AddStripedDisc. Each row at offset dy from the center
    /// is cut to the circle's chord and drawn with the given thickness.
    /// </summary>
    private static void AddHorizontalStripes(Canvas canvas, double centerX, double centerY, double radius, Brush stripe, double strokeThickness)
    {
        for (var y = centerY - radius + 1; y <= centerY + radius - 1; y += 2.2)
        {
            var dy = y - centerY;
            var half = Math.Sqrt(Math.Max(0, radius * radius - dy * dy));
            AddLine(canvas, centerX - half, y, centerX + half, y, stripe, strokeThickness);
        }
    }

    /// <summary>
    /// Draws only a rounded-join outline. The fill is a fully transparent brush rather than none.
    /// </summary>
    private static void AddTriangle(Canvas canvas, double x1, double y1, double x2, double y2, double x3, double y3, Brush stroke)
    {
        canvas.Children.Add(new Polygon
        {
            Points =
            {
                new Windows.Foundation.Point(x1, y1),
                new Windows.Foundation.Point(x2, y2),
                new Windows.Foundation.Point(x3, y3)
            },
            Stroke = stroke,
            StrokeThickness = 1.4,
            Fill = TransparentBrush(),
            StrokeLineJoin = PenLineJoin.Round
        });
    }

    /// <summary>
    /// Places eight dots at 45-degree intervals around the circle. Each dot is offset by half its
    /// size so that it is centered on the computed point rather than hanging from its top-left
    /// corner.
    /// </summary>
    private static void AddRadialDots(Canvas canvas, double centerX, double centerY, double radius, double dotSize, Brush fill)
    {
        for (var degrees = 0; degrees < 360; degrees += 45)
        {
            var point = PointOnCircle(centerX, centerY, radius, degrees);
            AddEllipse(canvas, point.X - dotSize / 2, point.Y - dotSize / 2, dotSize, null, fill, 1.4);
        }
    }

    /// <summary>
    /// Hard-coded droplet built from four cubic Bézier segments. It starts at the tip (15,8),
    /// curves down the left side to the bottom point (15,23), and comes back up the right side to
    /// the tip, mirrored about x = 15.
    /// </summary>
    private static void AddDroplet(Canvas canvas)
    {
        var figure = new PathFigure
        {
            StartPoint = new Windows.Foundation.Point(15, 8),
            IsClosed = true
        };
        // Control points on the left half mirror those on the right half about x = 15, which keeps
        // the shape symmetric.
        figure.Segments.Add(new BezierSegment { Point1 = new Windows.Foundation.Point(11.2, 12), Point2 = new Windows.Foundation.Point(10, 15.3), Point3 = new Windows.Foundation.Point(10, 18.2) });
        figure.Segments.Add(new BezierSegment { Point1 = new Windows.Foundation.Point(10, 21.1), Point2 = new Windows.Foundation.Point(12.2, 23), Point3 = new Windows.Foundation.Point(15, 23) });
        figure.Segments.Add(new BezierSegment { Point1 = new Windows.Foundation.Point(17.8, 23), Point2 = new Windows.Foundation.Point(20, 21.1), Point3 = new Windows.Foundation.Point(20, 18.2) });
        figure.Segments.Add(new BezierSegment { Point1 = new Windows.Foundation.Point(20, 15.3), Point2 = new Windows.Foundation.Point(18.8, 12), Point3 = new Windows.Foundation.Point(15, 8) });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        canvas.Children.Add(new Path
        {
            Data = geometry,
            Stroke = Brush(242, 242, 242),
            StrokeThickness = 1.3,
            Fill = Brush(116, 82, 156)
        });
    }

    /// <summary>
    /// Draws a circular arrow as an open, unfilled arc plus a separate three-point polyline that
    /// forms the arrowhead near the arc's end at (11.2,21).
    /// </summary>
    private static void AddResetArrow(Canvas canvas)
    {
        var figure = new PathFigure
        {
            StartPoint = new Windows.Foundation.Point(21.5, 14.5)
        };
        // IsLargeArc picks the long way round between the two endpoints on a radius-7 circle, so
        // the arc covers most of a full turn.
        figure.Segments.Add(new ArcSegment
        {
            Point = new Windows.Foundation.Point(11.2, 21),
            Size = new Windows.Foundation.Size(7, 7),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = true
        });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        canvas.Children.Add(new Path
        {
            Data = geometry,
            Stroke = Brush(242, 242, 242),
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        });
        canvas.Children.Add(new Polyline
        {
            Points =
            {
                new Windows.Foundation.Point(10.8, 16.8),
                new Windows.Foundation.Point(10.5, 21.1),
                new Windows.Foundation.Point(14.8, 20.7)
            },
            Stroke = Brush(242, 242, 242),
            StrokeThickness = 1.5,
            StrokeLineJoin = PenLineJoin.Round
        });
    }

    /// <summary>
    /// Converts degrees to radians and returns the point at that angle. Screen Y grows downward, so
    /// angles increase clockwise on screen. For example, center (15,15), radius 10 and 90 degrees
    /// give (15,25), directly below the center.
    /// </summary>
    private static Windows.Foundation.Point PointOnCircle(double centerX, double centerY, double radius, double degrees)
    {
        var radians = degrees * Math.PI / 180;
        return new Windows.Foundation.Point(centerX + radius * Math.Cos(radians), centerY + radius * Math.Sin(radians));
    }

    /// <summary>
    /// Start (0,0) and end (0,1) run the gradient from the top edge to the bottom edge of the
    /// painted element's bounds, with the middle color exactly halfway.
    /// </summary>
    private static Brush CreateVerticalBrush(Color top, Color middle, Color bottom)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(0, 1)
        };
        brush.GradientStops.Add(new GradientStop { Color = top, Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = middle, Offset = 0.5 });
        brush.GradientStops.Add(new GradientStop { Color = bottom, Offset = 1 });
        return brush;
    }

    /// <summary>
    /// Opaque solid brush. Each call creates a new brush instance.
    /// </summary>
    private static SolidColorBrush Brush(byte red, byte green, byte blue)
    {
        return new SolidColorBrush(Color(red, green, blue));
    }

    /// <summary>
    /// Alpha 0 makes the color fully transparent whatever the RGB parts are.
    /// </summary>
    private static SolidColorBrush TransparentBrush()
    {
        return new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
    }

    /// <summary>
    /// This method shares its name with the Color type, so inside this class the struct's factory
    /// has to be reached through the full name Windows.UI.Color.FromArgb. Alpha is fixed at 255.
    /// </summary>
    private static Color Color(byte red, byte green, byte blue)
    {
        return Windows.UI.Color.FromArgb(255, red, green, blue);
    }

    private void AdjustmentButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignores any sender that is not a ToggleButton registered in adjustmentButtons.
        if (sender is ToggleButton button && adjustmentButtons.TryGetValue(button, out var kind))
        {
            SelectAdjustment(kind);
        }
    }

    /// <summary>
    /// Ignores events raised while the view is still being set up.
    /// </summary>
    private void AdjustmentValueSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (!isViewInitialized)
        {
            return;
        }

        // A change made by code under the slider flag is only mirrored into the number box. It is
        // not written to EditState again.
        if (isSyncingAdjustmentSlider)
        {
            UpdateAdjustmentValueBox(e.NewValue);
            return;
        }

        // A user change goes to EditState first, then to the number box.
        ApplyActiveAdjustmentValue(e.NewValue);
        UpdateAdjustmentValueBox(e.NewValue);
    }

    private void AdjustmentValueNumberBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs e)
    {
        // Skips programmatic updates from either sync flag, the Reset kind (which has no value),
        // and NaN, which a NumberBox reports when its text is cleared.
        if (!isViewInitialized || isSyncingAdjustmentSlider || isSyncingAdjustmentNumberBox || activeAdjustmentKind == AdjustmentKind.Reset || double.IsNaN(e.NewValue))
        {
            return;
        }

        // Typed values are clamped to the slider's range. For example, 250 becomes 100 for the
        // -100..100 range.
        var value = Math.Clamp(e.NewValue, AdjustmentValueSlider.Minimum, AdjustmentValueSlider.Maximum);
        // The slider is moved under the slider flag so its own ValueChanged handler only refreshes
        // the number box. The value is then applied to EditState once, below.
        isSyncingAdjustmentSlider = true;
        try
        {
            AdjustmentValueSlider.Value = value;
        }
        finally
        {
            isSyncingAdjustmentSlider = false;
        }

        ApplyActiveAdjustmentValue(value);
    }

    private void AdjustmentValueSlider_PointerWheelChanged(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        ChangeActiveAdjustmentByWheel(e);
    }

    /// <summary>
    /// Only acts when the wheel event is not already handled. This stops one notch from stepping
    /// twice when the slider handler has already marked the event handled.
    /// </summary>
    private void AdjustmentPanel_PointerWheelChanged(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!e.Handled)
        {
            ChangeActiveAdjustmentByWheel(e);
        }
    }

    /// <summary>
    /// Makes kind the active adjustment, checks only its button, and reconfigures both controls for
    /// it. Reset stays active after being chosen, but its controls are disabled and every value
    /// path ignores it.
    /// </summary>
    private void SelectAdjustment(AdjustmentKind kind)
    {
        activeAdjustmentKind = kind;
        foreach (var (button, buttonKind) in adjustmentButtons)
        {
            button.IsChecked = buttonKind == kind;
        }

        // Choosing Reset restores the original edits at once, before the controls are
        // reconfigured.
        if (kind == AdjustmentKind.Reset)
        {
            ResetCurrentAdjustments();
        }

        var title = GetAdjustmentTitle(kind);
        AdjustmentTitleText.Text = title;

        var range = GetAdjustmentRange(kind);
        // Everything runs under the slider flag because changing Minimum, Maximum or Value can
        // raise ValueChanged, and those changes must not be written to EditState. Minimum and
        // Maximum are set before Value so the new value is not clamped into the previous kind's
        // range.
        isSyncingAdjustmentSlider = true;
        try
        {
            AdjustmentValueSlider.IsEnabled = kind != AdjustmentKind.Reset;
            AdjustmentValueSlider.Minimum = range.Minimum;
            AdjustmentValueSlider.Maximum = range.Maximum;
            AdjustmentValueSlider.SmallChange = range.SmallChange;
            AdjustmentValueSlider.LargeChange = range.LargeChange;
            AdjustmentValueSlider.StepFrequency = range.Step;
            AdjustmentValueSlider.Value = GetAdjustmentValue(kind);
            AdjustmentValueNumberBox.IsEnabled = kind != AdjustmentKind.Reset;
            AdjustmentValueNumberBox.Minimum = range.Minimum;
            AdjustmentValueNumberBox.Maximum = range.Maximum;
            AdjustmentValueNumberBox.SmallChange = range.SmallChange;
            AdjustmentValueNumberBox.LargeChange = range.LargeChange;
        }
        finally
        {
            isSyncingAdjustmentSlider = false;
        }

        // Refreshes the number box even if Value did not change, because in that case the slider
        // raises no ValueChanged event to do it.
        UpdateAdjustmentValueBox(AdjustmentValueSlider.Value);
    }

    /// <summary>
    /// Moves the slider to the EditState value when propertyName names the property behind the
    /// active kind. Names of unrelated properties, and calls made while a slider sync is already in
    /// progress, are ignored.
    /// </summary>
    private void SyncAdjustmentSliderToState(string? propertyName)
    {
        if (isSyncingAdjustmentSlider || !IsActiveAdjustmentProperty(propertyName))
        {
            return;
        }

        isSyncingAdjustmentSlider = true;
        try
        {
            AdjustmentValueSlider.Value = GetAdjustmentValue(activeAdjustmentKind);
        }
        finally
        {
            isSyncingAdjustmentSlider = false;
        }

        UpdateAdjustmentValueBox(AdjustmentValueSlider.Value);
    }

    private void ChangeActiveAdjustmentByWheel(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Under Reset the wheel event is still marked handled, so it goes no further, but nothing
        // changes.
        if (activeAdjustmentKind == AdjustmentKind.Reset)
        {
            e.Handled = true;
            return;
        }

        // A positive delta (wheel away from the user) steps up. Any other delta, including zero,
        // steps down.
        var direction = e.GetCurrentPoint(Root).Properties.MouseWheelDelta > 0 ? 1 : -1;
        var step = GetAdjustmentWheelStep(activeAdjustmentKind);
        // Example: Temperature at 98, wheel up with step 5 gives 103, which is clamped to 100.
        // Setting the slider outside any sync flag lets the slider's ValueChanged handler write
        // the value to EditState and update the number box.
        var value = Math.Clamp(AdjustmentValueSlider.Value + direction * step, AdjustmentValueSlider.Minimum, AdjustmentValueSlider.Maximum);
        AdjustmentValueSlider.Value = value;
        e.Handled = true;
    }

    private void ApplyActiveAdjustmentValue(double value)
    {
        ApplyAdjustmentValue(viewModel.EditState, activeAdjustmentKind, value);
    }

    /// <summary>
    /// Converts a panel value to its EditState field. Contrast becomes a multiplier, so 25 gives
    /// 1.25 and -100 gives 0. Saturation does the same but is floored at 0. The other kinds are
    /// stored as given, and Reset or any unlisted kind leaves editState untouched.
    /// </summary>
    private static void ApplyAdjustmentValue(EditState editState, AdjustmentKind kind, double value)
    {
        switch (kind)
        {
            case AdjustmentKind.Exposure:
                editState.Brightness = value;
                break;
            case AdjustmentKind.Contrast:
                editState.Contrast = 1 + value / 100.0;
                break;
            case AdjustmentKind.Highlights:
                editState.Highlights = value;
                break;
            case AdjustmentKind.Shadows:
                editState.Shadows = value;
                break;
            case AdjustmentKind.WhiteBalance:
                editState.WhiteBalance = value;
                break;
            case AdjustmentKind.Saturation:
                editState.Saturation = Math.Max(0, 1 + value / 100.0);
                break;
            case AdjustmentKind.Sharpness:
                editState.Sharpness = value;
                break;
            case AdjustmentKind.Vignette:
                editState.Vignette = value;
                break;
            case AdjustmentKind.Temperature:
                editState.Temperature = value;
                break;
            case AdjustmentKind.Tint:
                editState.Tint = value;
                break;
            case AdjustmentKind.Texture:
                editState.Texture = value;
                break;
        }
    }

    private double GetAdjustmentValue(AdjustmentKind kind)
    {
        return GetAdjustmentValue(viewModel.EditState, kind);
    }

    /// <summary>
    /// Inverse of ApplyAdjustmentValue. For example, Contrast 1.25 reads back as 25. Kinds without
    /// a mapping, including Reset, read as 0.
    /// </summary>
    private static double GetAdjustmentValue(EditState editState, AdjustmentKind kind)
    {
        return kind switch
        {
            AdjustmentKind.Exposure => editState.Brightness,
            AdjustmentKind.Contrast => (editState.Contrast - 1) * 100.0,
            AdjustmentKind.Highlights => editState.Highlights,
            AdjustmentKind.Shadows => editState.Shadows,
            AdjustmentKind.WhiteBalance => editState.WhiteBalance,
            AdjustmentKind.Saturation => (editState.Saturation - 1) * 100.0,
            AdjustmentKind.Sharpness => editState.Sharpness,
            AdjustmentKind.Vignette => editState.Vignette,
            AdjustmentKind.Temperature => editState.Temperature,
            AdjustmentKind.Tint => editState.Tint,
            AdjustmentKind.Texture => editState.Texture,
            _ => 0
        };
    }

    /// <summary>
    /// Reset has a title even though it has no value mapping. Any kind not listed gets an empty
    /// title.
    /// </summary>
    private string GetAdjustmentTitle(AdjustmentKind kind)
    {
        return kind switch
        {
            AdjustmentKind.Exposure => L("노출", "Exposure"),
            AdjustmentKind.Contrast => L("대비", "Contrast"),
            AdjustmentKind.Highlights => L("하이라이트", "Highlights"),
            AdjustmentKind.Shadows => L("그림자", "Shadows"),
            AdjustmentKind.WhiteBalance => L("화이트 밸런스", "White balance"),
            AdjustmentKind.Saturation => L("채도", "Saturation"),
            AdjustmentKind.Sharpness => L("선명도", "Sharpness"),
            AdjustmentKind.Vignette => L("비네팅", "Vignette"),
            AdjustmentKind.Temperature => L("온도", "Temperature"),
            AdjustmentKind.Tint => L("색조", "Tint"),
            AdjustmentKind.Texture => L("구조", "Texture"),
            AdjustmentKind.Reset => L("리셋", "Reset"),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Every editable kind shares a -100..100 range that moves by 1 per small step and 10 per large
    /// step. Reset and any other kind get a placeholder 0..1 range, since their controls are
    /// disabled.
    /// </summary>
    private static (double Minimum, double Maximum, double SmallChange, double LargeChange, double Step) GetAdjustmentRange(AdjustmentKind kind)
    {
        return kind switch
        {
            AdjustmentKind.Exposure or
            AdjustmentKind.Contrast or
            AdjustmentKind.Highlights or
            AdjustmentKind.Shadows or
            AdjustmentKind.WhiteBalance or
            AdjustmentKind.Saturation or
            AdjustmentKind.Sharpness or
            AdjustmentKind.Vignette or
            AdjustmentKind.Temperature or
            AdjustmentKind.Tint or
            AdjustmentKind.Texture => (-100, 100, 1, 10, 1),
            _ => (0, 1, 0.01, 0.1, 0.01)
        };
    }

    /// <summary>
    /// WhiteBalance, Temperature and Tint move 5 per wheel notch, and every other kind moves 2. For
    /// example, Exposure at 0 reaches 2 after one notch up.
    /// </summary>
    private static double GetAdjustmentWheelStep(AdjustmentKind kind)
    {
        return kind is AdjustmentKind.WhiteBalance or AdjustmentKind.Temperature or AdjustmentKind.Tint
            ? 5
            : 2;
    }

    /// <summary>
    /// Pairs each kind with the EditState property that ApplyAdjustmentValue writes for it, so
    /// Exposure matches Brightness. A new kind has to be added consistently here, in both value
    /// switches and in GetAdjustmentRange.
    /// </summary>
    private bool IsActiveAdjustmentProperty(string? propertyName)
    {
        return activeAdjustmentKind switch
        {
            AdjustmentKind.Exposure => propertyName == nameof(EditState.Brightness),
            AdjustmentKind.Contrast => propertyName == nameof(EditState.Contrast),
            AdjustmentKind.Highlights => propertyName == nameof(EditState.Highlights),
            AdjustmentKind.Shadows => propertyName == nameof(EditState.Shadows),
            AdjustmentKind.WhiteBalance => propertyName == nameof(EditState.WhiteBalance),
            AdjustmentKind.Saturation => propertyName == nameof(EditState.Saturation),
            AdjustmentKind.Sharpness => propertyName == nameof(EditState.Sharpness),
            AdjustmentKind.Vignette => propertyName == nameof(EditState.Vignette),
            AdjustmentKind.Temperature => propertyName == nameof(EditState.Temperature),
            AdjustmentKind.Tint => propertyName == nameof(EditState.Tint),
            AdjustmentKind.Texture => propertyName == nameof(EditState.Texture),
            _ => false
        };
    }

    private void UpdateAdjustmentValueBox(double value)
    {
        // Raises the number-box flag so that AdjustmentValueNumberBox_ValueChanged ignores this
        // programmatic change.
        isSyncingAdjustmentNumberBox = true;
        try
        {
            AdjustmentValueNumberBox.Value = value;
        }
        finally
        {
            isSyncingAdjustmentNumberBox = false;
        }
    }

    private void ResetCurrentAdjustments()
    {
        // The restore command runs only if it reports it can execute. The preview translation is
        // cleared and the filter combo box is resynchronized either way.
        if (viewModel.RestoreOriginalCommand.CanExecute(null))
        {
            viewModel.RestoreOriginalCommand.Execute(null);
        }

        PreviewTransform.TranslateX = 0;
        PreviewTransform.TranslateY = 0;
        SyncPhotoFilterComboBoxToState();
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        viewModel.ZoomIn();
    }

    private void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        viewModel.ZoomOut();
    }

    private void ResetEdits_Click(object sender, RoutedEventArgs e)
    {
        ResetCurrentAdjustments();
    }

    private void Root_DragOver(object sender, DragEventArgs e)
    {
        // Accepts any drag as a copy without inspecting what is being dragged.
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
    }

    private void DarkModeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The theme applied to Root comes from the flag after it has been toggled.
        viewModel.IsDarkMode = !viewModel.IsDarkMode;
        Root.RequestedTheme = viewModel.IsDarkMode ? ElementTheme.Dark : ElementTheme.Light;
        UpdateDarkModeMenuItemText();
    }

    private async void Support_Click(object sender, RoutedEventArgs e)
    {
        // A ContentDialog in WinUI 3 needs its XamlRoot set before it can be shown.
        var dialog = new ContentDialog
        {
            Title = L("지원", "Support"),
            Content = "Custom UI sample",
            CloseButtonText = L("확인", "OK"),
            XamlRoot = Content.XamlRoot
        };

        await dialog.ShowAsync();
    }

    private async void ExportChecked_Click(object sender, RoutedEventArgs e)
    {
        // Copies the checked photos into an array before awaiting, so later changes to the checked
        // set do not alter this export. An empty set only sets a status message and never opens
        // the folder picker.
        var targets = viewModel.CheckedPhotos.ToArray();
        if (targets.Length == 0)
        {
            viewModel.StatusMessage = L("체크된 사진이 없습니다.", "There are no checked photos.");
            return;
        }

        var folderPath = await PickExportFolderAsync();
        // A cancelled folder pick returns null and ends the export without a message.
        if (folderPath is null)
        {
            return;
        }

        await ExportPhotosWithProgressAsync(targets, folderPath, L("체크 항목을 내보내는 중입니다", "Exporting checked photos"));
    }

    private async void ExportCurrent_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no photo is selected.
        if (viewModel.SelectedPhoto is null)
        {
            return;
        }

        var folderPath = await PickExportFolderAsync();
        if (folderPath is null)
        {
            return;
        }

        await ExportPhotosWithProgressAsync(new[] { viewModel.SelectedPhoto }, folderPath, L("현재 파일을 내보내는 중입니다", "Exporting current file"));
    }
    
    /// <summary>
    /// Returns the chosen folder's path, or null if the picker is cancelled.
    /// </summary>
    private async Task<string?> PickExportFolderAsync()
    {
        var picker = new FolderPicker();
        // A FolderPicker needs at least one file type filter, and "*" accepts all types.
        picker.FileTypeFilter.Add("*");
        // In a desktop WinUI app the picker has to be tied to a window handle before it is shown.
        // If the main window does not exist yet, this throws instead of showing an unowned picker.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(((App)Application.Current).MainWindow ?? throw new InvalidOperationException("Main window is not initialized.")));
        var folder = await picker.PickSingleFolderAsync();
        return folder?.Path;
    }

    private void FrameOptions_Click(object sender, RoutedEventArgs e)
    {
        // Opens FrameTip each time it is clicked.
        FrameTip.IsOpen = true;
    }
}
