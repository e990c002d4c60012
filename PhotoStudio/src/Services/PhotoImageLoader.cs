using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace PhotoStudio.Services;

/// <summary>
/// Decodes photos with ImageSharp. Pictures are turned upright by their EXIF orientation, and the
/// dimensions reported are those of the upright picture.
/// </summary>
public static class PhotoImageLoader
{
    internal const int ThumbnailMaxDimension = 260;

    /// <summary>Extensions of the formats ImageSharp decodes, as file pickers take them.</summary>
    public static IReadOnlyList<string> SupportedFileExtensions { get; } =
        [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp"];

    public static bool IsSupportedImage(string path)
        => SupportedFileExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Width and height without decoding the pixels; (0, 0) when the file cannot be identified.</summary>
    public static (int Width, int Height) IdentifyDimensions(string path)
    {
        try
        {
            var info = Image.Identify(path);
            if (info is null)
            {
                return (0, 0);
            }

            // Orientations 5 to 8 turn the picture a quarter, so its upright width is the stored height.
            var orientation = info.Metadata.ExifProfile?.GetValue(ExifTag.Orientation)?.Value ?? 1;
            return orientation >= 5 ? (info.Height, info.Width) : (info.Width, info.Height);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ImageFormatException or NotSupportedException)
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// Loads the photo upright; with a positive maxDimension a larger picture is scaled down, keeping
    /// its aspect ratio, so its longer side is maxDimension.
    /// </summary>
    public static Image<Rgba32> LoadRgba32(string path, int maxDimension = 0)
    {
        var image = Image.Load<Rgba32>(path);
        image.Mutate(context =>
        {
            context.AutoOrient();
            if (maxDimension > 0 && (image.Width > maxDimension || image.Height > maxDimension))
            {
                context.Resize(new ResizeOptions { Mode = ResizeMode.Max, Size = new Size(maxDimension, maxDimension) });
            }
        });
        return image;
    }

    /// <summary>A PNG thumbnail the UI host's bitmap decoder reads.</summary>
    public static byte[] LoadThumbnailBytesForHost(string path)
    {
        using var image = LoadRgba32(path, ThumbnailMaxDimension);
        using var stream = new MemoryStream();
        image.Save(stream, new PngEncoder());
        return stream.ToArray();
    }
}
