namespace PhotoStudio.Services;

/// <summary>File type filters for the open-file picker.</summary>
public static class FileDialogFilters
{
    /// <summary>
    /// What the open dialog offers: the photo types the loader decodes. The editor keeps no project
    /// file of its own, so photos are all it opens.
    /// </summary>
    public static IReadOnlyList<string> PhotoFileTypes => PhotoImageLoader.SupportedFileExtensions;
}
