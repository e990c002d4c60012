/*
 * Holds frame settings as toolkit-generated observable properties so bindings see each change; the
 * initializers set a new instance's starting values, such as a thickness of 42, shadow and
 * metadata on, and preview off.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PhotoStudio.Models;

public partial class FrameOptions : ObservableObject
{
    [ObservableProperty] private FrameKind kind = FrameKind.SoftPrintWarm;
    [ObservableProperty] private double thickness = 42;
    [ObservableProperty] private string color = "#FFFFFFFF";
    [ObservableProperty] private bool shadowEnabled = true;
    [ObservableProperty] private bool roundedCorners;
    [ObservableProperty] private double textHorizontalPosition = 50;
    [ObservableProperty] private double textVerticalPosition;
    [ObservableProperty] private string textFontFamily = "Malgun Gothic";
    [ObservableProperty] private bool showMetadata = true;
    [ObservableProperty] private bool previewEnabled;
}
