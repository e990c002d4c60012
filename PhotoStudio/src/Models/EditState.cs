/*
 * Holds the photo's current edit settings as observable fields. The toolkit's ObservableProperty
 * attribute generates a public property for each field that raises change notifications, so
 * anything bound to it sees updates. Reset puts every setting back to its starting value in one
 * call.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PhotoStudio.Models;

public partial class EditState : ObservableObject
{
    [ObservableProperty] private int rotationDegrees;
    [ObservableProperty] private double brightness;
    /// <summary>
    /// Contrast and saturation start at 1, not 0 like the other numeric adjustments, and Reset
    /// restores that same 1.
    /// </summary>
    [ObservableProperty] private double contrast = 1;
    [ObservableProperty] private double highlights;
    [ObservableProperty] private double shadows;
    [ObservableProperty] private double whiteBalance;
    [ObservableProperty] private double saturation = 1;
    [ObservableProperty] private double sharpness;
    [ObservableProperty] private double vignette;
    [ObservableProperty] private double temperature;
    [ObservableProperty] private double tint;
    [ObservableProperty] private double texture;
    [ObservableProperty] private PhotoFilter filter;
    [ObservableProperty] private string overlayText = string.Empty;
    [ObservableProperty] private string watermarkText = string.Empty;
    [ObservableProperty] private bool dateStampEnabled;
    [ObservableProperty] private bool resizeEnabled;
    [ObservableProperty] private int resizeWidth;
    [ObservableProperty] private int resizeHeight;
    [ObservableProperty] private bool resizeKeepAspect = true;

    /// <summary>
    /// Assigns through the generated properties, not the fields, so each value that actually
    /// changes raises its notification. The numeric, text and flag settings return to their field
    /// initializers, and Filter is set to PhotoFilter.None.
    /// </summary>
    public void Reset()
    {
        RotationDegrees = 0;
        Brightness = 0;
        Contrast = 1;
        Highlights = 0;
        Shadows = 0;
        WhiteBalance = 0;
        Saturation = 1;
        Sharpness = 0;
        Vignette = 0;
        Temperature = 0;
        Tint = 0;
        Texture = 0;
        Filter = PhotoFilter.None;
        OverlayText = string.Empty;
        WatermarkText = string.Empty;
        DateStampEnabled = false;
        ResizeEnabled = false;
        ResizeWidth = 0;
        ResizeHeight = 0;
        ResizeKeepAspect = true;
    }
}
