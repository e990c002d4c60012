/*
 * Holds static settings for the main page: a bound on parallel image loads, an ordered table of
 * adjustment kinds with button widths, and a test that picks out the frame combo item whose tag
 * matches the view model's current frame kind.
 */
using System.Collections.Concurrent;
using System.Windows.Input;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Markup;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Services.Maps;
using Windows.Storage.Streams;
using WinRT.Interop;
using PhotoStudio.Controls;
using PhotoStudio.Models;
using PhotoStudio.ViewModels;
using PhotoStudio.Services;

namespace PhotoStudio.Views;

public sealed partial class MainView : Page
{
    /// <summary>
    /// Half the logical processors, kept between 1 and 4: 1 core gives 0, raised to 1; 6 gives 3;
    /// 16 gives 8, capped at 4.
    /// </summary>
    private static readonly int ImageLoadParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    /// <summary>
    /// Only WhiteBalance overrides the default width of 72, with 98.
    /// </summary>
    private static readonly AdjustmentDefinition[] AdjustmentDefinitions =
    [
        new(AdjustmentKind.Exposure),
        new(AdjustmentKind.Contrast),
        new(AdjustmentKind.Highlights),
        new(AdjustmentKind.Shadows),
        new(AdjustmentKind.WhiteBalance, ButtonWidth: 98),
        new(AdjustmentKind.Saturation),
        new(AdjustmentKind.Sharpness),
        new(AdjustmentKind.Vignette),
        new(AdjustmentKind.Temperature),
        new(AdjustmentKind.Tint),
        new(AdjustmentKind.Texture)
    ];
    private bool IsFrameKindSelected(KeyValuePair<Microsoft.UI.Xaml.Controls.ComboBoxItem, int> entry)
    {
        // A Tag that is null or not a FrameKind gives false; the pair's int value is not checked.
        return entry.Key.Tag is FrameKind kind && kind == viewModel.FrameOptions.Kind;
    }

    private sealed record AdjustmentDefinition(AdjustmentKind Kind, double ButtonWidth = 72);
}
