/*
 * Checks ImageExportService, PhotoMetadataService and PhotoImageLoader on small images built in
 * memory and saved into a temporary folder owned by the instance, which Dispose deletes. Each test
 * paints known colours or sizes, runs one service call and reads back pixels, dimensions or text,
 * so every expected number can be traced from its input. The inputs are an 80×40 red and blue
 * split for rotation, a three-pixel strip for filters, a 100×80 grey photo for frames, and blank
 * canvases for the watermark and date stamp. Save attaches an optional EXIF profile before
 * writing; the metadata and loader tests depend on it. NewPhoto gives RenderFrame a PhotoItem
 * backed by a real file.
 */
using PhotoStudio.Models;
using PhotoStudio.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace PhotoStudio.Tests;

public sealed class ImagingTests : IDisposable
{
    /// <summary>
    /// Mid grey is the unchanged reference: most filter rules compare the filtered grey's channels
    /// against one another or against 128.
    /// </summary>
    private static readonly Rgba32 Grey = new(128, 128, 128);
    private readonly string folder = Directory.CreateTempSubdirectory("imaging-tests-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public void SaveEdited_WritesRotatedResizedJpegWithoutOverwriting()
    {
        // Left half red, right half blue: a quarter turn clockwise puts red on top.
        using var source = new Image<Rgba32>(80, 40);
        ForEachPixel(source, (x, _) => x < 40 ? new Rgba32(220, 20, 20) : new Rgba32(20, 20, 220));
        var photo = new PhotoItem(Save("photo.png", source));
        // Rotation is applied before the resize: 80×40 turned a quarter is 40×80, and a width of
        // 20 keeps the aspect ratio, which gives 20×40.
        var edit = new EditState { RotationDegrees = 90, ResizeWidth = 20 };
        var service = new ImageExportService();

        var first = service.SaveEdited(photo, edit, new FrameOptions(), includeFrame: false);
        // Identical inputs a second time must not overwrite the first output, so the name gains a
        // _1 suffix.
        var second = service.SaveEdited(photo, edit, new FrameOptions(), includeFrame: false);

        // Output goes next to the source, with _edited added and a .jpg extension whatever the
        // source format.
        Assert.Equal(Path.Combine(folder, "photo_edited.jpg"), first);
        Assert.Equal(Path.Combine(folder, "photo_edited_1.jpg"), second);
        using var saved = Image.Load<Rgba32>(first);
        Assert.Equal((20, 40), (saved.Width, saved.Height));
        // The thresholds are loose because JPEG compression blurs the colours; sample (10,5) is
        // near the top and (10,35) near the bottom of the 20×40 result.
        Assert.True(saved[10, 5].R > 150 && saved[10, 5].B < 90, $"top {saved[10, 5]}");
        Assert.True(saved[10, 35].B > 150 && saved[10, 35].R < 90, $"bottom {saved[10, 35]}");
    }

    [Fact]
    public void ApplyFilter_EachFilterShiftsColoursAsItsNameSays()
    {
        Rgba32 warm = new(150, 110, 90), green = new(100, 140, 90);
        // Spread is the gap between the largest and smallest channel; for warm (150,110,90) it is
        // 60, and for green (100,140,90) it is 50.
        static int Spread(Rgba32 p) => Math.Max(p.R, Math.Max(p.G, p.B)) - Math.Min(p.R, Math.Min(p.G, p.B));
        // Greenness is how far G exceeds the larger of R and B; for green (100,140,90) it is 140 −
        // 100 = 40.
        static int Greenness(Rgba32 p) => p.G - Math.Max(p.R, p.B);
        // Each rule is read on the filtered grey, warm and green pixels.
        var rules = new Dictionary<PhotoFilter, Func<Rgba32, Rgba32, Rgba32, bool>>
        {
            [PhotoFilter.None] = (g, w, gr) => g == Grey && w == warm && gr == green,
            [PhotoFilter.RoseFilm1] = (g, _, _) => g.R > g.G && g.G > g.B,
            [PhotoFilter.NordicCyan2] = (g, _, _) => g.G > g.R && g.B > g.R,
            [PhotoFilter.AiryGreen3] = (g, _, gr) => g.R + g.G + g.B > 3 * 128 && Greenness(gr) > Greenness(green),
            [PhotoFilter.BlossomPink4] = (g, _, _) => g.R > g.G && g.B > g.G,
            [PhotoFilter.ArriHelios5] = (g, _, _) => g.R > g.B,
            [PhotoFilter.Disney6] = (_, w, gr) => Spread(w) > Spread(warm) && Spread(gr) > Spread(green),
            [PhotoFilter.BlackWhite7] = (g, w, gr) => new[] { g, w, gr }.All(p => p.R == p.G && p.G == p.B),
            [PhotoFilter.HydrangeaTeal8] = (g, _, _) => g.G > g.R && g.B > g.R,
        };
        // Every PhotoFilter value must have a rule, so adding a filter without one fails here.
        Assert.Equal(Enum.GetValues<PhotoFilter>().Length, rules.Count);

        foreach (var (filter, rule) in rules)
        {
            // A new image for each filter keeps one filter's effect from leaking into the next.
            using var image = new Image<Rgba32>(3, 1);
            (image[0, 0], image[1, 0], image[2, 0]) = (Grey, warm, green);
            ImageExportService.ApplyFilter(image, filter);
            Assert.True(rule(image[0, 0], image[1, 0], image[2, 0]), $"{filter}: {image[0, 0]} {image[1, 0]} {image[2, 0]}");
        }
    }

    // A 100×80 photo with a 20 px red frame: canvas size and where the photo's corner lands.
    [Theory]
    [InlineData(FrameKind.None, false, 100, 80, 0, 0)]
    [InlineData(FrameKind.WhiteBorder, false, 140, 120, 20, 20)]
    [InlineData(FrameKind.Gallery, true, 158, 138, 20, 20)]
    [InlineData(FrameKind.Polaroid, false, 140, 160, 20, 20)]
    [InlineData(FrameKind.Film, false, 176, 120, 38, 20)]
    [InlineData(FrameKind.CameraMetadata, true, 158, 158, 20, 20)]
    [InlineData(FrameKind.SoftPrintWarm, true, 210, 248, 44, 44)]
    [InlineData(FrameKind.SoftPrintCool, false, 188, 226, 44, 44)]
    [InlineData(FrameKind.SoftPrintGreen, false, 188, 226, 44, 44)]
    public void RenderFrame_MakesTheCanvasOfEachKind(FrameKind kind, bool shadow, int width, int height, int photoX, int photoY)
    {
        using var source = new Image<Rgba32>(100, 80, Grey);
        var options = new FrameOptions { Kind = kind, Thickness = 20, Color = "#FF0000FF", ShadowEnabled = shadow };

        // The expected canvas sizes follow from Thickness 20. WhiteBorder is 100 + 2×20 by 80 +
        // 2×20, which is 140×120. Film is 176 wide, so the photo sits at x = 38. Each shadowed
        // case is 18 px larger than its unshadowed layout, and SoftPrintWarm is 22 px larger than
        // SoftPrintCool.
        using var canvas = ImageExportService.RenderFrame(source, NewPhoto(), new EditState(), options);

        Assert.Equal((width, height), (canvas.Width, canvas.Height));
        // Two rows in from the photo's top and bottom, clear of the film frame's outline.
        Assert.Equal(Grey, canvas[photoX, photoY + 2]);
        // Column 99 is the photo's last column, and row 77 is two rows above its last row, 79.
        Assert.Equal(Grey, canvas[photoX + 99, photoY + 77]);
        if (kind != FrameKind.None)
        {
            // The pixel just left of the photo is the frame colour, with #FF0000FF read as opaque
            // red.
            Assert.Equal(new Rgba32(255, 0, 0), canvas[photoX - 1, photoY + 2]);
        }

        if (kind == FrameKind.Film)
        {
            // Perforations (9 px holes from x = 10) in the middle of the top and bottom borders.
            Assert.Equal(new Rgba32(0, 0, 0), canvas[14, 14]);
            // A hole starting at x = 10 and 9 px wide covers x = 14, and y = 14 lies inside the 20
            // px border at both the top and the bottom.
            Assert.Equal(new Rgba32(0, 0, 0), canvas[14, height - 14]);
        }

        // Only the non-soft-print kinds are checked for a dark shadow at the bottom-right corner.
        if (shadow && kind is not (FrameKind.SoftPrintWarm or FrameKind.SoftPrintCool or FrameKind.SoftPrintGreen))
        {
            // The shadow strip along the right and bottom edges shows the dark background.
            Assert.Equal(new Rgba32(20, 20, 20), canvas[width - 1, height - 1]);
        }
    }

    [Fact]
    public void WatermarkAndDateStamp_DrawTheirTextAtTheBottomRightPadding()
    {
        var background = new Rgba32(100, 100, 100);
        using var watermarked = new Image<Rgba32>(400, 300, background);
        // For a 400 px width, 2.5% is 10, so the 18 px minimum applies, and the shadow copy ends
        // at 400 − 18 + 2 = 384 across and 300 − 18 + 2 = 284 down.
        ImageExportService.ApplyWatermark(watermarked, new EditState { WatermarkText = "Wg" });
        // Padding is max(18, 2.5% of the width); the shadow copy sits 2 px lower right.
        AssertTextBox(watermarked, background, right: 400 - 18 + 2, bottom: 300 - 18 + 2);
        // A near-white pixel shows that the text itself, not only its shadow, was drawn.
        Assert.Contains(Pixels(watermarked), p => p.R > 220 && p.G > 220 && p.B > 220);

        var photo = NewPhoto();
        photo.DateStampText = "'24 03 09";
        using var stamped = new Image<Rgba32>(400, 600, background);
        // A disabled date stamp must leave every pixel untouched, even though the photo has stamp
        // text.
        ImageExportService.ApplyDateStamp(stamped, photo, new EditState { DateStampEnabled = false });
        Assert.All(Pixels(stamped), p => Assert.Equal(background, p));

        // Across, 3% of 400 is 12, so 18 applies; down, 3.5% of 600 is 21, which beats 16, so the
        // text ends at 600 − 21 + 2 = 581.
        ImageExportService.ApplyDateStamp(stamped, photo, new EditState { DateStampEnabled = true });
        // Padding is max(18, 3% of the width) across and max(16, 3.5% of the height) down.
        AssertTextBox(stamped, background, right: 400 - 18 + 2, bottom: 600 - 21 + 2);
        // The stamp colour is recognised by R above G and G above B, each by more than 40.
        Assert.Contains(Pixels(stamped), p => p.R > 200 && p.R > p.G + 40 && p.G > p.B + 40);
    }

    [Fact]
    public void Populate_ReadsCameraLineAndDateFromExif_AndKeepsPlaceholdersWithout()
    {
        var exif = new ExifProfile();
        exif.SetValue(ExifTag.Make, "Canon");
        exif.SetValue(ExifTag.Model, "EOS R5");
        exif.SetValue(ExifTag.ISOSpeedRatings, new ushort[] { 200 });
        // 28/10 is printed as F2.8, and the exposure rational 1/125 as "1/125 sec".
        exif.SetValue(ExifTag.FNumber, new Rational(28, 10));
        exif.SetValue(ExifTag.ExposureTime, new Rational(1, 125));
        exif.SetValue(ExifTag.DateTimeOriginal, "2021:05:03 14:22:10");
        var withExif = new PhotoItem(Save("camera.jpg", new Image<Rgba32>(16, 16, Grey), exif));
        var withoutExif = new PhotoItem(Save("plain.jpg", new Image<Rgba32>(16, 16, Grey)));
        var service = new PhotoMetadataService();

        service.Populate(withExif);
        service.Populate(withoutExif);

        Assert.Equal("Canon · EOS R5 · ISO200 · F2.8 · 1/125 sec", withExif.CameraMetadataLine);
        // DateTimeOriginal 2021:05:03 becomes the stamp '21 05 03, with a two-digit year.
        Assert.Equal("'21 05 03", withExif.DateStampText);
        Assert.Contains("Make = Canon", withExif.MetadataSummary);
        Assert.Equal("UNKNOWN · UNKNOWN · ISO- · F- · -", withoutExif.CameraMetadataLine);
        // Without EXIF, the stamp falls back to the file's creation time in the same format.
        Assert.Equal(PhotoItem.FormatDateStamp(withoutExif.CreatedAt), withoutExif.DateStampText);
        Assert.Contains("JPEG", withoutExif.MetadataSummary);
    }

    [Fact]
    public void UnreadableFile_HasNoResolution_NoMetadata_AndFailsToExport()
    {
        var path = Path.Combine(folder, "broken.jpg");
        // Text content behind a .jpg extension makes identification and decoding fail.
        File.WriteAllText(path, "not a picture");

        var photo = new PhotoItem(path);
        new PhotoMetadataService().Populate(photo);

        Assert.Equal((0, 0), (photo.PixelWidth, photo.PixelHeight));
        Assert.Equal("해상도 정보 없음", photo.ResolutionText);
        Assert.Equal("EXIF 정보를 읽을 수 없습니다.", photo.MetadataSummary);
        Assert.Equal("UNKNOWN · UNKNOWN · ISO- · F- · -", photo.CameraMetadataLine);
        // ThrowsAny accepts any subtype of ImageFormatException. The next assert checks that the
        // failed export left no output file behind.
        Assert.ThrowsAny<ImageFormatException>(() => new ImageExportService().SaveEdited(photo, new EditState(), new FrameOptions()));
        Assert.False(File.Exists(Path.Combine(folder, "broken_edited.jpg")));
    }

    [Fact]
    public void Loader_TurnsPhotosUprightByExifAndScalesDownToTheLimit()
    {
        var exif = new ExifProfile();
        // EXIF orientation 6 marks a quarter turn, so the stored 40×20 image reads as 20×40
        // upright.
        exif.SetValue(ExifTag.Orientation, (ushort)6);
        var path = Save("portrait.jpg", new Image<Rgba32>(40, 20, Grey), exif);

        Assert.Equal((20, 40), PhotoImageLoader.IdentifyDimensions(path));
        // The limit of 10 applies to the longer side: the upright 20×40 is scaled by a quarter, to
        // 5×10.
        using var preview = PhotoImageLoader.LoadRgba32(path, 10);
        Assert.Equal((5, 10), (preview.Width, preview.Height));
    }

    /// <summary>
    /// Each call overwrites frame.png; only the file's existence matters to RenderFrame here.
    /// </summary>
    private PhotoItem NewPhoto() => new(Save("frame.png", new Image<Rgba32>(4, 4, Grey)));

    private string Save(string name, Image<Rgba32> image, ExifProfile? exif = null)
    {
        var path = Path.Combine(folder, name);
        // Passing null clears any profile, so images without EXIF really carry none.
        image.Metadata.ExifProfile = exif;
        // ImageSharp picks the encoder from the file extension, which gives the PNG and JPEG files
        // their formats.
        image.Save(path);
        return path;
    }

    private static void ForEachPixel(Image<Rgba32> image, Func<int, int, Rgba32> paint)
    {
        for (var y = 0; y < image.Height; y++)
        {
            for (var x = 0; x < image.Width; x++)
            {
                image[x, y] = paint(x, y);
            }
        }
    }

    private static IEnumerable<Rgba32> Pixels(Image<Rgba32> image)
    {
        for (var y = 0; y < image.Height; y++)
        {
            for (var x = 0; x < image.Width; x++)
            {
                yield return image[x, y];
            }
        }
    }

    /// <summary>The changed pixels end within 4 px inside the given right and bottom edges, and lie in the lower right quarter.</summary>
    private static void AssertTextBox(Image<Rgba32> image, Rgba32 background, int right, int bottom)
    {
        // The bounds start inverted so the first changed pixel sets them. If nothing changed, maxX
        // stays −1 and the range check fails.
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
        for (var y = 0; y < image.Height; y++)
        {
            for (var x = 0; x < image.Width; x++)
            {
                if (image[x, y] != background)
                {
                    (minX, minY) = (Math.Min(minX, x), Math.Min(minY, y));
                    (maxX, maxY) = (Math.Max(maxX, x), Math.Max(maxY, y));
                }
            }
        }

        Assert.InRange(maxX, right - 4, right);
        Assert.InRange(maxY, bottom - 4, bottom);
        // Starting past half the width and height keeps the drawn text within the lower-right
        // quarter.
        Assert.True(minX > image.Width / 2 && minY > image.Height / 2, $"text starts at {minX},{minY}");
    }
}
