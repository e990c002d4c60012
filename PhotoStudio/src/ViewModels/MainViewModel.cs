using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhotoStudio.Models;
using PhotoStudio.Services;

namespace PhotoStudio.ViewModels;

/// <summary>
/// The editor's state: every loaded photo, the visible subset in the chosen order, the selected
/// photo's edits and the batch edits of checked photos. EditState always shows the selected
/// photo's edits, and each change to it is stored in that photo's Batch* fields, so a photo keeps
/// its pending edits when another one is selected and export renders each photo from its own.
/// The overlay text, watermark, date stamp and keep-aspect settings are shared by all photos.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private const int MaxRecentFiles = 10;
    private const double ZoomStep = 1.25;
    private const double MinZoom = 0.1;
    private const double MaxZoom = 8;

    private readonly List<PhotoItem> allPhotos = new();
    private readonly ImageExportService imageExportService = new();
    private PhotoSortOption sortOption = PhotoSortOption.ModifiedDescending;
    private bool isLoadingEditState;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RestoreOriginalCommand))]
    [NotifyCanExecuteChangedFor(nameof(RotateLeftCommand))]
    [NotifyCanExecuteChangedFor(nameof(RotateRightCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveEditedCommand))]
    private PhotoItem? selectedPhoto;

    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private bool showHiddenPhotos;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private string photoCountText = string.Empty;
    /// <summary>
    /// The page starts dark, so the flag does too. The preview's scale binds to ZoomLevel.
    /// </summary>
    [ObservableProperty] private bool isDarkMode = true;
    [ObservableProperty] private double zoomLevel = 1;

    public MainViewModel()
    {
        EditState.PropertyChanged += EditState_PropertyChanged;
        UpdatePhotoCountText();
    }

    /// <summary>
    /// The visible photos: not hidden (unless hidden ones are shown) and matching the search.
    /// </summary>
    public ObservableCollection<PhotoItem> Photos { get; } = new();

    public ObservableCollection<string> RecentFiles { get; } = new();

    public EditState EditState { get; } = new();

    public FrameOptions FrameOptions { get; } = new();

    public UiText Ui { get; } = new();

    public bool HasLoadedPhotos => allPhotos.Count > 0;

    /// <summary>
    /// A snapshot of every loaded photo that is checked, visible or not, in library order.
    /// </summary>
    public IReadOnlyList<PhotoItem> CheckedPhotos => allPhotos.Where(photo => photo.IsChecked).ToArray();

    /// <summary>
    /// A copy, so the caller may use it on another thread while the library changes.
    /// </summary>
    public HashSet<string> GetKnownPhotoPaths() => new(allPhotos.Select(photo => photo.Path), StringComparer.OrdinalIgnoreCase);

    public void AddLoadedPhotos(IReadOnlyList<PhotoItem> items, int skipped)
    {
        var knownPaths = GetKnownPhotoPaths();
        var added = items.Where(item => knownPaths.Add(item.Path)).ToArray();
        allPhotos.AddRange(added);
        SortLibrary();
        RefreshPhotos();
        foreach (var path in added.Select(item => item.Path).TakeLast(MaxRecentFiles))
        {
            var existing = RecentFiles.FirstOrDefault(recent => string.Equals(recent, path, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                RecentFiles.Remove(existing);
            }

            RecentFiles.Insert(0, path);
        }

        while (RecentFiles.Count > MaxRecentFiles)
        {
            RecentFiles.RemoveAt(RecentFiles.Count - 1);
        }

        SelectedPhoto ??= Photos.FirstOrDefault();
        StatusMessage = L($"사진 {added.Length:N0}개를 불러왔습니다.", $"Loaded {added.Length:N0} photos.")
            + (skipped > 0 ? L($" {skipped:N0}개는 열 수 없어 건너뛰었습니다.", $" Skipped {skipped:N0} that could not be opened.") : string.Empty);
    }

    /// <summary>
    /// Empties the library (recent files stay) and returns how many photos it held.
    /// </summary>
    public int ClearLoadedPhotos()
    {
        var removedCount = allPhotos.Count;
        allPhotos.Clear();
        SelectedPhoto = null;
        RefreshPhotos();
        StatusMessage = L($"불러온 파일 {removedCount:N0}개를 초기화했습니다.", $"Cleared {removedCount:N0} loaded files.");
        return removedCount;
    }

    public void SortPhotos(PhotoSortOption option)
    {
        sortOption = option;
        SortLibrary();
        RefreshPhotos();
    }

    public void HidePhotos(IReadOnlyCollection<PhotoItem> photos)
    {
        SetHidden(photos, true);
        StatusMessage = L($"사진 {photos.Count:N0}개를 숨겼습니다.", $"Hid {photos.Count:N0} photos.");
    }

    public void UnhidePhotos(IReadOnlyCollection<PhotoItem> photos)
    {
        SetHidden(photos, false);
        StatusMessage = L($"사진 {photos.Count:N0}개의 숨김을 해제했습니다.", $"Unhid {photos.Count:N0} photos.");
    }

    /// <summary>
    /// Takes the photo out of the library; the file stays on disk.
    /// </summary>
    public void RemovePhoto(PhotoItem photo)
    {
        if (!allPhotos.Remove(photo))
        {
            return;
        }

        if (SelectedPhoto == photo)
        {
            SelectedPhoto = null;
        }

        RefreshPhotos();
        StatusMessage = L($"목록에서 제거했습니다: {photo.FileName}", $"Removed from library: {photo.FileName}");
    }

    /// <summary>
    /// Deletes the file from disk, then removes the photo. A file that cannot be deleted keeps
    /// its photo in the library and the reason is shown.
    /// </summary>
    public void PermanentlyDelete(PhotoItem photo)
    {
        try
        {
            if (File.Exists(photo.Path))
            {
                File.Delete(photo.Path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            StatusMessage = L($"삭제하지 못했습니다: {photo.FileName} ({exception.Message})", $"Could not delete {photo.FileName} ({exception.Message})");
            return;
        }

        RemovePhoto(photo);
        StatusMessage = L($"완전 삭제했습니다: {photo.FileName}", $"Deleted permanently: {photo.FileName}");
    }

    public void CheckAllVisiblePhotos()
    {
        foreach (var photo in Photos)
        {
            photo.IsChecked = true;
        }
    }

    /// <summary>
    /// Unchecks the visible photos when all of them are checked, otherwise checks them all.
    /// </summary>
    public void ToggleAllVisiblePhotos()
    {
        var check = Photos.Any(photo => !photo.IsChecked);
        foreach (var photo in Photos)
        {
            photo.IsChecked = check;
        }
    }

    public void ClearCheckedPhotos()
    {
        foreach (var photo in allPhotos)
        {
            photo.IsChecked = false;
        }
    }

    public void ApplySelectedFilter(PhotoFilter filter) => EditState.Filter = filter;

    /// <summary>
    /// Copies the eleven tone values of adjustments; rotation, filter and resize stay.
    /// </summary>
    public void ApplyCheckedAdjustments(EditState adjustments) =>
        ApplyToCheckedPhotos((_, state) => CopyAdjustments(adjustments, state));

    public void ApplyCheckedFilter(PhotoFilter filter) => ApplyToCheckedPhotos((_, state) => state.Filter = filter);

    /// <summary>
    /// A width or height of 0 follows the photo's aspect ratio; both 0 removes the resize.
    /// </summary>
    public void ApplyCheckedResize(int width, int height) => ApplyToCheckedPhotos((_, state) =>
    {
        state.ResizeWidth = Math.Max(0, width);
        state.ResizeHeight = Math.Max(0, height);
    });

    public void RotateCheckedPhotos(int degrees) =>
        ApplyToCheckedPhotos((_, state) => state.RotationDegrees = NormalizeRotation(state.RotationDegrees + degrees));

    public void ApplyCheckedFrame(FrameKind kind)
    {
        var selectedWasChecked = SelectedPhoto is { IsChecked: true };
        ApplyToCheckedPhotos((photo, _) =>
        {
            photo.BatchFrameKind = kind;
            photo.HasBatchFrame = true;
        });
        if (selectedWasChecked)
        {
            ShowFrame(kind);
        }
    }

    /// <summary>
    /// Runs on a worker thread: it only reads the photos and the shared settings. Each photo is
    /// rendered with its own edits and, when it has a batch frame, that frame; the others get the
    /// current frame when includeFrame is set. A photo that fails is skipped; the paths written
    /// are returned.
    /// </summary>
    public IReadOnlyList<string> ExportPhotos(IReadOnlyCollection<PhotoItem> targets, bool includeFrame, string outputDirectory, IProgress<int> progress)
    {
        var outputPaths = new List<string>();
        var done = 0;
        foreach (var photo in targets)
        {
            try
            {
                outputPaths.Add(SavePhoto(photo, includeFrame, outputDirectory));
            }
            catch (Exception)
            {
            }

            progress.Report(++done * 100 / targets.Count);
        }

        return outputPaths;
    }

    public void ZoomIn() => ZoomLevel = Math.Min(MaxZoom, ZoomLevel * ZoomStep);

    public void ZoomOut() => ZoomLevel = Math.Max(MinZoom, ZoomLevel / ZoomStep);

    public void ResetZoom() => ZoomLevel = 1;

    /// <summary>
    /// Texts the view model builds itself are rebuilt in the current UiLanguageService language.
    /// </summary>
    public void RefreshLocalizedText() => UpdatePhotoCountText();

    private bool HasSelectedPhoto() => SelectedPhoto is not null;

    /// <summary>
    /// Puts the selected photo back to the original: all edits reset and no batch frame.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedPhoto))]
    private void RestoreOriginal()
    {
        SelectedPhoto!.HasBatchFrame = false;
        EditState.Reset();
        StatusMessage = L("편집값을 원래대로 되돌렸습니다.", "Edits were reset.");
    }

    [RelayCommand(CanExecute = nameof(HasSelectedPhoto))]
    private void RotateLeft() => EditState.RotationDegrees = NormalizeRotation(EditState.RotationDegrees - 90);

    [RelayCommand(CanExecute = nameof(HasSelectedPhoto))]
    private void RotateRight() => EditState.RotationDegrees = NormalizeRotation(EditState.RotationDegrees + 90);

    /// <summary>
    /// Writes the selected photo with its edits next to the original (ImageExportService names it
    /// "_edited"), with the frame when the frame preview is on.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedPhoto))]
    private async Task SaveEditedAsync()
    {
        var photo = SelectedPhoto!;
        var includeFrame = FrameOptions.PreviewEnabled;
        try
        {
            var outputPath = await Task.Run(() => SavePhoto(photo, includeFrame, null));
            StatusMessage = L("저장 완료: " + Path.GetFileName(outputPath), "Saved: " + Path.GetFileName(outputPath));
        }
        catch (Exception exception)
        {
            StatusMessage = L("저장하지 못했습니다: ", "Could not save: ") + exception.Message;
        }
    }

    partial void OnSelectedPhotoChanged(PhotoItem? oldValue, PhotoItem? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.IsSelected = false;
        }

        if (newValue is not null)
        {
            newValue.IsSelected = true;
        }

        LoadEditState(newValue);
        if (newValue is { HasBatchFrame: true })
        {
            ShowFrame(newValue.BatchFrameKind);
        }
    }

    partial void OnSearchTextChanged(string value) => RefreshPhotos();

    partial void OnShowHiddenPhotosChanged(bool value) => RefreshPhotos();

    private void EditState_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!isLoadingEditState && SelectedPhoto is { } photo)
        {
            StoreEdits(EditState, photo);
        }
    }

    /// <summary>
    /// Edits each checked photo's own state, and shows the result when the selected photo was
    /// among them.
    /// </summary>
    private void ApplyToCheckedPhotos(Action<PhotoItem, EditState> edit)
    {
        var targets = CheckedPhotos;
        foreach (var photo in targets)
        {
            var state = CreateEditState(photo);
            edit(photo, state);
            StoreEdits(state, photo);
        }

        if (SelectedPhoto is { } selected && targets.Contains(selected))
        {
            LoadEditState(selected);
        }

        StatusMessage = L($"체크된 사진 {targets.Count:N0}개에 적용했습니다.", $"Applied to {targets.Count:N0} checked photos.");
    }

    private string SavePhoto(PhotoItem photo, bool includeFrame, string? outputDirectory)
    {
        var frameOptions = FrameOptions;
        if (photo.HasBatchFrame)
        {
            frameOptions = new()
            {
                Kind = photo.BatchFrameKind,
                Thickness = FrameOptions.Thickness,
                Color = FrameOptions.Color,
                ShadowEnabled = FrameOptions.ShadowEnabled,
                RoundedCorners = FrameOptions.RoundedCorners,
                TextHorizontalPosition = FrameOptions.TextHorizontalPosition,
                TextVerticalPosition = FrameOptions.TextVerticalPosition,
                TextFontFamily = FrameOptions.TextFontFamily,
                ShowMetadata = FrameOptions.ShowMetadata
            };
            includeFrame = true;
        }

        return imageExportService.SaveEdited(photo, CreateEditState(photo), frameOptions, includeFrame, outputDirectory);
    }

    /// <summary>
    /// The photo's own edits plus the shared text, date stamp and aspect settings.
    /// </summary>
    private EditState CreateEditState(PhotoItem photo) => new()
    {
        RotationDegrees = photo.BatchRotationDegrees,
        Brightness = photo.BatchBrightness,
        Contrast = photo.BatchContrast,
        Highlights = photo.BatchHighlights,
        Shadows = photo.BatchShadows,
        WhiteBalance = photo.BatchWhiteBalance,
        Saturation = photo.BatchSaturation,
        Sharpness = photo.BatchSharpness,
        Vignette = photo.BatchVignette,
        Temperature = photo.BatchTemperature,
        Tint = photo.BatchTint,
        Texture = photo.BatchTexture,
        Filter = photo.HasBatchFilter ? photo.BatchFilter : PhotoFilter.None,
        OverlayText = EditState.OverlayText,
        WatermarkText = EditState.WatermarkText,
        DateStampEnabled = EditState.DateStampEnabled,
        ResizeEnabled = photo.HasBatchResize,
        ResizeWidth = photo.HasBatchResize ? photo.BatchResizeWidth : 0,
        ResizeHeight = photo.HasBatchResize ? photo.BatchResizeHeight : 0,
        ResizeKeepAspect = EditState.ResizeKeepAspect
    };

    private static void StoreEdits(EditState state, PhotoItem photo)
    {
        photo.BatchRotationDegrees = state.RotationDegrees;
        photo.BatchBrightness = state.Brightness;
        photo.BatchContrast = state.Contrast;
        photo.BatchHighlights = state.Highlights;
        photo.BatchShadows = state.Shadows;
        photo.BatchWhiteBalance = state.WhiteBalance;
        photo.BatchSaturation = state.Saturation;
        photo.BatchSharpness = state.Sharpness;
        photo.BatchVignette = state.Vignette;
        photo.BatchTemperature = state.Temperature;
        photo.BatchTint = state.Tint;
        photo.BatchTexture = state.Texture;
        photo.HasBatchEdits = state.RotationDegrees != 0 || state.Brightness != 0 || state.Contrast != 1
            || state.Highlights != 0 || state.Shadows != 0 || state.WhiteBalance != 0 || state.Saturation != 1
            || state.Sharpness != 0 || state.Vignette != 0 || state.Temperature != 0 || state.Tint != 0 || state.Texture != 0;
        photo.BatchFilter = state.Filter;
        photo.HasBatchFilter = state.Filter != PhotoFilter.None;
        photo.BatchResizeWidth = state.ResizeWidth;
        photo.BatchResizeHeight = state.ResizeHeight;
        photo.HasBatchResize = state.ResizeWidth > 0 || state.ResizeHeight > 0;
    }

    /// <summary>
    /// Shows the photo's edits (neutral ones without a photo) without storing them back; the
    /// shared settings are left as they are.
    /// </summary>
    private void LoadEditState(PhotoItem? photo)
    {
        var source = photo is null ? new EditState() : CreateEditState(photo);
        isLoadingEditState = true;
        try
        {
            EditState.RotationDegrees = source.RotationDegrees;
            CopyAdjustments(source, EditState);
            EditState.Filter = source.Filter;
            EditState.ResizeEnabled = source.ResizeEnabled;
            EditState.ResizeWidth = source.ResizeWidth;
            EditState.ResizeHeight = source.ResizeHeight;
        }
        finally
        {
            isLoadingEditState = false;
        }
    }

    internal static void CopyAdjustments(EditState source, EditState target)
    {
        target.Brightness = source.Brightness;
        target.Contrast = source.Contrast;
        target.Highlights = source.Highlights;
        target.Shadows = source.Shadows;
        target.WhiteBalance = source.WhiteBalance;
        target.Saturation = source.Saturation;
        target.Sharpness = source.Sharpness;
        target.Vignette = source.Vignette;
        target.Temperature = source.Temperature;
        target.Tint = source.Tint;
        target.Texture = source.Texture;
    }

    private void ShowFrame(FrameKind kind)
    {
        FrameOptions.Kind = kind;
        FrameOptions.PreviewEnabled = kind != FrameKind.None;
    }

    private void SetHidden(IReadOnlyCollection<PhotoItem> photos, bool hidden)
    {
        foreach (var photo in photos)
        {
            photo.IsHidden = hidden;
        }

        RefreshPhotos();
    }

    /// <summary>
    /// Stable sort, so photos that tie keep their file-name order.
    /// </summary>
    private void SortLibrary()
    {
        var byName = allPhotos.OrderBy(photo => photo.FileName, StringComparer.CurrentCultureIgnoreCase);
        IEnumerable<PhotoItem> sorted = sortOption switch
        {
            PhotoSortOption.ModifiedAscending => byName.OrderBy(photo => photo.ModifiedAt),
            PhotoSortOption.FileNameAscending => byName,
            PhotoSortOption.FileNameDescending => allPhotos.OrderByDescending(photo => photo.FileName, StringComparer.CurrentCultureIgnoreCase),
            PhotoSortOption.SizeDescending => byName.OrderByDescending(photo => photo.FileSizeBytes),
            PhotoSortOption.SizeAscending => byName.OrderBy(photo => photo.FileSizeBytes),
            PhotoSortOption.ResolutionDescending => byName.OrderByDescending(photo => photo.PixelCount),
            PhotoSortOption.ResolutionAscending => byName.OrderBy(photo => photo.PixelCount),
            _ => byName.OrderByDescending(photo => photo.ModifiedAt)
        };
        var ordered = sorted.ToArray();
        allPhotos.Clear();
        allPhotos.AddRange(ordered);
    }

    private void RefreshPhotos()
    {
        var search = SearchText.Trim();
        Photos.Clear();
        foreach (var photo in allPhotos.Where(photo => (ShowHiddenPhotos || !photo.IsHidden)
                     && (search.Length == 0
                         || photo.FileName.Contains(search, StringComparison.OrdinalIgnoreCase)
                         || photo.Tags.Contains(search, StringComparison.OrdinalIgnoreCase))))
        {
            Photos.Add(photo);
        }

        OnPropertyChanged(nameof(HasLoadedPhotos));
        UpdatePhotoCountText();
    }

    private void UpdatePhotoCountText() =>
        PhotoCountText = L($"사진 {Photos.Count:N0} / {allPhotos.Count:N0}개", $"{Photos.Count:N0} of {allPhotos.Count:N0} photos");

    private static int NormalizeRotation(int degrees) => ((degrees % 360) + 360) % 360;

    private static string L(string korean, string english) => UiLanguageService.Get(korean, english);

    /// <summary>
    /// Text helpers for the view's own strings.
    /// </summary>
    public sealed class UiText
    {
        /// <summary>
        /// Texts are written with "\n"; the format is given the platform's line breaks. Its
        /// placeholders are kept for string.Format.
        /// </summary>
        public string TextFormat(string format) => format.ReplaceLineEndings();
    }
}
