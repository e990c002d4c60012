/*
 * Exercises MainViewModel the way the view does. The constructor writes four tiny images with
 * staggered modification times, sizes and contents, then loads them as PhotoItems. Each test calls
 * view-model methods and reads Photos, CheckedPhotos, EditState and status texts. xUnit builds a
 * fresh instance for each test, so every test starts from the same four photos in a new temp
 * folder. Expected orders are written as the file names' first letters joined together, as Order
 * builds them. Photo looks a photo up by its letter among the visible photos only, so it cannot
 * find one that is hidden or filtered out.
 */
using PhotoStudio.Models;
using PhotoStudio.Services;
using PhotoStudio.ViewModels;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace PhotoStudio.Tests;

/// <summary>
/// Drives MainViewModel the way MainView does, on four small photos made here: a.png 40x20 (plain,
/// the smallest file), b.bmp 10x10, c.png 30x30 (noise, the largest file) and d.bmp 20x20, last
/// written in the order c, b, a, d.
/// </summary>
public sealed class MainViewModelTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("mvm-").FullName;
    private readonly MainViewModel viewModel = new();

    public MainViewModelTests()
    {
        // The fixed seed makes the noise, and so c.png's compressed size, the same on every run;
        // random pixels barely compress, which makes c the largest file.
        var random = new Random(1);
        var noise = new Image<Rgba32>(30, 30);
        noise.ProcessPixelRows(rows =>
        {
            for (var y = 0; y < rows.Height; y++)
            {
                foreach (ref var pixel in rows.GetRowSpan(y))
                {
                    pixel = new Rgba32((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
                }
            }
        });
        // The hours-ago values 4, 3, 2, 1 make c the oldest and d the newest, so newest first
        // gives "dabc".
        Save(noise, "c.png", 4);
        Save(new Image<Rgba32>(10, 10, new Rgba32(200, 40, 40)), "b.bmp", 3);
        Save(new Image<Rgba32>(40, 20, new Rgba32(40, 200, 40)), "a.png", 2);
        // BMP stores pixels uncompressed, so d.bmp (20×20) is larger than b.bmp (10×10), while the
        // solid a.png compresses smallest, which gives "cdba" for largest first.
        Save(new Image<Rgba32>(20, 20, new Rgba32(40, 40, 200)), "d.bmp", 1);
        // Loaded the way MainView's CreatePhotoLoadResult builds them.
        viewModel.AddLoadedPhotos(new[] { "a.png", "b.bmp", "c.png", "d.bmp" }.Select(name => new PhotoItem(PathOf(name))).ToArray(), 0);
    }

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void LoadedPhotosAreCountedAndKnownPathsSkipped()
    {
        Assert.Equal(4, viewModel.Photos.Count);
        Assert.True(viewModel.HasLoadedPhotos);
        // Known paths are kept upper-cased, so a path is recognised whatever its case.
        Assert.Contains(PathOf("a.png").ToUpperInvariant(), viewModel.GetKnownPhotoPaths());
        // The photo added last heads RecentFiles.
        Assert.Equal(PathOf("d.bmp"), viewModel.RecentFiles[0]);
        Assert.NotNull(viewModel.SelectedPhoto);

        // a.png is already loaded, so the count stays 4; the status message then reports the
        // number passed as the second argument.
        viewModel.AddLoadedPhotos([new PhotoItem(PathOf("a.png"))], 2);

        Assert.Equal(4, viewModel.Photos.Count);
        Assert.Contains("2", viewModel.StatusMessage);
    }

    [Fact]
    public void EachSortOrderArrangesThePhotos()
    {
        var expected = new Dictionary<PhotoSortOption, string>
        {
            [PhotoSortOption.ModifiedDescending] = "dabc",
            [PhotoSortOption.ModifiedAscending] = "cbad",
            [PhotoSortOption.FileNameAscending] = "abcd",
            [PhotoSortOption.FileNameDescending] = "dcba",
            [PhotoSortOption.SizeDescending] = "cdba",
            [PhotoSortOption.SizeAscending] = "abdc",
            [PhotoSortOption.ResolutionDescending] = "cadb",
            [PhotoSortOption.ResolutionAscending] = "bdac",
        };

        foreach (var (option, order) in expected)
        {
            // Resolutions are a 800, b 100, c 900 and d 400 pixels, which gives "cadb" descending
            // and "bdac" ascending.
            viewModel.SortPhotos(option);
            Assert.Equal(order, Order(viewModel.Photos));
        }
    }

    [Fact]
    public void SearchNarrowsThePhotosShown()
    {
        // An upper-case query still matches b.bmp, so the search ignores case.
        viewModel.SearchText = "B.B";
        Assert.Equal("b", Order(viewModel.Photos));

        viewModel.SearchText = string.Empty;
        Assert.Equal(4, viewModel.Photos.Count);
    }

    [Fact]
    public void HideUnhideAndRemove()
    {
        var a = Photo("a");
        var b = Photo("b");
        viewModel.HidePhotos([a, b]);
        // Hiding drops a and b from view and leaves the others in the default newest-first order.
        Assert.Equal("dc", Order(viewModel.Photos));

        viewModel.ShowHiddenPhotos = true;
        Assert.Equal(4, viewModel.Photos.Count);
        viewModel.ShowHiddenPhotos = false;
        viewModel.UnhidePhotos([a]);
        Assert.Contains(a, viewModel.Photos);
        Assert.DoesNotContain(b, viewModel.Photos);

        viewModel.SelectedPhoto = a;
        viewModel.RemovePhoto(a);
        Assert.Null(viewModel.SelectedPhoto);
        Assert.DoesNotContain(a, viewModel.Photos);
        Assert.DoesNotContain(a.Path, viewModel.GetKnownPhotoPaths());
        // Removing takes the photo out of the list, the known paths and the selection, but leaves
        // the file on disk.
        Assert.True(File.Exists(a.Path));
    }

    [Fact]
    public void CheckAllToggleAllAndClearChecked()
    {
        viewModel.SearchText = "a";
        viewModel.CheckAllVisiblePhotos();
        // With the search narrowed to "a", only the visible photo is checked.
        Assert.Equal([Photo("a")], viewModel.CheckedPhotos);

        viewModel.SearchText = string.Empty;
        // The first toggle, with only a checked, checks all four; the second unchecks them all.
        viewModel.ToggleAllVisiblePhotos();
        Assert.Equal(4, viewModel.CheckedPhotos.Count);
        viewModel.ToggleAllVisiblePhotos();
        Assert.Empty(viewModel.CheckedPhotos);

        viewModel.CheckAllVisiblePhotos();
        viewModel.SearchText = "c";
        // Clearing also unchecks photos that the current search hides.
        viewModel.ClearCheckedPhotos();
        Assert.Empty(viewModel.CheckedPhotos);
    }

    [Fact]
    public void BatchEditsReachTheCheckedPhotosOnly()
    {
        var (a, b, c) = (Photo("a"), Photo("b"), Photo("c"));
        a.IsChecked = b.IsChecked = true;
        viewModel.SelectedPhoto = a;

        viewModel.ApplyCheckedFilter(PhotoFilter.BlackWhite7);
        viewModel.ApplyCheckedFrame(FrameKind.SoftPrintCool);
        viewModel.ApplyCheckedResize(800, 0);
        // A rotation of −90 is stored as 270, so rotations stay within 0 to 359.
        viewModel.RotateCheckedPhotos(-90);
        viewModel.ApplyCheckedAdjustments(new EditState { Brightness = 25 });

        foreach (var photo in new[] { a, b })
        {
            Assert.True(photo.HasBatchFilter && photo.HasBatchFrame && photo.HasBatchResize && photo.HasBatchEdits);
            Assert.Equal((PhotoFilter.BlackWhite7, FrameKind.SoftPrintCool, 800, 270, 25.0),
                (photo.BatchFilter, photo.BatchFrameKind, photo.BatchResizeWidth, photo.BatchRotationDegrees, photo.BatchBrightness));
        }

        Assert.False(c.HasBatchFilter || c.HasBatchFrame || c.HasBatchResize || c.HasBatchEdits);
        // The selected photo was checked, so the editor shows its new state.
        Assert.Equal((PhotoFilter.BlackWhite7, 270, 800), (viewModel.EditState.Filter, viewModel.EditState.RotationDegrees, viewModel.EditState.ResizeWidth));
        // The frame kind likewise reaches the editor's FrameOptions.
        Assert.Equal(FrameKind.SoftPrintCool, viewModel.FrameOptions.Kind);
    }

    [Fact]
    public void EditsStayWithThePhotoTheyWereMadeOn()
    {
        var (a, c) = (Photo("a"), Photo("c"));
        viewModel.SelectedPhoto = a;
        // RotateRight adds 90 to the selected photo's rotation only.
        viewModel.RotateRightCommand.Execute(null);
        viewModel.ApplySelectedFilter(PhotoFilter.Disney6);

        viewModel.SelectedPhoto = c;
        // c keeps its own untouched edits, so switching the selection swaps the whole EditState.
        Assert.Equal((0, PhotoFilter.None), (viewModel.EditState.RotationDegrees, viewModel.EditState.Filter));
        viewModel.SelectedPhoto = a;
        Assert.Equal((90, PhotoFilter.Disney6), (viewModel.EditState.RotationDegrees, viewModel.EditState.Filter));

        viewModel.RestoreOriginalCommand.Execute(null);
        Assert.False(a.HasBatchEdits || a.HasBatchFilter);
    }

    [Fact]
    public void ExportWritesOneJpegPerCheckedPhotoWithItsEdits()
    {
        var (a, b) = (Photo("a"), Photo("b"));
        a.IsChecked = b.IsChecked = true;
        // The batch resize reaches the checked a and b. The rotation is applied afterwards to the
        // selected a only.
        viewModel.ApplyCheckedResize(8, 0);
        viewModel.SelectedPhoto = a;
        viewModel.RotateRightCommand.Execute(null);
        var output = Directory.CreateDirectory(Path.Combine(folder, "out")).FullName;
        var progress = new ProgressRecorder();

        var paths = viewModel.ExportPhotos(viewModel.CheckedPhotos, false, output, progress);

        Assert.Equal(["a_edited.jpg", "b_edited.jpg"], paths.Select(Path.GetFileName).Order());
        Assert.Equal(2, Directory.GetFiles(output).Length);
        // Progress ends at 100 once all checked photos are written.
        Assert.Equal(100, progress.Values[^1]);
        // a is turned a quarter, then both are resized to 8 px wide.
        Assert.Equal((8, 16), Size(Path.Combine(output, "a_edited.jpg")));
        Assert.Equal((8, 8), Size(Path.Combine(output, "b_edited.jpg")));
    }

    [Fact]
    public void PermanentlyDeletingRemovesTheFile()
    {
        var d = Photo("d");
        viewModel.PermanentlyDelete(d);

        // Unlike RemovePhoto, this deletes the file from disk.
        Assert.False(File.Exists(d.Path));
        Assert.DoesNotContain(d, viewModel.Photos);
    }

    [Fact]
    public void ClearingReturnsTheCountRemoved()
    {
        Assert.Equal(4, viewModel.ClearLoadedPhotos());
        Assert.False(viewModel.HasLoadedPhotos);
        Assert.Null(viewModel.SelectedPhoto);
        // Clearing an already empty list returns 0.
        Assert.Equal(0, viewModel.ClearLoadedPhotos());
    }

    [Fact]
    public void LanguageSwitchRefreshesItsTexts()
    {
        try
        {
            // UiLanguageService.Current is static and shared by every test, so the finally block
            // puts Korean back whatever happens.
            UiLanguageService.Current = UiLanguage.English;
            viewModel.RefreshLocalizedText();
            Assert.Equal("4 of 4 photos", viewModel.PhotoCountText);

            UiLanguageService.Current = UiLanguage.Korean;
            viewModel.RefreshLocalizedText();
            Assert.Equal("사진 4 / 4개", viewModel.PhotoCountText);
        }
        finally
        {
            UiLanguageService.Current = UiLanguage.Korean;
        }
    }

    private PhotoItem Photo(string name) => viewModel.Photos.Single(photo => photo.FileName.StartsWith(name));

    private string PathOf(string name) => Path.Combine(folder, name);

    private void Save(Image<Rgba32> image, string name, int hoursAgo)
    {
        using (image)
        {
            image.Save(PathOf(name));
        }

        // Saving stamps the file with the current time, so the staggered times have to be set
        // afterwards.
        File.SetLastWriteTime(PathOf(name), DateTime.Now.AddHours(-hoursAgo));
    }

    private static string Order(IEnumerable<PhotoItem> photos) => string.Concat(photos.Select(photo => photo.FileName[0]));

    private static (int Width, int Height) Size(string path)
    {
        var info = Image.Identify(path);
        return (info.Width, info.Height);
    }

    private sealed class ProgressRecorder : IProgress<int>
    {
        /// <summary>
        /// Reports are recorded in the calling thread as they happen, unlike Progress&lt;T&gt;,
        /// which posts them to a captured context.
        /// </summary>
        public List<int> Values { get; } = new();

        public void Report(int value) => Values.Add(value);
    }
}
