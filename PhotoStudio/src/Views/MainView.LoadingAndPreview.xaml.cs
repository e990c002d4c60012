/*
 * Wires the main page's frame, filter and splitter controls into the view model and grid columns,
 * loads photos behind a loading overlay, fills in thumbnails and renders the edit preview. Paths
 * or a folder are expanded to image files, filtered against photos already known, built into
 * PhotoItem objects in parallel with progress, handed to the view model, and then thumbnail
 * loading starts. Thumbnail and preview work each run under one CancellationTokenSource field that
 * is swapped and cancelled when a new round starts, and a finishing task clears the field only if
 * it still holds its own source. Property-change handlers on the view model, edit state and frame
 * options route into QueuePreviewRender, which debounces renders, while isSyncingFilterComboBox
 * and isSyncingResizeFields stop handlers from re-entering while code writes controls or fields.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoStudio.Services;
using PhotoStudio.Models;
using PhotoStudio.ViewModels;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace PhotoStudio.Views;

public sealed partial class MainView : Page
{
    private void FrameKind_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must parse as a FrameKind, and any parsed kind turns the frame preview
        // on, unlike the combo box handler below, which turns it off for None.
        if (sender is RadioButton { Tag: string tag } && Enum.TryParse<FrameKind>(tag, out var kind))
        {
            viewModel.FrameOptions.Kind = kind;
            viewModel.FrameOptions.PreviewEnabled = true;
        }
    }

    private void FrameKindComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox { SelectedItem: ComboBoxItem { Tag: string tag } }
            && Enum.TryParse<FrameKind>(tag, out var kind))
        {
            viewModel.FrameOptions.Kind = kind;
            // Choosing None here also turns the frame preview off, so the preview shows the
            // unframed image.
            viewModel.FrameOptions.PreviewEnabled = kind != FrameKind.None;
        }
    }

    private void PhotoFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged fires while SyncPhotoFilterComboBoxToState sets SelectedItem; returning
        // here keeps a sync from state from applying the same filter back to the view model.
        if (isSyncingFilterComboBox)
        {
            return;
        }

        if (sender is ComboBox { SelectedItem: ComboBoxItem { Tag: string tag } }
            && Enum.TryParse<PhotoFilter>(tag, out var filter))
        {
            viewModel.ApplySelectedFilter(filter);
        }
    }

    private void FrameColor_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string color })
        {
            // The Tag string is stored as the color without parsing or checking.
            viewModel.FrameOptions.Color = color;
            viewModel.FrameOptions.PreviewEnabled = true;
        }
    }

    private void PanelSplitter_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not FrameworkElement splitter)
        {
            return;
        }

        // Start position and both widths are recorded so PointerMoved sizes the columns from the
        // press point, not from the previous move, and the drag does not build up rounding error.
        isResizingPanels = true;
        panelResizeStartX = e.GetCurrentPoint(Root).Position.X;
        panelResizeStartLeftWidth = LeftColumn.ActualWidth;
        panelResizeStartRightWidth = RightColumn.ActualWidth;
        // Capturing the pointer keeps move and release events coming to the splitter even when the
        // cursor leaves its thin strip.
        splitter.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void PanelSplitter_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!isResizingPanels)
        {
            return;
        }

        var deltaX = e.GetCurrentPoint(Root).Position.X - panelResizeStartX;
        var totalWidth = panelResizeStartLeftWidth + panelResizeStartRightWidth;
        // If the two columns together are no wider than their minimums, there is no room to move
        // the split, so the drag does nothing.
        if (totalWidth <= LeftColumn.MinWidth + RightColumn.MinWidth)
        {
            return;
        }

        // The total stays fixed and only the split moves. Example: widths 300 and 500 with
        // minimums of 200, dragged 400 px right, gives 700, clamped to 800 - 200 = 600, so the
        // left column is 600 and the right is 200.
        var leftWidth = Math.Clamp(
            panelResizeStartLeftWidth + deltaX,
            LeftColumn.MinWidth,
            totalWidth - RightColumn.MinWidth);

        LeftColumn.Width = new GridLength(leftWidth);
        RightColumn.Width = new GridLength(totalWidth - leftWidth);
        e.Handled = true;
    }

    private void PanelSplitter_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // Capture is released and the flag cleared even if the sender is not a FrameworkElement,
        // so a drag cannot stay stuck on.
        if (sender is FrameworkElement splitter)
        {
            splitter.ReleasePointerCapture(e.Pointer);
        }

        isResizingPanels = false;
        e.Handled = true;
    }

    private void WorkspaceGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // While dragging, the splitter handlers own the widths, so a size change at that moment
        // leaves them alone.
        if (isResizingPanels)
        {
            return;
        }

        // When the splitter has not been measured yet and reports zero width, 6 is used as its
        // width.
        var splitterWidth = PanelSplitter.ActualWidth > 0 ? PanelSplitter.ActualWidth : 6;
        var availableWidth = Math.Max(0, e.NewSize.Width - splitterWidth);
        var currentTotal = LeftColumn.ActualWidth + RightColumn.ActualWidth;
        var delta = availableWidth - currentTotal;
        // Differences under one pixel are ignored, so small rounding gaps do not make the handler
        // rewrite the widths.
        if (Math.Abs(delta) < 1)
        {
            return;
        }

        var nextLeft = LeftColumn.ActualWidth;
        var nextRight = RightColumn.ActualWidth + delta;
        // The whole change goes to the right column, and the left column shrinks only once the
        // right column reaches its minimum. Example: available 500, widths 400 and 300, minimums
        // 200: the right column would be 100, so the left becomes max(200, 400 + 100 - 200) = 300
        // and the right becomes 200.
        if (nextRight < RightColumn.MinWidth)
        {
            nextLeft = Math.Max(LeftColumn.MinWidth, nextLeft + nextRight - RightColumn.MinWidth);
            nextRight = RightColumn.MinWidth;
        }

        if (nextLeft < LeftColumn.MinWidth)
        {
            nextLeft = LeftColumn.MinWidth;
        }

        LeftColumn.Width = new GridLength(nextLeft);
        // The final Max keeps the right column at least at its minimum even after the left column
        // is clamped up, so the two can be wider than the available space.
        RightColumn.Width = new GridLength(Math.Max(RightColumn.MinWidth, nextRight));
    }

    private IReadOnlyCollection<PhotoItem> GetContextTargets()
    {
        // Checked photos take precedence over the photo the context menu was opened on, and the
        // result is empty when there are neither.
        var checkedPhotos = viewModel.CheckedPhotos;
        if (checkedPhotos.Count > 0)
        {
            return checkedPhotos;
        }

        return contextPhoto is null ? [] : [contextPhoto];
    }

    private async Task ExportPhotosWithProgressAsync(IReadOnlyCollection<PhotoItem> targets, string outputPath,
        string message)
    {
        LoadingText.Text = message;
        LoadingProgressBar.IsIndeterminate = false;
        LoadingProgressBar.Value = 0;
        LoadingOverlay.Visibility = Visibility.Visible;
        // The short delay yields to the UI thread so the overlay can appear before the export work
        // starts.
        await Task.Delay(50);

        // Progress<int> captures the UI synchronization context when it is created here, so this
        // callback runs on the UI thread even though ExportPhotos reports from a thread-pool
        // thread.
        var progress = new Progress<int>(value =>
        {
            LoadingProgressBar.Value = value;
            LoadingText.Text = $"{message} {value}%";
        });

        IReadOnlyList<string> exportPaths = [];
        try
        {
            // The frame option is read on the UI thread before Task.Run, so the export includes a
            // frame exactly when the frame preview is on.
            var includeFrame = viewModel.FrameOptions.PreviewEnabled;
            exportPaths = await Task.Run(() => viewModel.ExportPhotos(targets, includeFrame, outputPath, progress));
        }
        finally
        {
            // The overlay is put back to its indeterminate loading look for the load methods. If
            // ExportPhotos throws, the exception escapes after this and no status message is set.
            LoadingOverlay.Visibility = Visibility.Collapsed;
            LoadingProgressBar.IsIndeterminate = true;
            LoadingProgressBar.Value = 0;
            LoadingText.Text = L("사진을 불러오는 중입니다", "Loading photos");
        }

        // One exported file shows its file name, and any other count, including zero, shows the
        // number of files.
        viewModel.StatusMessage = exportPaths.Count == 1
            ? L("내보내기 완료: " + Path.GetFileName(exportPaths[0]),
                "Export complete: " + Path.GetFileName(exportPaths[0]))
            : L($"내보내기 완료: {exportPaths.Count:N0}개", $"Export complete: {exportPaths.Count:N0} files");
    }

    private async Task LoadPathsWithSplashAsync(IEnumerable<string> paths)
    {
        // Blank or whitespace-only entries are dropped before any disk access.
        var sourcePaths = paths.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
        LoadingText.Text = L("사진을 찾는 중입니다", "Finding photos");
        LoadingProgressBar.IsIndeterminate = true;
        LoadingProgressBar.Value = 0;
        LoadingOverlay.Visibility = Visibility.Visible;
        await Task.Delay(50);

        try
        {
            // Known paths are read on the UI thread and then used inside Task.Run. Distinct
            // ignores case, so the same file named with different casing is loaded once.
            var knownPaths = viewModel.GetKnownPhotoPaths();
            var imageFiles = await Task.Run(() =>
                ExpandImagePathsForLoad(sourcePaths)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(path => !knownPaths.Contains(path))
                    .ToArray());
            await LoadImageFilesWithProgressAsync(imageFiles);
        }
        finally
        {
            // The overlay is hidden even if expanding or loading throws.
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private async Task LoadStorageFolderWithSplashAsync(StorageFolder folder)
    {
        LoadingText.Text = L("사진을 찾는 중입니다", "Finding photos");
        LoadingProgressBar.IsIndeterminate = true;
        LoadingProgressBar.Value = 0;
        LoadingOverlay.Visibility = Visibility.Visible;
        await Task.Delay(50);

        try
        {
            var knownPaths = viewModel.GetKnownPhotoPaths();
            // The folder is enumerated by EnumerateImageFilesAsync, and the dedupe and known-path
            // filter then run on the UI thread, not on a worker.
            var imageFiles = (await EnumerateImageFilesAsync(folder))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(path => !knownPaths.Contains(path))
                .ToArray();
            await LoadImageFilesWithProgressAsync(imageFiles);
        }
        finally
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private async Task LoadImageFilesWithProgressAsync(IReadOnlyList<string> imageFiles)
    {
        LoadingProgressBar.IsIndeterminate = false;
        LoadingProgressBar.Value = imageFiles.Count == 0 ? 100 : 0;
        LoadingText.Text = imageFiles.Count == 0
            ? L("사진을 불러오는 중입니다 100%", "Loading photos 100%")
            : L("사진을 불러오는 중입니다 0%", "Loading photos 0%");
        // With nothing new to load, the overlay shows 100% briefly. The view model is not called
        // and thumbnail loading is not started.
        if (imageFiles.Count == 0)
        {
            await Task.Delay(150);
            return;
        }

        var progress = new Progress<int>(value =>
        {
            LoadingProgressBar.Value = value;
            LoadingText.Text = L($"사진을 불러오는 중입니다 {value}%", $"Loading photos {value}%");
        });
        // Creating items and reading metadata run on the thread pool. Only the finished batch is
        // handed to the view model on the UI thread, followed by a thumbnail round so the new
        // photos get images.
        var result = await Task.Run(() => CreatePhotoLoadResult(imageFiles, progress));

        viewModel.AddLoadedPhotos(result.Items, result.Skipped);
        StartThumbnailLoad();
        LoadingProgressBar.Value = 100;
        LoadingText.Text = L("사진을 불러오는 중입니다 100%", "Loading photos 100%");
        await Task.Delay(150);
    }

    private static PhotoLoadResult CreatePhotoLoadResult(IReadOnlyList<string> imageFiles, IProgress<int> progress)
    {
        // Each index writes only its own array slot, so results need no lock and keep the input
        // order. Failed files leave null slots that OfType drops, and skipped counts them with
        // Interlocked because many threads increment it.
        var loadedItems = new PhotoItem[imageFiles.Count];
        var skipped = 0;
        var completed = 0;
        var progressLock = new object();
        Parallel.For(
            0,
            imageFiles.Count,
            new ParallelOptions { MaxDegreeOfParallelism = ImageLoadParallelism },
            index =>
            {
                try
                {
                    var item = new PhotoItem(imageFiles[index]);
                    // A new metadata service is created for each item, so no instance is shared
                    // between parallel iterations.
                    new PhotoMetadataService().Populate(item);
                    loadedItems[index] = item;
                }
                catch
                {
                    Interlocked.Increment(ref skipped);
                }

                // The lock gives each completion its own count, and integer division floors the
                // percentage. Example: with 8 files, the third completion reports 3 * 100 / 8 =
                // 37, and the eighth reports 100.
                lock (progressLock)
                {
                    progress.Report(++completed * 100 / imageFiles.Count);
                }
            });
        return new PhotoLoadResult(loadedItems.OfType<PhotoItem>().ToArray(), skipped);
    }

    private static IEnumerable<string> ExpandImagePathsForLoad(IEnumerable<string> paths)
    {
        // The method is a lazy iterator. Files pass only if IsImageFile accepts them, directories
        // are searched recursively, and paths that are neither a file nor a directory are dropped
        // silently.
        foreach (var sourcePath in paths)
        {
            var path = sourcePath.Trim();
            if (File.Exists(path))
            {
                if (IsImageFile(path))
                {
                    yield return path;
                }

                continue;
            }

            if (Directory.Exists(path))
            {
                string[] files;
                // The listing is read in full inside the try because C# forbids yield return
                // inside a try that has a catch. If enumeration fails anywhere, the whole
                // directory is skipped.
                try
                {
                    files = Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories).ToArray();
                }
                catch
                {
                    continue;
                }

                foreach (var file in files)
                {
                    if (IsImageFile(file))
                    {
                        yield return file;
                    }
                }
            }
        }
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new selection resets zoom and pan, syncs the filter box, drops cached preview data and
        // renders at once with a delay of 0, which skips the debounce.
        if (e.PropertyName == nameof(MainViewModel.SelectedPhoto))
        {
            viewModel.ResetZoom();
            PreviewTransform.TranslateX = 0;
            PreviewTransform.TranslateY = 0;
            SyncPhotoFilterComboBoxToState();
            InvalidatePreviewCache();
            QueuePreviewRender(0);
        }
        else if (e.PropertyName == nameof(MainViewModel.SearchText))
        {
            StartThumbnailLoad();
        }
    }

    private void StartThumbnailLoad()
    {
        // The new source is swapped in atomically and the old round is cancelled, so only the
        // newest round keeps working. The returned task is not awaited, and
        // LoadVisibleThumbnailsAsync handles its own cancellation.
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref thumbnailLoadCancellation, cts)?.Cancel();
        _ = LoadVisibleThumbnailsAsync(cts);
    }

    private async Task LoadVisibleThumbnailsAsync(CancellationTokenSource cts)
    {
        try
        {
            // The queue holds a snapshot of photos without thumbnails when the round starts, and
            // ImageLoadParallelism workers drain it so each photo is taken by one worker.
            var queue = new System.Collections.Concurrent.ConcurrentQueue<PhotoItem>(
                viewModel.Photos.Where(photo => photo.Thumbnail is null));
            await Task.WhenAll(Enumerable.Range(0, ImageLoadParallelism)
                .Select(_ => LoadThumbnailWorkerAsync(queue, cts.Token)));
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The field is cleared only if a newer round has not replaced it, but this round's own
            // source is always disposed.
            if (thumbnailLoadCancellation == cts)
            {
                thumbnailLoadCancellation = null;
            }

            cts.Dispose();
        }
    }

    private async Task LoadThumbnailWorkerAsync(System.Collections.Concurrent.ConcurrentQueue<PhotoItem> queue,
        CancellationToken cancellationToken)
    {
        while (queue.TryDequeue(out var photo))
        {
            // This check sits outside the try, so cancellation ends the worker here, and the outer
            // catch in LoadVisibleThumbnailsAsync swallows it.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Decoding, resizing and encoding run off the UI thread, so the workers overlap and
                // the window stays responsive; the BitmapImage is made back on the UI thread.
                var thumbnailBytes = await Task.Run(() => CreateThumbnailBytes(photo.Path, cancellationToken), cancellationToken);
                var thumbnail = new BitmapImage
                {
                    DecodePixelWidth = PhotoImageLoader.ThumbnailMaxDimension
                };
                using var stream = new MemoryStream(thumbnailBytes, writable: false);
                await thumbnail.SetSourceAsync(stream.AsRandomAccessStream());
                // This re-check stops a cancelled round from setting a thumbnail after the async
                // decode. Its exception, like any failure in this try, is swallowed, the photo
                // keeps a null Thumbnail that a later round retries, and the next loop check ends
                // the worker.
                cancellationToken.ThrowIfCancellationRequested();
                photo.Thumbnail = thumbnail;
            }
            catch
            {
            }
        }
    }

    private static byte[] CreateThumbnailBytes(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var fileInfo = new FileInfo(path);
        // The key includes the full path, file length and last-write ticks, so a file that is
        // edited or replaced hashes to a new cache name and a stale thumbnail is not reused.
        var cacheKeySource = $"v1|260|{fileInfo.FullName}|{fileInfo.Length}|{fileInfo.LastWriteTimeUtc.Ticks}";
        var cacheName =
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(cacheKeySource)))
            + ".png";
        var cacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PhotoStudio",
            "ThumbnailCache");
        var cachePath = Path.Combine(cacheDirectory, cacheName);

        try
        {
            // A cached file is returned only if ImageSharp can identify it. A read or identify
            // failure falls through to decoding again, but cancellation is not swallowed.
            if (File.Exists(cachePath))
            {
                var cachedBytes = File.ReadAllBytes(cachePath);
                if (SixLabors.ImageSharp.Image.Identify(cachedBytes) is not null)
                {
                    return cachedBytes;
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }

        // The image is decoded at the thumbnail size and encoded as PNG with the fastest
        // compression, trading file size for speed.
        using var image = PhotoImageLoader.LoadRgba32(path, PhotoImageLoader.ThumbnailMaxDimension);
        cancellationToken.ThrowIfCancellationRequested();
        using var memoryStream = new MemoryStream();
        image.Save(memoryStream, new SixLabors.ImageSharp.Formats.Png.PngEncoder
        {
            CompressionLevel = SixLabors.ImageSharp.Formats.Png.PngCompressionLevel.BestSpeed
        });
        var bytes = memoryStream.ToArray();

        cancellationToken.ThrowIfCancellationRequested();
        // Bytes go to a uniquely named temp file and are then moved over the cache path, so
        // another worker or a later read does not see a partly written file, and two workers never
        // share a temp name.
        var tempPath = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            File.WriteAllBytes(tempPath, bytes);
            File.Move(tempPath, cachePath, overwrite: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        finally
        {
            try
            {
                // After a successful move the temp file is gone, and File.Delete does not throw
                // for a missing file. A failed cache write is ignored, and the fresh bytes are
                // still returned.
                File.Delete(tempPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return bytes;
    }

    private void EditState_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Filter is in all the groups below, so one change can sync the combo box, sync its slider
        // and queue a render.
        if (e.PropertyName is nameof(EditState.ResizeWidth)
            or nameof(EditState.ResizeHeight)
            or nameof(EditState.ResizeKeepAspect))
        {
            SyncResizeAspect(e.PropertyName);
        }

        if (e.PropertyName == nameof(EditState.Filter))
        {
            SyncPhotoFilterComboBoxToState();
        }

        if (e.PropertyName is nameof(EditState.Filter)
            or nameof(EditState.RotationDegrees)
            or nameof(EditState.Brightness)
            or nameof(EditState.Highlights)
            or nameof(EditState.Saturation)
            or nameof(EditState.Contrast)
            or nameof(EditState.Shadows)
            or nameof(EditState.Texture)
            or nameof(EditState.WhiteBalance)
            or nameof(EditState.Sharpness)
            or nameof(EditState.Temperature)
            or nameof(EditState.Tint)
            or nameof(EditState.Vignette))
        {
            SyncAdjustmentSliderToState(e.PropertyName!);
        }

        // Every edit that changes the rendered image queues a debounced render. Resize and text
        // fields render but do not sync sliders.
        if (e.PropertyName is nameof(EditState.Filter)
            or nameof(EditState.RotationDegrees)
            or nameof(EditState.Brightness)
            or nameof(EditState.Highlights)
            or nameof(EditState.Saturation)
            or nameof(EditState.Contrast)
            or nameof(EditState.Shadows)
            or nameof(EditState.Vignette)
            or nameof(EditState.Texture)
            or nameof(EditState.Sharpness)
            or nameof(EditState.Temperature)
            or nameof(EditState.Tint)
            or nameof(EditState.WhiteBalance)
            or nameof(EditState.OverlayText)
            or nameof(EditState.WatermarkText)
            or nameof(EditState.ResizeEnabled)
            or nameof(EditState.ResizeWidth)
            or nameof(EditState.ResizeHeight)
            or nameof(EditState.ResizeKeepAspect)
            or nameof(EditState.DateStampEnabled))
        {
            QueuePreviewRender();
        }
    }

    private void SyncPhotoFilterComboBoxToState()
    {
        // The flag is set around SelectedItem so PhotoFilterComboBox_SelectionChanged ignores this
        // write. A filter with no matching Tag leaves the box with no selection.
        isSyncingFilterComboBox = true;
        try
        {
            var filterName = viewModel.EditState.Filter.ToString();
            PhotoFilterComboBox.SelectedItem = PhotoFilterComboBox.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), filterName, StringComparison.Ordinal));
        }
        finally
        {
            isSyncingFilterComboBox = false;
        }
    }

    private void SyncResizeAspect(string? changedPropertyName)
    {
        // The method works only when keep-aspect is on and the selected photo has positive pixel
        // sizes. The flag stops the write below from coming back through EditState_PropertyChanged
        // and recalculating the field just changed.
        if (isSyncingResizeFields
            || !viewModel.EditState.ResizeKeepAspect
            || viewModel.SelectedPhoto is not { PixelWidth: > 0, PixelHeight: > 0 } selectedPhoto)
        {
            return;
        }

        isSyncingResizeFields = true;
        try
        {
            // Turning keep-aspect on recalculates height from the current width. Example: for a
            // 4000x3000 photo, width 1000 gives round(1000 * 0.75) = 750, and height 500 gives
            // width round(500 * 4000 / 3000) = 667.
            if (changedPropertyName == nameof(EditState.ResizeWidth)
                || changedPropertyName == nameof(EditState.ResizeKeepAspect))
            {
                var width = Math.Max(0, viewModel.EditState.ResizeWidth);
                if (width > 0)
                {
                    // Max(1, ...) stops rounding from reaching zero. For example, width 1 on a
                    // photo 4000 wide and 1 high gives 0 before the clamp and 1 after it.
                    viewModel.EditState.ResizeHeight =
                        Math.Max(1, (int)Math.Round(width * (selectedPhoto.PixelHeight / (double)selectedPhoto.PixelWidth)));
                }
            }
            else if (changedPropertyName == nameof(EditState.ResizeHeight))
            {
                var height = Math.Max(0, viewModel.EditState.ResizeHeight);
                if (height > 0)
                {
                    viewModel.EditState.ResizeWidth =
                        Math.Max(1, (int)Math.Round(height * (selectedPhoto.PixelWidth / (double)selectedPhoto.PixelHeight)));
                }
            }
        }
        finally
        {
            isSyncingResizeFields = false;
        }
    }

    private void FrameOptions_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(FrameOptions.Kind)
            or nameof(FrameOptions.Thickness)
            or nameof(FrameOptions.Color)
            or nameof(FrameOptions.RoundedCorners)
            or nameof(FrameOptions.ShadowEnabled)
            or nameof(FrameOptions.ShowMetadata)
            or nameof(FrameOptions.PreviewEnabled)
            or nameof(FrameOptions.TextHorizontalPosition)
            or nameof(FrameOptions.TextVerticalPosition)
            or nameof(FrameOptions.TextFontFamily))
        {
            QueuePreviewRender();
        }
    }

    private void QueuePreviewRender(int delayMilliseconds = PreviewRenderDelayMilliseconds)
    {
        // While a render loop is active and not cancelled, a delayed request only marks work as
        // pending, and the loop picks it up after its current pass. A zero delay, or no active
        // loop, cancels any loop and starts a new one.
        if (delayMilliseconds > 0 && previewRenderCancellation is { IsCancellationRequested: false })
        {
            previewRenderPending = true;
            return;
        }

        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref previewRenderCancellation, cts)?.Cancel();
        _ = RenderPreviewAfterDelayAsync(cts, delayMilliseconds);
    }

    private async Task RenderPreviewAfterDelayAsync(CancellationTokenSource cts, int delayMilliseconds)
    {
        try
        {
            do
            {
                if (delayMilliseconds > 0)
                {
                    await Task.Delay(delayMilliseconds, cts.Token);
                }
                cts.Token.ThrowIfCancellationRequested();
                // The pending flag is cleared before rendering, so a change that arrives during
                // the render triggers one more pass. Repeat passes always wait the default delay.
                previewRenderPending = false;
                await RenderPreviewAsync(cts.Token);
                delayMilliseconds = PreviewRenderDelayMilliseconds;
            } while (!cts.IsCancellationRequested && previewRenderPending);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The field is cleared only if no newer loop has replaced it, which lets the next
            // request start a fresh loop.
            if (previewRenderCancellation == cts)
            {
                previewRenderCancellation = null;
            }

            cts.Dispose();
        }
    }

    private async Task RenderPreviewAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (viewModel.SelectedPhoto is not { } photo)
        {
            PreviewImage.Source = null;
            return;
        }

        // The edit state and frame options are passed by reference to the worker, so the render
        // reads their values as they are while it runs, not a copy taken here.
        var editState = viewModel.EditState;
        var frameOptions = viewModel.FrameOptions;
        byte[]? pngBytes;
        try
        {
            pngBytes = await Task.Run(() =>
                    RenderPreviewBytes(photo, editState, frameOptions, cancellationToken),
                    cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A result is dropped if the render was cancelled or the selection changed while it ran.
        // The check is repeated after the async decode below for the same reason.
        if (cancellationToken.IsCancellationRequested || photo != viewModel.SelectedPhoto || pngBytes is null)
        {
            return;
        }

        var bitmap = new BitmapImage();
        using var stream = new MemoryStream(pngBytes, writable: false);
        await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
        if (!cancellationToken.IsCancellationRequested && photo == viewModel.SelectedPhoto)
        {
            PreviewImage.Source = bitmap;
        }
    }

    private byte[]? RenderPreviewBytes(PhotoItem photo, EditState editState, FrameOptions frameOptions,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            // A null return means nothing to show, and RenderPreviewAsync leaves the current
            // preview in place.
            return null;
        }

        // The image from GetPreviewSourceClone is disposed at the end of this method. Adjustments
        // come first, then the watermark and date stamp scaled by previewScale, then an optional
        // frame, resize and PNG encode.
        using var adjusted = GetPreviewSourceClone(photo);
        cancellationToken.ThrowIfCancellationRequested();
        ImageExportService.ApplyAdjustments(adjusted, editState);
        cancellationToken.ThrowIfCancellationRequested();
        var previewScale = GetPreviewRenderScale(photo, editState, adjusted);
        ImageExportService.ApplyWatermark(adjusted, editState, previewScale);
        ImageExportService.ApplyDateStamp(adjusted, photo, editState, previewScale);
        if (cancellationToken.IsCancellationRequested)
        {
            return null;
        }

        using var output = new MemoryStream();
        // The frame is drawn only when the frame preview is on, and the resize runs after the
        // frame, so the frame is scaled along with the photo.
        if (frameOptions.PreviewEnabled)
        {
            using var framed = ImageExportService.RenderFrame(adjusted, photo, editState, frameOptions, previewScale);
            ApplyPreviewResize(framed, editState, photo);
            cancellationToken.ThrowIfCancellationRequested();
            framed.Save(output, new SixLabors.ImageSharp.Formats.Png.PngEncoder
            {
                CompressionLevel = SixLabors.ImageSharp.Formats.Png.PngCompressionLevel.BestSpeed
            });
        }
        else
        {
            ApplyPreviewResize(adjusted, editState, photo);
            cancellationToken.ThrowIfCancellationRequested();
            adjusted.Save(output, new SixLabors.ImageSharp.Formats.Png.PngEncoder
            {
                CompressionLevel = SixLabors.ImageSharp.Formats.Png.PngCompressionLevel.BestSpeed
            });
        }

        return output.ToArray();
    }
}
