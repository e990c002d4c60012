/*
 * Reads image metadata from the file at a PhotoItem's path and writes three display values onto
 * that item: a capped tag dump, a five-part camera line and, when a capture time parses, a date
 * stamp. Populate drives the work. FindTag searches all metadata directories for the first tag
 * matching a list of candidate names, and Clean and the two Normalize helpers shape each field
 * before it is formatted. Any exception during reading or formatting is caught and replaced with
 * fixed placeholder text.
 */
using System.Globalization;
using MetadataExtractor;
using PhotoStudio.Models;

namespace PhotoStudio.Services;

public sealed class PhotoMetadataService
{
    public void Populate(PhotoItem item)
    {
        try
        {
            var directories = ImageMetadataReader.ReadMetadata(item.Path);
            // Flattens each directory's tags, in directory order, into "Directory: Tag =
            // Description" lines and keeps at most the first 24.
            var summary = directories
                .SelectMany(directory => directory.Tags.Select(tag => $"{directory.Name}: {tag.Name} = {tag.Description}"))
                .Take(24)
                .ToArray();

            item.MetadataSummary = summary.Length == 0 ? "EXIF 정보 없음" : string.Join(Environment.NewLine, summary);

            // Each fallback is a placeholder that the normalizers pass through unchanged: "ISO-"
            // starts with ISO and stays "ISO-", and "F-" starts with F and stays "F-".
            var make = FindTag(directories, "Make") ?? "UNKNOWN";
            var model = FindTag(directories, "Model") ?? "UNKNOWN";
            var iso = FindTag(directories, "ISO Speed Ratings", "Photographic Sensitivity", "ISO") ?? "ISO-";
            var aperture = FindTag(directories, "F-Number", "Aperture Value", "Aperture") ?? "F-";
            var shutter = FindTag(directories, "Exposure Time", "Shutter Speed Value", "Shutter Speed") ?? "-";
            // There is no default here, so a missing or unparseable capture time leaves
            // DateStampText at whatever value it already had.
            var captured = FindTag(directories, "Date/Time Original", "Date/Time Digitized", "Date/Time", "Date Time");

            item.CameraMetadataLine = $"{Clean(make)} · {Clean(model)} · {NormalizeIso(iso)} · {NormalizeAperture(aperture)} · {Clean(shutter)}";

            if (TryParseMetadataDate(captured, out var capturedDate))
            {
                item.DateStampText = PhotoItem.FormatDateStamp(capturedDate);
            }
        }
        catch
        {
            // A failure such as an unreadable or unsupported file writes placeholders in the same
            // five-part shape as the success path and leaves DateStampText untouched.
            item.MetadataSummary = "EXIF 정보를 읽을 수 없습니다.";
            item.CameraMetadataLine = "UNKNOWN · UNKNOWN · ISO- · F- · -";
        }
    }

    /// <summary>
    /// Makes two passes over one flattened tag list. The first pass looks for an exact,
    /// case-insensitive name match, trying each candidate in priority order; the second pass looks
    /// for a substring match in the same order. Tags with a null or empty description are skipped
    /// in both passes, so with no exact "Model" tag, any earlier tag whose name merely contains
    /// "Model" is returned.
    /// </summary>
    private static string? FindTag(IReadOnlyList<MetadataExtractor.Directory> directories, params string[] tagNames)
    {
        var tags = directories.SelectMany(directory => directory.Tags).ToArray();

        foreach (var tagName in tagNames)
        {
            var exact = tags.FirstOrDefault(tag => string.Equals(tag.Name, tagName, StringComparison.OrdinalIgnoreCase))?.Description;
            if (!string.IsNullOrEmpty(exact))
            {
                return exact;
            }
        }

        foreach (var tagName in tagNames)
        {
            var fuzzy = tags.FirstOrDefault(tag => tag.Name.Contains(tagName, StringComparison.OrdinalIgnoreCase))?.Description;
            if (!string.IsNullOrEmpty(fuzzy))
            {
                return fuzzy;
            }
        }

        return null;
    }

    private static string Clean(string value)
    {
        // Trims surrounding whitespace first, then turns embedded NUL characters into spaces.
        return value.Trim().Replace('\0', ' ');
    }

    private static string NormalizeIso(string value)
    {
        var cleaned = Clean(value);
        if (cleaned.StartsWith("ISO", StringComparison.OrdinalIgnoreCase))
        {
            return cleaned.Replace(" ", string.Empty);
        }

        // "ISO 400" loses its space and becomes "ISO400", "400" parses to "ISO400", and a
        // non-numeric value such as "Auto" becomes "ISOAuto".
        return int.TryParse(cleaned, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out var iso)
            ? $"ISO{iso}"
            : $"ISO{cleaned}";
    }

    private static string NormalizeAperture(string value)
    {
        var cleaned = Clean(value);
        // "f/2.8" becomes "F2.8" and "2.8" becomes "F2.8"; a value already starting with F or f is
        // returned as it is.
        if (cleaned.StartsWith("f/", StringComparison.OrdinalIgnoreCase))
        {
            return "F" + cleaned[2..];
        }

        return cleaned.StartsWith("F", StringComparison.OrdinalIgnoreCase) ? cleaned : "F" + cleaned;
    }

    private static bool TryParseMetadataDate(string? value, out DateTime date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var cleaned = Clean(value);
        // EXIF-style colon-separated dates are tried first, then dash and dot variants; if none
        // matches exactly, a general invariant-culture parse is the fallback.
        string[] formats =
        [
            "yyyy:MM:dd HH:mm:ss",
            "yyyy:MM:dd HH:mm",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm",
            "yyyy.MM.dd HH:mm:ss",
            "yyyy.MM.dd HH:mm"
        ];

        return DateTime.TryParseExact(
                cleaned,
                formats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out date)
            || DateTime.TryParse(
                cleaned,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out date);
    }
}
