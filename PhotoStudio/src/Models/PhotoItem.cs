/*
 * Represents one photo file: the constructor reads size, timestamps and pixel dimensions once from
 * disk and turns them into fixed display strings. The [ObservableProperty] fields generate
 * change-notifying properties for per-photo state such as check and selection flags, favorite and
 * hidden status, tags, pending batch adjustments, filter, resize, frame and metadata text. The
 * file-derived properties are get-only, so later changes to the file on disk are not picked up by
 * an existing item.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Media;

namespace PhotoStudio.Models;

public partial class PhotoItem : ObservableObject
{
    [ObservableProperty] private ImageSource? thumbnail;
    [ObservableProperty] private bool isChecked;
    [ObservableProperty] private bool isSelected;
    [ObservableProperty] private bool isFavorite;
    [ObservableProperty] private bool isHidden;
    [ObservableProperty] private string tags = string.Empty;
    [ObservableProperty] private bool hasBatchEdits;
    [ObservableProperty] private int batchRotationDegrees;
    [ObservableProperty] private double batchBrightness;
    [ObservableProperty] private double batchHighlights;
    [ObservableProperty] private double batchShadows;
    [ObservableProperty] private double batchWhiteBalance;
    [ObservableProperty] private double batchSharpness;
    [ObservableProperty] private double batchVignette;
    [ObservableProperty] private double batchTemperature;
    [ObservableProperty] private double batchTint;
    [ObservableProperty] private double batchTexture;
    [ObservableProperty] private double batchContrast = 1.0;
    [ObservableProperty] private double batchSaturation = 1.0;
    [ObservableProperty] private bool hasBatchFilter;
    [ObservableProperty] private PhotoFilter batchFilter;
    [ObservableProperty] private bool hasBatchResize;
    [ObservableProperty] private int batchResizeWidth;
    [ObservableProperty] private int batchResizeHeight;
    [ObservableProperty] private bool hasBatchFrame;
    [ObservableProperty] private FrameKind batchFrameKind = FrameKind.CameraMetadata;
    [ObservableProperty] private string metadataSummary = "EXIF 정보 없음";
    /// <summary>
    /// Placeholder camera line with its fields separated by '·', shown until other metadata is
    /// assigned.
    /// </summary>
    [ObservableProperty] private string cameraMetadataLine = "UNKNOWN · UNKNOWN · ISO- · F- · -";
    [ObservableProperty] private string dateStampText = string.Empty;

    public PhotoItem(string path)
    {
        Path = path;
        FileName = System.IO.Path.GetFileName(path);
        // FileInfo.Length throws when the file does not exist, so an item can only be built for an
        // existing file.
        var info = new FileInfo(path);
        FileSizeBytes = info.Length;
        CreatedAt = info.CreationTime;
        ModifiedAt = info.LastWriteTime;
        SizeText = FormatSize(info.Length);
        CreatedText = CreatedAt.ToString("yyyy-MM-dd HH:mm");
        ModifiedText = ModifiedAt.ToString("yyyy-MM-dd HH:mm");
        DateStampText = FormatDateStamp(CreatedAt);
        var dimensions = Services.PhotoImageLoader.IdentifyDimensions(path);
        PixelWidth = dimensions.Width;
        PixelHeight = dimensions.Height;
        // A zero or negative dimension yields the placeholder text; N0 groups the digits according
        // to the current culture.
        ResolutionText = PixelWidth > 0 && PixelHeight > 0
            ? $"{PixelWidth:N0} x {PixelHeight:N0}"
            : "해상도 정보 없음";
    }

    public string Path { get; }
    public string FileName { get; }
    public long FileSizeBytes { get; }
    public DateTime CreatedAt { get; }
    public DateTime ModifiedAt { get; }
    public string SizeText { get; }
    public string CreatedText { get; }
    public string ModifiedText { get; }
    public int PixelWidth { get; }
    public int PixelHeight { get; }
    public string ResolutionText { get; }
    /// <summary>
    /// Widening to long before multiplying keeps very large images, such as 50000 x 50000 pixels,
    /// from overflowing int.
    /// </summary>
    public long PixelCount => (long)PixelWidth * PixelHeight;

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit reaches GB, so 1536 bytes gives
    /// "1.5 KB", 1024 gives "1 KB", and terabyte sizes stay in GB.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double value = bytes;
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return $"{value:0.#} {units[index]}";
    }

    /// <summary>
    /// Produces an apostrophe followed by a two-digit year, month and day separated by spaces.
    /// </summary>
    public static string FormatDateStamp(DateTime value)
        => $"'{value:yy MM dd}";
}
