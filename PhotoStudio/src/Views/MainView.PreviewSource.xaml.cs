/*
 * Supplies the editor's live preview with its inputs. One downscaled decoded copy of the current
 * photo is cached behind a lock, keyed by path and last write time, and each caller gets its own
 * clone to mutate. Snapshot methods copy the view model's edit and frame settings into new objects
 * so a render works from fixed values. Other helpers size the preview, compute its scale against
 * the original, decide whether a rendered preview is needed, gather image files from a folder tree
 * and fetch the main window handle.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoStudio.Models;
using PhotoStudio.Services;
using PhotoStudio.ViewModels;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;
using Windows.Storage.Pickers;

namespace PhotoStudio.Views;

public sealed partial class MainView : Page
{
    /// <summary>
    /// A zero width or height is derived from the other side using the image's own aspect ratio.
    /// For example, a 1000x500 image with width 0 and height 300 gives width 1000*300/500 = 600.
    /// </summary>
    private static void ApplyPreviewResize(Image<Rgba32> image, EditState editState, PhotoItem photo)
    {
        double requestedWidth = Math.Max(0, editState.ResizeWidth);
        double requestedHeight = Math.Max(0, editState.ResizeHeight);
        // Because && binds tighter than ||, this reads as "both sides zero" or "exactly the
        // photo's pixel size". In either case the preview keeps its current size.
        if (requestedWidth == 0 && requestedHeight == 0 || requestedWidth == photo.PixelWidth && requestedHeight == photo.PixelHeight)
        {
            requestedWidth = image.Width;
            requestedHeight = image.Height;
        }
        else if (requestedWidth == 0)
        {
            requestedWidth = image.Width * requestedHeight / image.Height;
        }
        else if (requestedHeight == 0)
        {
            requestedHeight = image.Height * requestedWidth / image.Width;
        }

        // Caps the longer requested side at PreviewMaxDimension. The Min with 1 keeps the preview
        // from growing past the requested size, and the Max(1, ...) below keeps each side at least
        // one pixel.
        double previewScale = Math.Min(1, PreviewMaxDimension / Math.Max(requestedWidth, requestedHeight));
        int targetWidth = Math.Max(1, (int)Math.Round(requestedWidth * previewScale));
        int targetHeight = Math.Max(1, (int)Math.Round(requestedHeight * previewScale));
        if (targetWidth != image.Width || targetHeight != image.Height)
        {
            image.Mutate(context => context.Resize(targetWidth, targetHeight));
        }
    }

    /// <summary>
    /// Returns how large the preview is compared with the original photo, with width and height
    /// swapped for quarter turns. For example, a 4000x3000 photo rotated 90 degrees compares as
    /// 3000x4000, so a 750x1000 preview gives 0.25. Unknown dimensions give 1, and other results
    /// are clamped to between 0.01 and 1.
    /// </summary>
    private static double GetPreviewRenderScale(PhotoItem photo, EditState editState, Image<Rgba32> image)
    {
        // The double modulo maps negative angles into 0 to 359, so -90 becomes 270.
        int normalizedRotation = ((editState.RotationDegrees % 360) + 360) % 360;
        int originalWidth = normalizedRotation is 90 or 270 ? photo.PixelHeight : photo.PixelWidth;
        int originalHeight = normalizedRotation is 90 or 270 ? photo.PixelWidth : photo.PixelHeight;
        return originalWidth <= 0 || originalHeight <= 0
            ? 1
            : Math.Clamp(Math.Min((double)image.Width / originalWidth, (double)image.Height / originalHeight), 0.01, 1);
    }

    private Image<Rgba32> GetPreviewSourceClone(PhotoItem photo)
    {
        // The file's write time is part of the cache key, so an edited file on disk forces a
        // reload even when the path is unchanged.
        DateTime writeTimeUtc = File.GetLastWriteTimeUtc(photo.Path);
        lock (previewSourceLock)
        {
            if (previewSourceImage is not null
                && string.Equals(previewSourcePath, photo.Path, StringComparison.OrdinalIgnoreCase)
                && previewSourceWriteTimeUtc == writeTimeUtc)
            {
                // Returns a clone so the caller can mutate and dispose it while the cached
                // instance stays owned by the field.
                return previewSourceImage.Clone();
            }
        }

        // Decodes outside the lock so a slow load does not block other callers. If two callers
        // miss at once, both load and the later store replaces and disposes the earlier one.
        Image<Rgba32> cached = PhotoImageLoader.LoadRgba32(photo.Path, PreviewMaxDimension);
        lock (previewSourceLock)
        {
            previewSourceImage?.Dispose();
            previewSourceImage = cached;
            previewSourcePath = photo.Path;
            previewSourceWriteTimeUtc = writeTimeUtc;
            return previewSourceImage.Clone();
        }
    }

    /// <summary>
    /// Copies the current edit values so later UI changes do not affect a render in progress.
    /// ResizeEnabled is set to true whatever the view model holds.
    /// </summary>
    private EditState CreateEditStateSnapshot() => new()
    {
        RotationDegrees = viewModel.EditState.RotationDegrees,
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
        Texture = viewModel.EditState.Texture,
        Filter = viewModel.EditState.Filter,
        OverlayText = viewModel.EditState.OverlayText,
        WatermarkText = viewModel.EditState.WatermarkText,
        DateStampEnabled = viewModel.EditState.DateStampEnabled,
        ResizeEnabled = true,
        ResizeWidth = viewModel.EditState.ResizeWidth,
        ResizeHeight = viewModel.EditState.ResizeHeight,
        ResizeKeepAspect = viewModel.EditState.ResizeKeepAspect
    };

    private FrameOptions CreateFrameOptionsSnapshot() => new()
    {
        Kind = viewModel.FrameOptions.Kind,
        Thickness = viewModel.FrameOptions.Thickness,
        Color = viewModel.FrameOptions.Color,
        ShadowEnabled = viewModel.FrameOptions.ShadowEnabled,
        RoundedCorners = viewModel.FrameOptions.RoundedCorners,
        TextHorizontalPosition = viewModel.FrameOptions.TextHorizontalPosition,
        TextVerticalPosition = viewModel.FrameOptions.TextVerticalPosition,
        TextFontFamily = viewModel.FrameOptions.TextFontFamily,
        ShowMetadata = viewModel.FrameOptions.ShowMetadata,
        PreviewEnabled = viewModel.FrameOptions.PreviewEnabled
    };

    /// <summary>
    /// Resets every key field, so the next GetPreviewSourceClone call always decodes the file
    /// again.
    /// </summary>
    private void InvalidatePreviewCache()
    {
        lock (previewSourceLock)
        {
            previewSourceImage?.Dispose();
            previewSourceImage = null;
            previewSourcePath = null;
            previewSourceWriteTimeUtc = default;
        }
    }

    private void MainView_Unloaded(object sender, RoutedEventArgs e)
    {
        // Stops any pending preview render and thumbnail load before the cached decoded image is
        // released.
        previewRenderCancellation?.Cancel();
        thumbnailLoadCancellation?.Cancel();
        InvalidatePreviewCache();
    }

    private bool NeedsRenderedPreview()
    {
        PhotoItem? photo = viewModel.SelectedPhoto;
        // True when any setting differs from its neutral value. Contrast and Saturation are
        // neutral at 1 and the others at 0. A resize differing from the photo's pixel size also
        // counts, including zero values.
        return viewModel.FrameOptions.PreviewEnabled
            || photo?.HasBatchFrame == true
            || photo?.HasBatchEdits == true
            || viewModel.EditState.RotationDegrees != 0
            || viewModel.EditState.Brightness != 0
            || viewModel.EditState.Contrast != 1
            || viewModel.EditState.Highlights != 0
            || viewModel.EditState.Shadows != 0
            || viewModel.EditState.WhiteBalance != 0
            || viewModel.EditState.Saturation != 1
            || viewModel.EditState.Sharpness != 0
            || viewModel.EditState.Vignette != 0
            || viewModel.EditState.Temperature != 0
            || viewModel.EditState.Tint != 0
            || viewModel.EditState.Texture != 0
            || viewModel.EditState.Filter != PhotoFilter.None
            || viewModel.EditState.DateStampEnabled
            || photo?.HasBatchFilter == true
            || photo?.HasBatchResize == true
            || (photo is not null && (viewModel.EditState.ResizeWidth != photo.PixelWidth || viewModel.EditState.ResizeHeight != photo.PixelHeight));
    }

    /// <summary>
    /// Walks the folder tree depth first. Files are added in the order GetItemsAsync returns them,
    /// and each subfolder is fully descended when it is reached.
    /// </summary>
    private static async Task<IReadOnlyList<string>> EnumerateImageFilesAsync(StorageFolder folder)
    {
        List<string> paths = [];
        await AddImageFilesAsync(folder, paths);
        return paths;
    }

    private static async Task AddImageFilesAsync(StorageFolder folder, ICollection<string> paths)
    {
        foreach (IStorageItem item in await folder.GetItemsAsync())
        {
            // Items that are neither supported image files nor folders are skipped.
            if (item is StorageFile file && IsImageFile(file.Path))
            {
                paths.Add(file.Path);
            }
            else if (item is StorageFolder childFolder)
            {
                await AddImageFilesAsync(childFolder, paths);
            }
        }
    }

    private static bool IsImageFile(string path) => PhotoImageLoader.IsSupportedImage(path);

    /// <summary>
    /// The null-forgiving operator assumes MainWindow is already set when this is called.
    /// </summary>
    private static nint GetWindowHandle() =>
        WindowNative.GetWindowHandle(((App)Application.Current).MainWindow!);
}
