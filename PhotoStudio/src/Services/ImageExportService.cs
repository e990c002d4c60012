/*
 * Turns a photo file into an edited JPEG. SaveEdited loads the pixels and applies tone, detail,
 * color and look adjustments. It then draws watermark and date text onto the photo, optionally
 * wraps it in a decorative frame, resizes it, and writes a new file. Most steps are public static
 * methods that change an Image<Rgba32> in place, while RenderFrame returns a new image the caller
 * must dispose. The per-pixel passes convert channels to 0..1 floats, shape them with shared
 * helpers (Mix, SmoothStep, GetLuminance and small tone curves), and clamp back to bytes only when
 * writing, keeping alpha.
 */
using SixLabors.Fonts;
using PhotoStudio.Models;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace PhotoStudio.Services;

/// <summary>
/// Holds no state; SaveEdited is the only instance member and everything else is static.
/// </summary>
public sealed class ImageExportService
{
    /// <summary>
    /// Order matters here. Adjustments run before the text, so the chosen look does not recolor the
    /// watermark or date stamp. Text is drawn on the photo before framing, so it stays on the
    /// picture and not on the border. Returns the path actually written, which may carry a numeric
    /// suffix.
    /// </summary>
    public string SaveEdited(PhotoItem photo, EditState editState, FrameOptions frameOptions, bool includeFrame = true, string? outputDirectory = null)
    {
        using var image = PhotoImageLoader.LoadRgba32(photo.Path);
        ApplyAdjustments(image, editState);
        ApplyWatermark(image, editState);
        ApplyDateStamp(image, photo, editState);
        // Both branches yield a new image, so the using disposes rendered separately from image
        // whether or not a frame is drawn.
        using var rendered = includeFrame ? RenderFrame(image, photo, editState, frameOptions) : image.Clone();
        // Resize comes after framing, so the requested size applies to the framed output; the
        // photo's stored pixel size is passed so a request equal to it is skipped.
        ApplyResize(rendered, editState, photo.PixelWidth, photo.PixelHeight);
        var outputPath = BuildOutputPath(photo.Path, outputDirectory);
        SaveJpeg(rendered, outputPath);
        return outputPath;
    }

    /// <summary>
    /// The geometry and kernel steps run first, in written order, inside one Mutate. The custom
    /// per-pixel passes then run on the already-rotated image, so vignette centering follows the
    /// rotated dimensions. Brightness, contrast and saturation are applied on every call, even at
    /// neutral settings.
    /// </summary>
    public static void ApplyAdjustments(Image<Rgba32> image, EditState editState)
    {
        image.Mutate(context =>
        {
            if (editState.RotationDegrees != 0)
            {
                context.Rotate(editState.RotationDegrees);
            }

            // Brightness is read as a percentage offset around an ImageSharp factor of 1: 30 gives
            // 1.3, -50 gives 0.5, and -100 gives 0, which is raised to the 0.05 floor. Contrast
            // and Saturation are passed as direct multipliers, where 1 leaves the image unchanged.
            context.Brightness((float)Math.Clamp(1 + editState.Brightness / 100.0, 0.05, 2.0))
                .Contrast((float)Math.Clamp(editState.Contrast, 0.05, 3.0))
                .Saturate((float)Math.Clamp(editState.Saturation, 0.0, 3.0));

            if (editState.Texture < 0)
            {
                // Negative Texture blurs with sigma -Texture/35, so -35 gives sigma 1 and anything
                // past -70 is capped at 2.
                context.GaussianBlur((float)Math.Clamp(-editState.Texture / 35.0, 0, 2));
            }

            if (editState.Sharpness < 0)
            {
                // Sharpness below zero blurs with sigma -Sharpness/50, so -100 gives 2.
                context.GaussianBlur((float)Math.Clamp(-editState.Sharpness / 50.0, 0, 2));
            }
            else if (editState.Sharpness > 0)
            {
                // Sigma is Sharpness/8: 16 gives 2, and 40 or more reaches the cap of 5.
                context.GaussianSharpen((float)Math.Clamp(editState.Sharpness / 8.0, 0, 5));
            }

            // Positive Texture sharpens after the Sharpness step, so the two sharpenings stack;
            // sigma is Texture/18, so 36 gives 2, capped at 3.
            if (editState.Texture > 0)
            {
                context.GaussianSharpen((float)Math.Clamp(editState.Texture / 18.0, 0, 3));
            }
        });

        // These three passes read and write raw pixels, so they follow the Mutate block; the first
        // two return early when their settings are zero.
        ApplyToneAndColorAdjustments(image, editState);
        ApplyVignette(image, editState.Vignette);
        ApplyFilter(image, editState.Filter);
    }

    /// <summary>
    /// Dispatches to one hand-tuned per-pixel look, and each branch returns so only one filter
    /// runs. None, or any value not matched here, leaves the image untouched.
    /// </summary>
    public static void ApplyFilter(Image<Rgba32> image, PhotoFilter filter)
    {
        if (filter == PhotoFilter.None)
        {
            return;
        }

        if (filter == PhotoFilter.RoseFilm1)
        {
            ApplyRoseFilmFilter(image);
            return;
        }

        if (filter == PhotoFilter.NordicCyan2)
        {
            ApplyNordicCyanFilter(image);
            return;
        }

        if (filter == PhotoFilter.AiryGreen3)
        {
            ApplyAiryGreenFilter(image);
            return;
        }

        if (filter == PhotoFilter.BlossomPink4)
        {
            ApplyBlossomPinkFilter(image);
            return;
        }

        if (filter == PhotoFilter.ArriHelios5)
        {
            ApplyArriHeliosFilter(image);
            return;
        }

        if (filter == PhotoFilter.Disney6)
        {
            ApplyDisneyFilter(image);
            return;
        }

        if (filter == PhotoFilter.BlackWhite7)
        {
            ApplyBlackWhiteFilter(image);
            return;
        }

        if (filter == PhotoFilter.HydrangeaTeal8)
        {
            ApplyHydrangeaTealFilter(image);
        }
    }

    private static void ApplyBlackWhiteFilter(Image<Rgba32> image)
    {
        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    var pixel = row[x];
                    // Rec. 601 luma weights give the gray level, which is then stretched by 1.12
                    // around mid-gray. Example: white gives luma 1, then 1.06, clamped to 1, so
                    // 255; a 128 gray stays 128. Alpha is copied unchanged.
                    var luma = (pixel.R * 0.299f + pixel.G * 0.587f + pixel.B * 0.114f) / 255f;
                    var contrasted = Math.Clamp((luma - 0.5f) * 1.12f + 0.5f, 0f, 1f);
                    var value = ToByte(contrasted);
                    row[x] = new Rgba32(value, value, value, pixel.A);
                }
            }
        });
    }

    /// <summary>
    /// Cool teal look built from targeted hue moves. Pixels with green above the other two channels
    /// are pushed toward blue, and blue-dominant or bluish pixels get a lifted blue-violet shift.
    /// Mid-tone warm pixels are warmed, and strongly red pixels get extra red. Afterwards
    /// highlights warm slightly and saturation rises, with more boost for dull colors. A vignette
    /// darkens red most and blue least, then a final gain and offset runs before clamping.
    /// </summary>
    private static void ApplyHydrangeaTealFilter(Image<Rgba32> image)
    {
        var centerX = (image.Width - 1) * 0.5f;
        // The center sits at 48% of the height. maxDistance reaches the top corners, so bottom
        // corners measure slightly above 1, and SmoothStep clamps them to full strength.
        var centerY = (image.Height - 1) * 0.48f;
        var maxDistance = MathF.Sqrt(centerX * centerX + centerY * centerY);

        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    var pixel = row[x];
                    var r = pixel.R / 255f;
                    var g = pixel.G / 255f;
                    var b = pixel.B / 255f;
                    var luma = GetLuminance(r, g, b);
                    // These masks come from the input luma, before any curve. shadow is 1 at or
                    // below luma 0.04 and fades to 0 by 0.58; highlight ramps from 0 at 0.55 to 1
                    // at white.
                    var shadow = 1f - SmoothStep(0.04f, 0.58f, luma);
                    var highlight = SmoothStep(0.55f, 1f, luma);
                    // These measure how far green, or blue, exceeds the larger of the other two
                    // channels; both are 0 for neutral grays.
                    var cyan = MathF.Max(0f, g - MathF.Max(r, b));
                    var blueViolet = MathF.Max(0f, b - MathF.Max(r, g));
                    // As a product of three masks, foliage is nonzero only when all three hold:
                    // luma is roughly 0.28..0.76, red exceeds green by more than 0.015, and green
                    // is no more than 0.04 below blue.
                    var foliage = SmoothStep(0.28f, 0.76f, luma) *
                                  SmoothStep(0.015f, 0.12f, r - g) *
                                  SmoothStep(-0.04f, 0.1f, g - b);

                    r = HydrangeaCurve(r, 1.08f);
                    g = HydrangeaCurve(g, 1.07f);
                    b = HydrangeaCurve(b, 1.04f);

                    r -= shadow * 0.055f;
                    g += shadow * 0.018f;
                    b += shadow * 0.04f;

                    if (cyan > 0.018f)
                    {
                        // Halfway between the edges (cyan 0.119), amount is 0.5, which moves red
                        // halfway toward 58% of itself.
                        var amount = SmoothStep(0.018f, 0.22f, cyan);
                        r = Mix(r, r * 0.58f, amount);
                        g = Mix(g, g * 0.92f + 0.02f, amount);
                        b = Mix(b, b * 1.12f + 0.04f, amount);
                    }

                    if (blueViolet > 0.01f || (b > r * 1.06f && g > r * 0.92f))
                    {
                        // When blue does not exceed green, blueViolet is 0 and only the luma term
                        // acts, which gives at most 0.45 strength.
                        var amount = MathF.Max(
                            SmoothStep(0.01f, 0.24f, blueViolet),
                            SmoothStep(0.36f, 0.82f, luma) * 0.45f);
                        r = Mix(r, r * 0.84f + 0.006f, amount);
                        g = Mix(g, g * 1.08f + 0.022f, amount);
                        b = Mix(b, b * 1.2f + 0.05f, amount);
                    }

                    if (foliage > 0.01f)
                    {
                        r += foliage * (0.055f + highlight * 0.05f);
                        g += foliage * (0.024f + highlight * 0.02f);
                        b -= foliage * 0.024f;
                        r = Mix(r, luma + 0.12f, foliage * 0.1f);
                        g = Mix(g, luma + 0.06f, foliage * 0.06f);
                    }

                    // This test uses the values after all the earlier shifts, not the input.
                    var redCast = r > g * 1.12f && r > b * 1.1f;
                    if (redCast)
                    {
                        r = r * 1.12f + 0.02f;
                        g *= 0.95f;
                        b *= 0.92f;
                    }

                    r += highlight * 0.03f;
                    g += highlight * 0.02f;
                    b += highlight * 0.01f;

                    var outputLuma = GetLuminance(r, g, b);
                    var maxChannel = MathF.Max(r, MathF.Max(g, b));
                    var minChannel = MathF.Min(r, MathF.Min(g, b));
                    var colorfulness = Math.Clamp(maxChannel - minChannel, 0f, 1f);
                    // Mix from luma toward the channel with an amount above 1 overshoots, which
                    // raises saturation. A gray pixel gets factor 1.30; a fully colorful one gets
                    // 1.12.
                    var saturation = 1.12f + (1f - colorfulness) * 0.18f;
                    r = Mix(outputLuma, r, saturation);
                    g = Mix(outputLuma, g, saturation);
                    b = Mix(outputLuma, b, saturation);

                    // maxDistance is 0 only for a 1 by 1 image, and there distance is forced to 0
                    // instead of dividing by zero.
                    var distance = maxDistance <= 0 ? 0f : MathF.Sqrt((x - centerX) * (x - centerX) + (y - centerY) * (y - centerY)) / maxDistance;
                    var vignette = SmoothStep(0.48f, 1f, distance);
                    r *= 1f - vignette * 0.15f;
                    g *= 1f - vignette * 0.075f;
                    b *= 1f - vignette * 0.035f;

                    r = r * 1.02f + 0.004f;
                    g = g * 1.015f + 0.006f;
                    b = b * 1.035f + 0.01f;

                    row[x] = new Rgba32(ToByte(r), ToByte(g), ToByte(b), pixel.A);
                }
            }
        });
    }

    /// <summary>
    /// Applies contrast around 0.5, then scales the lower half by 0.86 with a 0.006 lift and pulls
    /// the upper half toward white. With contrast 1.08: 0.2 becomes 0.176, then 0.157; 0.8 becomes
    /// 0.824, then 0.863.
    /// </summary>
    private static float HydrangeaCurve(float value, float contrast)
    {
        var curved = (value - 0.5f) * contrast + 0.5f;
        return curved < 0.5f
            ? curved * 0.86f + 0.006f
            : 1f - (1f - curved) * 0.78f;
    }

    /// <summary>
    /// Warm rose look. Film curves use stronger contrast on red than blue, red is lifted and blue
    /// cut more in highlights, and green-dominant and red-dominant pixels get separate handling.
    /// The dominance tests use the values after the curves and lifts, not the input.
    /// </summary>
    private static void ApplyRoseFilmFilter(Image<Rgba32> image)
    {
        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    var pixel = row[x];
                    var r = pixel.R / 255f;
                    var g = pixel.G / 255f;
                    var b = pixel.B / 255f;

                    var luma = r * 0.299f + g * 0.587f + b * 0.114f;
                    var shadow = 1f - luma;
                    // highlight is 0 up to luma 0.58 and rises linearly to 1 at white; shadow is
                    // simply 1 - luma.
                    var highlight = MathF.Max(0f, luma - 0.58f) / 0.42f;

                    r = FilmCurve(r, 1.07f);
                    g = FilmCurve(g, 1.04f);
                    b = FilmCurve(b, 0.98f);

                    r += 0.035f + highlight * 0.055f;
                    g += 0.008f + highlight * 0.015f;
                    b -= 0.018f + highlight * 0.025f;

                    if (g > r * 1.04f && g > b * 1.1f)
                    {
                        // Green-dominant pixels get greener while red and blue are cut, and darker
                        // pixels lose a little green through shadow.
                        g = g * 1.1f - shadow * 0.012f;
                        r *= 0.95f;
                        b *= 0.88f;
                    }

                    if (r > g * 1.03f && r > b * 1.06f)
                    {
                        r *= 1.08f;
                        g *= 1.02f;
                        b *= 0.92f;
                    }

                    r = r * 1.035f + 0.012f;
                    g = g * 1.025f + 0.006f;
                    b *= 0.965f;

                    row[x] = new Rgba32(ToByte(r), ToByte(g), ToByte(b), pixel.A);
                }
            }
        });
    }

    /// <summary>
    /// With contrast 1.07: 0.8 gives 0.821, then 0.842; 0.2 gives 0.179, then 0.168.
    /// </summary>
    private static float FilmCurve(float value, float contrast)
    {
        var curved = (value - 0.5f) * contrast + 0.5f;
        return curved < 0.5f ? curved * 0.94f : 1f - (1f - curved) * 0.88f;
    }

    private static byte ToByte(float value)
    {
        // Clamping before the cast makes out-of-range filter values saturate at 0 or 255 instead
        // of wrapping. Math.Round rounds midpoints to even: 0.5 gives 127.5, which becomes 128.
        return (byte)Math.Round(Math.Clamp(value, 0f, 1f) * 255f);
    }

    private static void ApplyToneAndColorAdjustments(Image<Rgba32> image, EditState editState)
    {
        var highlights = (float)(editState.Highlights / 100.0);
        var shadows = (float)(editState.Shadows / 100.0);
        var whiteBalance = (float)(editState.WhiteBalance / 100.0);
        var temperature = (float)(editState.Temperature / 100.0);
        var tint = (float)(editState.Tint / 100.0);
        // Each setting is read as a percentage. When all five are zero, the method returns without
        // a pixel pass.
        if (highlights == 0 && shadows == 0 && whiteBalance == 0 && temperature == 0 && tint == 0)
        {
            return;
        }

        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    var pixel = row[x];
                    var r = pixel.R / 255f;
                    var g = pixel.G / 255f;
                    var b = pixel.B / 255f;
                    var luma = r * 0.299f + g * 0.587f + b * 0.114f;
                    // highlightMask ramps from luma 0.55 to white. shadowMask is 1 at black and 0
                    // from 0.48 up, so each pixel is affected by at most one of the two, and a
                    // zero mask leaves the channel unchanged.
                    var highlightMask = SmoothStep(0.55f, 1f, luma);
                    var shadowMask = 1f - SmoothStep(0f, 0.48f, luma);

                    r = AdjustSelectiveTone(r, highlights, highlightMask);
                    g = AdjustSelectiveTone(g, highlights, highlightMask);
                    b = AdjustSelectiveTone(b, highlights, highlightMask);

                    r = AdjustSelectiveTone(r, shadows, shadowMask);
                    g = AdjustSelectiveTone(g, shadows, shadowMask);
                    b = AdjustSelectiveTone(b, shadows, shadowMask);

                    // WhiteBalance and Temperature combine into one warm/cool shift. Temperature
                    // 100 alone adds 0.12 to red, adds 0.003 to green and takes 0.12 from blue;
                    // negative values cool instead.
                    var temp = whiteBalance * 0.08f + temperature * 0.12f;
                    r += temp;
                    g += temp * 0.025f;
                    b -= temp;

                    // Positive tint raises red and blue and lowers green; tint 100 gives +0.055,
                    // -0.09 and +0.045.
                    r += tint * 0.055f;
                    g -= tint * 0.09f;
                    b += tint * 0.045f;

                    row[x] = new Rgba32(ToByte(r), ToByte(g), ToByte(b), pixel.A);
                }
            }
        });
    }

    /// <summary>
    /// A positive value lightens the edges toward white, and a negative one darkens them toward
    /// black; the magnitude is a percentage capped at 100. A 1 by 1 image is left unchanged.
    /// </summary>
    private static void ApplyVignette(Image<Rgba32> image, double value)
    {
        if (value == 0)
        {
            return;
        }

        var amount = (float)Math.Clamp(Math.Abs(value) / 100.0, 0, 1);
        var lighten = value > 0;
        var centerX = (image.Width - 1) / 2f;
        var centerY = (image.Height - 1) / 2f;
        var maxDistance = MathF.Sqrt(centerX * centerX + centerY * centerY);
        if (maxDistance <= 0)
        {
            return;
        }

        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    var pixel = row[x];
                    var dx = x - centerX;
                    var dy = y - centerY;
                    var distance = MathF.Sqrt(dx * dx + dy * dy) / maxDistance;
                    // The mask is 0 within 35% of the center-to-corner distance and reaches 1 at
                    // the corners. At -100 a corner channel is multiplied by 0.15; at +100 it
                    // moves 85% of the way to white.
                    var mask = SmoothStep(0.35f, 1f, distance);
                    var strength = amount * mask * 0.85f;

                    var r = pixel.R / 255f;
                    var g = pixel.G / 255f;
                    var b = pixel.B / 255f;

                    if (lighten)
                    {
                        r += (1f - r) * strength;
                        g += (1f - g) * strength;
                        b += (1f - b) * strength;
                    }
                    else
                    {
                        r *= 1f - strength;
                        g *= 1f - strength;
                        b *= 1f - strength;
                    }

                    row[x] = new Rgba32(ToByte(r), ToByte(g), ToByte(b), pixel.A);
                }
            }
        });
    }

    /// <summary>
    /// Positive strength moves the value toward 1 by that fraction, and negative strength scales it
    /// toward 0. Example: 0.8 with 0.5 gives 0.9; 0.8 with -0.5 gives 0.4.
    /// </summary>
    private static float AdjustSelectiveTone(float value, float amount, float mask)
    {
        var strength = amount * mask;
        return strength >= 0 ? value + (1f - value) * strength : value + value * strength;
    }

    /// <summary>
    /// Cool matte look. A lifted curve has low contrast on red and higher contrast on blue, and
    /// partial desaturation pulls red hardest toward luma. A red cut deepens in shadows while green
    /// and blue rise in highlights. Red-dominant pixels are cooled, green-dominant ones are nudged
    /// toward cyan, and a final gain compresses red and lifts every channel.
    /// </summary>
    private static void ApplyNordicCyanFilter(Image<Rgba32> image)
    {
        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    var pixel = row[x];
                    var r = pixel.R / 255f;
                    var g = pixel.G / 255f;
                    var b = pixel.B / 255f;

                    var luma = r * 0.299f + g * 0.587f + b * 0.114f;
                    var shadow = 1f - luma;
                    var highlight = MathF.Max(0f, luma - 0.62f) / 0.38f;

                    r = LiftedMatteCurve(r, 0.93f);
                    g = LiftedMatteCurve(g, 1.01f);
                    b = LiftedMatteCurve(b, 1.06f);

                    r = Mix(r, luma, 0.16f);
                    g = Mix(g, luma, 0.1f);
                    b = Mix(b, luma, 0.08f);

                    r -= 0.025f + shadow * 0.018f;
                    g += 0.018f + highlight * 0.01f;
                    b += 0.04f + highlight * 0.025f;

                    if (r > g * 1.04f && r > b * 1.02f)
                    {
                        r *= 0.86f;
                        g *= 0.96f;
                        b *= 1.02f;
                    }

                    if (g > r * 1.02f && g > b * 0.92f)
                    {
                        r *= 0.92f;
                        g *= 1.03f;
                        b *= 1.05f;
                    }

                    r = r * 0.96f + 0.022f;
                    g = g * 1.015f + 0.018f;
                    b = b * 1.035f + 0.02f;

                    row[x] = new Rgba32(ToByte(r), ToByte(g), ToByte(b), pixel.A);
                }
            }
        });
    }

    /// <summary>
    /// The input is first squeezed into 0.055..0.965, so black never maps to 0: with contrast 0.93,
    /// 0 becomes 0.086, then 0.102, about 26 as a byte.
    /// </summary>
    private static float LiftedMatteCurve(float value, float contrast)
    {
        var curved = (value * 0.91f + 0.055f - 0.5f) * contrast + 0.5f;
        return curved < 0.5f ? curved * 0.98f + 0.018f : 1f - (1f - curved) * 0.94f;
    }

    /// <summary>
    /// Linear interpolation: amount 0 returns value and 1 returns target. Amounts above 1 overshoot
    /// past target, which the filters use to raise saturation.
    /// </summary>
    private static float Mix(float value, float target, float amount)
    {
        return value + (target - value) * amount;
    }

    /// <summary>
    /// Bright green-leaning look. A lifted curve boosts green contrast, light desaturation is
    /// strongest on blue, and warm lifts grow in highlights. Green-dominant pixels get greener,
    /// red-dominant ones slightly warmer, and bright warm pixels warmer again. A final gain and a
    /// small shadow lift finish it.
    /// </summary>
    private static void ApplyAiryGreenFilter(Image<Rgba32> image)
    {
        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    var pixel = row[x];
                    var r = pixel.R / 255f;
                    var g = pixel.G / 255f;
                    var b = pixel.B / 255f;

                    var luma = r * 0.299f + g * 0.587f + b * 0.114f;
                    var shadow = 1f - luma;
                    var highlight = MathF.Max(0f, luma - 0.55f) / 0.45f;

                    r = AiryFilmCurve(r, 0.98f);
                    g = AiryFilmCurve(g, 1.08f);
                    b = AiryFilmCurve(b, 0.96f);

                    r = Mix(r, luma, 0.08f);
                    g = Mix(g, luma, 0.04f);
                    b = Mix(b, luma, 0.12f);

                    r += 0.05f + highlight * 0.1f;
                    g += 0.03f + highlight * 0.05f;
                    b += 0.018f + highlight * 0.02f;

                    if (g > r * 1.02f && g > b * 1.05f)
                    {
                        r *= 0.96f;
                        g = g * 1.13f + 0.018f;
                        b *= 0.86f;
                    }

                    if (r > g * 1.05f && r > b * 1.04f)
                    {
                        r *= 1.03f;
                        g *= 0.98f;
                        b *= 0.92f;
                    }

                    // This test mixes input luma with channel values from after the earlier
                    // changes.
                    if (luma > 0.58f && r > b * 1.04f && g > b * 0.95f)
                    {
                        r += 0.026f;
                        g += 0.01f;
                        b -= 0.026f;
                    }

                    r = r * 1.035f + 0.03f;
                    g = g * 1.055f + 0.024f;
                    b = b * 0.955f + 0.012f;

                    r += shadow * 0.018f;
                    g += shadow * 0.01f;
                    b += shadow * 0.006f;

                    row[x] = new Rgba32(ToByte(r), ToByte(g), ToByte(b), pixel.A);
                }
            }
        });
    }

    /// <summary>
    /// With contrast 1.08, 0 becomes 0.041, then 0.061; the upper half moves 28% of the way toward
    /// white.
    /// </summary>
    private static float AiryFilmCurve(float value, float contrast)
    {
        var curved = (value * 0.96f + 0.075f - 0.5f) * contrast + 0.5f;
        return curved < 0.5f ? curved * 0.96f + 0.022f : 1f - (1f - curved) * 0.72f;
    }

    /// <summary>
    /// Pink look. Its masks are measured on the input, but the tests that use them run after the
    /// curve, desaturation and lift. Green-dominant pixels lose red, and pink or red-and-blue
    /// pixels get red and blue pushed up and green cut. Bright warm pixels brighten again, and the
    /// shadow terms at the end tint darker areas magenta.
    /// </summary>
    private static void ApplyBlossomPinkFilter(Image<Rgba32> image)
    {
        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    var pixel = row[x];
                    var r = pixel.R / 255f;
                    var g = pixel.G / 255f;
                    var b = pixel.B / 255f;

                    var luma = r * 0.299f + g * 0.587f + b * 0.114f;
                    var shadow = 1f - luma;
                    var highlight = MathF.Max(0f, luma - 0.58f) / 0.42f;
                    var greenPenalty = MathF.Max(0f, g - MathF.Max(r, b));
                    // Measures how far red plus blue exceed 1.72 times green. Magenta (1, 0, 1)
                    // scores 2, while a gray scores 0.28 times its level, so any gray above about
                    // 0.215 passes the 0.06 test below.
                    var pinkBoost = MathF.Max(0f, r + b - g * 1.72f);

                    r = BlossomFilmCurve(r, 1.04f);
                    g = BlossomFilmCurve(g, 1.02f);
                    b = BlossomFilmCurve(b, 0.97f);

                    r = Mix(r, luma, 0.07f);
                    g = Mix(g, luma, 0.03f);
                    b = Mix(b, luma, 0.08f);

                    r += 0.04f + highlight * 0.075f;
                    g += 0.01f + highlight * 0.018f;
                    b += 0.02f + highlight * 0.035f;

                    if (greenPenalty > 0.025f)
                    {
                        r *= 0.88f;
                        g = g * 1.14f - shadow * 0.02f;
                        b = b * 1.04f + 0.014f;
                    }

                    if (pinkBoost > 0.06f || (r > g * 1.12f && b > g * 0.82f))
                    {
                        r = r * 1.18f + 0.026f;
                        g *= 0.86f;
                        b = b * 1.08f + 0.01f;
                    }

                    if (luma > 0.5f && r > b * 1.02f && g > b * 0.86f)
                    {
                        r += 0.038f;
                        g += 0.008f;
                        b += 0.026f;
                    }

                    r = r * 1.03f + 0.02f;
                    g = g * 0.985f + 0.006f;
                    b = b * 0.985f + 0.012f;

                    r += shadow * 0.01f;
                    g -= shadow * 0.014f;
                    b += shadow * 0.012f;

                    row[x] = new Rgba32(ToByte(r), ToByte(g), ToByte(b), pixel.A);
                }
            }
        });
    }

    private static float BlossomFilmCurve(float value, float contrast)
    {
        // With contrast 1.04, 0 becomes 0.032, then 0.047.
        var curved = (value * 0.94f + 0.05f - 0.5f) * contrast + 0.5f;
        return curved < 0.5f ? curved * 0.92f + 0.018f : 1f - (1f - curved) * 0.82f;
    }

    /// <summary>
    /// Film-log look. A lifted, flattened curve comes first, then mild desaturation, warm
    /// highlights and green-spill correction, extra warmth in bright warm pixels, and blue-leaning
    /// shadows. A radial pass then warms the center and darkens the edges, red most, before a final
    /// gain.
    /// </summary>
    private static void ApplyArriHeliosFilter(Image<Rgba32> image)
    {
        var centerX = (image.Width - 1) * 0.5f;
        var centerY = (image.Height - 1) * 0.5f;
        var maxDistance = MathF.Sqrt(centerX * centerX + centerY * centerY);

        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    var pixel = row[x];
                    var r = pixel.R / 255f;
                    var g = pixel.G / 255f;
                    var b = pixel.B / 255f;
                    var luma = r * 0.299f + g * 0.587f + b * 0.114f;
                    var shadow = 1f - luma;
                    var highlight = MathF.Max(0f, luma - 0.56f) / 0.44f;
                    var greenSpill = MathF.Max(0f, g - MathF.Max(r, b));

                    r = ArriLogCurve(r, 1.0f);
                    g = ArriLogCurve(g, 1.03f);
                    b = ArriLogCurve(b, 0.98f);

                    r = Mix(r, luma, 0.08f);
                    g = Mix(g, luma, 0.05f);
                    b = Mix(b, luma, 0.1f);

                    r += 0.026f + highlight * 0.038f;
                    g += 0.012f + highlight * 0.012f;
                    b -= 0.01f + highlight * 0.018f;

                    if (greenSpill > 0.02f)
                    {
                        r *= 0.92f;
                        g = g * 1.08f + 0.006f;
                        b = b * 1.02f + 0.01f;
                    }

                    if (luma > 0.42f && r > b * 1.03f && g > b * 0.85f)
                    {
                        r += 0.03f;
                        g += 0.012f;
                        b -= 0.018f;
                    }

                    r += shadow * 0.008f;
                    g += shadow * 0.016f;
                    b += shadow * 0.024f;

                    var distance = maxDistance <= 0 ? 0f : MathF.Sqrt((x - centerX) * (x - centerX) + (y - centerY) * (y - centerY)) / maxDistance;
                    var outerVignette = SmoothStep(0.42f, 1f, distance);
                    // centerLift is full within 0.08 of the center-to-corner distance and gone by
                    // 0.62, while outerVignette starts at 0.42, so both act in the ring between.
                    var centerLift = 1f - SmoothStep(0.08f, 0.62f, distance);
                    r += centerLift * 0.01f;
                    g += centerLift * 0.004f;
                    b -= centerLift * 0.008f;
                    r *= 1f - outerVignette * 0.06f;
                    g *= 1f - outerVignette * 0.035f;
                    b *= 1f - outerVignette * 0.02f;

                    r = r * 1.01f + 0.01f;
                    g = g * 1.005f + 0.006f;
                    b = b * 0.985f + 0.006f;

                    row[x] = new Rgba32(ToByte(r), ToByte(g), ToByte(b), pixel.A);
                }
            }
        });
    }

    /// <summary>
    /// For red (contrast 1.0), 0 maps to 0.058 and 1 maps to 0.977, so red never reaches pure black
    /// or white.
    /// </summary>
    private static float ArriLogCurve(float value, float contrast)
    {
        var curved = (value * 0.93f + 0.04f - 0.5f) * contrast + 0.5f;
        return curved < 0.5f ? curved * 0.94f + 0.02f : 1f - (1f - curved) * 0.76f;
    }

    /// <summary>
    /// Soft bright look. It darkens by 7%, lifts more in shadows than in highlights, and lowers
    /// contrast to 0.9. A soft black is added, saturation is raised twice, and a closing shift
    /// leans toward yellow. Example for a black pixel: the lift is 0.2, contrast gives 0.23, plus
    /// 0.025 is 0.255, and plus the soft black is 0.273 per channel.
    /// </summary>
    private static void ApplyDisneyFilter(Image<Rgba32> image)
    {
        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    var pixel = row[x];
                    var r = pixel.R / 255f;
                    var g = pixel.G / 255f;
                    var b = pixel.B / 255f;

                    r *= 0.93f;
                    g *= 0.93f;
                    b *= 0.93f;

                    var preLuma = GetLuminance(r, g, b);
                    const float contrast = 0.9f;
                    var shadow = 1f - SmoothStep(0.04f, 0.52f, preLuma);
                    var highlight = SmoothStep(0.56f, 1f, preLuma);
                    // The masks come from the darkened luma, so the lift runs from 0.2 in deep
                    // shadows down to -0.035 at white.
                    var shadowContrastLock = 0.05f + shadow * 0.15f - highlight * 0.085f;

                    r += shadowContrastLock;
                    g += shadowContrastLock;
                    b += shadowContrastLock;
                    r = AdjustContrast(r, contrast) + 0.025f;
                    g = AdjustContrast(g, contrast) + 0.025f;
                    b = AdjustContrast(b, contrast) + 0.025f;

                    var softBlack = shadow * 0.018f;
                    r += softBlack;
                    g += softBlack;
                    b += softBlack;

                    const float desaturation = -0.1f;
                    // Measured once, this value is also the pivot for the vibrance stretch below,
                    // so that stretch pivots on luma from before the 10% step.
                    var finalLuma = GetLuminance(r, g, b);
                    // A negative amount moves each channel away from luma. This is a 10%
                    // saturation boost, and it comes before the vibrance boost further below.
                    r += (finalLuma - r) * desaturation;
                    g += (finalLuma - g) * desaturation;
                    b += (finalLuma - b) * desaturation;

                    var maxChannel = MathF.Max(r, MathF.Max(g, b));
                    var minChannel = MathF.Min(r, MathF.Min(g, b));
                    var saturationRange = Math.Clamp(maxChannel - minChannel, 0f, 1f);
                    // vibrance is 1.3 for gray and 1.0 for fully colorful pixels, so the combined
                    // stretch runs from 1.43 down to 1.1.
                    var vibrance = 1f + (1f - saturationRange) * 0.3f;
                    const float vividSaturation = 1.1f;
                    r = Mix(finalLuma, r, vividSaturation * vibrance);
                    g = Mix(finalLuma, g, vividSaturation * vibrance);
                    b = Mix(finalLuma, b, vividSaturation * vibrance);

                    r += 0.014f;
                    g += 0.022f;
                    b -= 0.024f;

                    row[x] = new Rgba32(ToByte(r), ToByte(g), ToByte(b), pixel.A);
                }
            }
        });
    }

    /// <summary>
    /// The same Rec. 601 weights that several filters compute inline.
    /// </summary>
    private static float GetLuminance(float r, float g, float b)
    {
        return r * 0.299f + g * 0.587f + b * 0.114f;
    }

    private static float AdjustContrast(float value, float contrast)
    {
        return (value - 0.5f) * contrast + 0.5f;
    }

    /// <summary>
    /// Hermite ease, with the two edges first and the input last. It returns 0 below edge0 and 1
    /// above edge1; SmoothStep(0.55, 1, 0.775) gives 0.5.
    /// </summary>
    private static float SmoothStep(float edge0, float edge1, float value)
    {
        var t = Math.Clamp((value - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Every branch returns a new image, which the caller owns and must dispose; source only gets
    /// read. renderScale is capped to 0.01..1, so it can only shrink the fixed pixel sizes, and
    /// Thickness is scaled by it too. Soft-print kinds use their own layout.
    /// </summary>
    public static Image<Rgba32> RenderFrame(Image<Rgba32> source, PhotoItem photo, EditState editState, FrameOptions options, double renderScale = 1.0)
    {
        if (options.Kind == FrameKind.None)
        {
            return source.Clone();
        }

        renderScale = Math.Clamp(renderScale, 0.01, 1.0);
        if (options.Kind is FrameKind.SoftPrintWarm or FrameKind.SoftPrintCool or FrameKind.SoftPrintGreen)
        {
            return RenderSoftPrintFrame(source, editState, options, renderScale);
        }

        var basePadding = (int)Math.Round(Math.Max(0, options.Thickness * renderScale));
        var hasVisibleText = !string.IsNullOrWhiteSpace(editState.OverlayText);
        // Height of the band below the lower padding. At scale 1 with Thickness 40: Polaroid gives
        // 80 without text and 96 with it; CameraMetadata gives 40 or 78; other kinds give 0, or 78
        // with text.
        var extraBottomSpace = options.Kind switch
        {
            FrameKind.Polaroid => hasVisibleText ? Math.Max(basePadding * 2, ScalePixels(96, renderScale)) : basePadding * 2,
            FrameKind.CameraMetadata => hasVisibleText ? Math.Max(basePadding, ScalePixels(78, renderScale)) : basePadding,
            _ => hasVisibleText ? Math.Max(basePadding, ScalePixels(78, renderScale)) : 0
        };
        // Film adds a side margin for perforations of at least 18 scaled pixels or half the
        // padding; Thickness 40 gives 20.
        var filmEdge = options.Kind == FrameKind.Film ? Math.Max(ScalePixels(18, renderScale), basePadding / 2) : 0;
        var shadow = options.ShadowEnabled ? ScalePixels(18, renderScale) : 0;
        // The shadow is added once, on the right and bottom. Example: a 1000 by 800 Film source,
        // Thickness 40, no text, no shadow gives 1120 by 880.
        var canvasWidth = source.Width + (basePadding + filmEdge) * 2 + shadow;
        var canvasHeight = source.Height + basePadding * 2 + extraBottomSpace + shadow;
        var frameColor = ParseColor(options.Color, Color.White);
        // With a shadow, the canvas starts dark and the frame color covers all but the right and
        // bottom strips.
        var background = options.ShadowEnabled ? Color.ParseHex("#141414") : frameColor;

        var canvas = new Image<Rgba32>(canvasWidth, canvasHeight, (Rgba32)background);
        var imageX = basePadding + filmEdge;
        var imageY = basePadding;

        if (options.ShadowEnabled)
        {
            canvas.Mutate(context => context.Fill(frameColor, new RectangleF(0, 0, canvasWidth - shadow, canvasHeight - shadow)));
        }

        canvas.Mutate(context => context.DrawImage(source, new Point(imageX, imageY), 1f));

        if (options.Kind == FrameKind.Film)
        {
            DrawFilmPerforations(canvas, basePadding, filmEdge, frameColor);
        }

        // The insets passed are the left padding, the right padding plus the shadow strip, the
        // band height, and the shadow strip as the gap below.
        DrawFrameText(canvas, editState.OverlayText, basePadding, basePadding + shadow, extraBottomSpace, shadow, options.TextHorizontalPosition, options.TextVerticalPosition, options.TextFontFamily, renderScale);

        if (options.RoundedCorners)
        {
            // Corners are cut after the text and perforations are drawn. The radius follows the
            // padding but stays between 12 and 96 scaled pixels.
            ApplyRoundedCorners(canvas, Math.Clamp(basePadding, ScalePixels(12, renderScale), ScalePixels(96, renderScale)));
        }

        return canvas;
    }

    /// <summary>
    /// Draws the trimmed text at the bottom right: first a translucent black copy shifted by
    /// shadowOffset, then translucent white on top. Blank text does nothing. The font size is
    /// width/34, held between 18 and 54 scaled pixels, so a 1700-wide image gets 50 and a 3400-wide
    /// one is capped at 54.
    /// </summary>
    public static void ApplyWatermark(Image<Rgba32> image, EditState editState, double renderScale = 1.0)
    {
        if (string.IsNullOrWhiteSpace(editState.WatermarkText))
        {
            return;
        }

        renderScale = Math.Clamp(renderScale, 0.01, 1.0);
        var family = ResolveFrameTextFont();
        var size = Math.Clamp(image.Width / 34f, 18f * (float)renderScale, 54f * (float)renderScale);
        var font = family.CreateFont(size, FontStyle.Bold);
        var text = editState.WatermarkText.Trim();

        image.Mutate(context =>
        {
            var measure = TextMeasurer.MeasureSize(text, new TextOptions(font));
            // Padding is the larger of 18 scaled pixels and 2.5% of the width. The position is
            // held at least padding from the top and left, so overlong text starts at the left
            // padding.
            var padding = Math.Max(18f * (float)renderScale, image.Width * 0.025f);
            var x = image.Width - measure.Width - padding;
            var y = image.Height - measure.Height - padding;
            var location = new PointF(Math.Max(padding, x), Math.Max(padding, y));
            var shadowOffset = Math.Max(1f, 2f * (float)renderScale);
            context.DrawText(
                text,
                font,
                Color.FromRgba(0, 0, 0, 120),
                new PointF(location.X + shadowOffset, location.Y + shadowOffset));
            context.DrawText(
                text,
                font,
                Color.FromRgba(255, 255, 255, 210),
                location);
        });
    }

    /// <summary>
    /// Draws orange date text over a dark brown offset copy near the bottom right, only when the
    /// stamp is enabled and the photo has non-blank date text. The size is width/38, held between
    /// 18 and 160 scaled pixels.
    /// </summary>
    public static void ApplyDateStamp(Image<Rgba32> image, PhotoItem photo, EditState editState, double renderScale = 1.0)
    {
        if (!editState.DateStampEnabled || string.IsNullOrWhiteSpace(photo.DateStampText))
        {
            return;
        }

        renderScale = Math.Clamp(renderScale, 0.01, 1.0);
        var family = ResolveDateStampFont();
        var size = Math.Clamp(image.Width / 38f, 18f * (float)renderScale, 160f * (float)renderScale);
        var font = family.CreateFont(size, FontStyle.Bold);
        var text = photo.DateStampText.Trim();

        image.Mutate(context =>
        {
            var measure = TextMeasurer.MeasureSize(text, new TextOptions(font));
            // Horizontal padding follows the width (3%) and vertical padding the height (3.5%).
            // The final position stays at least 12 scaled pixels from the top and left.
            var paddingX = Math.Max(18f * (float)renderScale, image.Width * 0.03f);
            var paddingY = Math.Max(16f * (float)renderScale, image.Height * 0.035f);
            var x = image.Width - measure.Width - paddingX;
            var y = image.Height - measure.Height - paddingY;
            var location = new PointF(Math.Max(12f * (float)renderScale, x), Math.Max(12f * (float)renderScale, y));
            var shadowOffset = Math.Max(1f, 2f * (float)renderScale);

            context.DrawText(
                text,
                font,
                Color.FromRgba(80, 24, 0, 150),
                new PointF(location.X + shadowOffset, location.Y + shadowOffset));
            context.DrawText(
                text,
                font,
                Color.FromRgba(255, 162, 70, 235),
                location);
        });
    }

    /// <summary>
    /// Negative sizes count as 0. Both 0, or a request equal to originalWidth and originalHeight,
    /// skips the resize. When only one side is given, the other follows the current aspect ratio:
    /// for 1200 by 800, width 600 gives height 400, never below 1. When both are given, Stretch
    /// ignores the aspect ratio.
    /// </summary>
    public static void ApplyResize(Image<Rgba32> image, EditState editState, int originalWidth = 0, int originalHeight = 0)
    {
        var width = Math.Max(0, editState.ResizeWidth);
        var height = Math.Max(0, editState.ResizeHeight);

        if (width == 0 && height == 0)
        {
            return;
        }

        if (width == originalWidth && height == originalHeight)
        {
            return;
        }

        if (width == 0)
        {
            width = Math.Max(1, (int)Math.Round(image.Width * (height / (double)image.Height)));
        }
        else if (height == 0)
        {
            height = Math.Max(1, (int)Math.Round(image.Height * (width / (double)image.Width)));
        }

        image.Mutate(context => context.Resize(new ResizeOptions
        {
            Mode = ResizeMode.Stretch,
            Size = new Size(width, height)
        }));
    }

    /// <summary>
    /// Lays the photo on a paper sheet that floats over a blurred copy of itself. The photo sits
    /// sidePadding from the paper's top and sides, so the deeper topPadding margin ends up below
    /// it. Example at scale 1, Thickness 40, 1000 by 800, no shadow: sidePadding 40, topPadding 88,
    /// spread 24, paper 1080 by 928, canvas 1128 by 976.
    /// </summary>
    private static Image<Rgba32> RenderSoftPrintFrame(Image<Rgba32> source, EditState editState, FrameOptions options, double renderScale)
    {
        var sidePadding = (int)Math.Round(Math.Max(18 * renderScale, options.Thickness * renderScale));
        var topPadding = Math.Max(ScalePixels(78, renderScale), sidePadding + ScalePixels(48, renderScale));
        // The shadow widens the canvas by 22 scaled pixels on the right and bottom. The shadow
        // fill itself is offset by shadowBlur, 10 scaled pixels.
        var shadow = options.ShadowEnabled ? ScalePixels(22, renderScale) : 0;
        var shadowBlur = ScalePixels(10, renderScale);
        var sheetSpread = Math.Max(ScalePixels(24, renderScale), sidePadding / 2);
        var paperWidthPlain = source.Width + sidePadding * 2;
        var paperHeightPlain = source.Height + sidePadding + topPadding;
        var canvasWidth = paperWidthPlain + sheetSpread * 2 + shadow;
        var canvasHeight = paperHeightPlain + sheetSpread * 2 + shadow;
        var frameColor = ParseColor(options.Color, Color.White);

        var canvas = CreateBlurredBackdrop(source, canvasWidth, canvasHeight, options.Kind);
        var paperX = sheetSpread;
        var paperY = sheetSpread;
        var photoX = paperX + sidePadding;
        var photoY = paperY + sidePadding;
        canvas.Mutate(context =>
        {
            if (options.ShadowEnabled)
            {
                context.Fill(Color.FromRgba(0, 0, 0, 96), new RectangleF(paperX + shadowBlur, paperY + shadowBlur, paperWidthPlain, paperHeightPlain));
            }
            context.Fill(frameColor, new RectangleF(paperX, paperY, paperWidthPlain, paperHeightPlain));
            context.DrawImage(source, new Point(photoX, photoY), 1f);
        });

        // The left and right insets keep the text within the photo's width. topPadding is the band
        // height, and bottomMargin is the backdrop below the paper, so the text lands in the
        // paper's lower margin.
        var leftMargin = paperX + sidePadding;
        var rightMargin = canvasWidth - (paperX + paperWidthPlain - sidePadding);
        var bottomMargin = canvasHeight - (paperY + paperHeightPlain);
        DrawFrameText(canvas, editState.OverlayText, leftMargin, rightMargin, topPadding, bottomMargin, options.TextHorizontalPosition, options.TextVerticalPosition, options.TextFontFamily, renderScale);
        return canvas;
    }

    private static Image<Rgba32> CreateBlurredBackdrop(Image<Rgba32> source, int width, int height, FrameKind kind)
    {
        // Crop-resizing fills the whole canvas and trims the overflow, then the copy is blurred
        // heavily, brightened and saturated.
        var background = source.Clone(context =>
        {
            context.Resize(new ResizeOptions
            {
                Mode = ResizeMode.Crop,
                Size = new Size(width, height)
            });
            context.GaussianBlur(24);
            context.Brightness(1.08f);
            context.Saturate(1.12f);
        });

        // A semi-transparent fill tints the backdrop: warm, cool, or, for SoftPrintGreen and any
        // other kind, greenish.
        var tint = kind switch
        {
            FrameKind.SoftPrintWarm => Color.FromRgba(255, 210, 180, 68),
            FrameKind.SoftPrintCool => Color.FromRgba(180, 220, 255, 64),
            _ => Color.FromRgba(214, 235, 180, 62)
        };

        background.Mutate(context => context.Fill(tint));
        return background;
    }

    /// <summary>
    /// Clears alpha outside a quarter circle in each corner and touches no color channel. dx and dy
    /// are 0 away from corners, so edges are kept. With radius 12, (0, 0) gives 144 + 144 = 288
    /// &gt; 144 and is cleared, while (11, 11) is kept. SaveJpeg flattens onto white, so the
    /// cleared corners become white.
    /// </summary>
    private static void ApplyRoundedCorners(Image<Rgba32> image, int radius)
    {
        var width = image.Width;
        var height = image.Height;
        var radiusSquared = radius * radius;
        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (var x = 0; x < width; x++)
                {
                    var dx = x < radius ? radius - x : x >= width - radius ? x - (width - radius - 1) : 0;
                    var dy = y < radius ? radius - y : y >= height - radius ? y - (height - radius - 1) : 0;
                    if (dx > 0 && dy > 0 && dx * dx + dy * dy > radiusSquared)
                    {
                        row[x].A = 0;
                    }
                }
            }
        });
    }

    /// <summary>
    /// thickness is the frame padding and perforation is the film margin. Holes are max(8,
    /// perforation/2) pixels square and spaced twice that apart, running from half the padding in
    /// from the left to before the right padding. One row starts halfway down the top padding; the
    /// other ends half the padding above the bottom. An outline inset by thickness follows, with
    /// stroke max(2, thickness/8).
    /// </summary>
    private static void DrawFilmPerforations(Image<Rgba32> canvas, int thickness, int perforation, Color frameColor)
    {
        var hole = Math.Max(8, perforation / 2);
        var gap = hole * 2;
        var top = thickness;

        canvas.Mutate(context =>
        {
            for (var x = thickness / 2; x < canvas.Width - thickness; x += gap)
            {
                context.Fill(Color.Black, new RectangleF(x, top / 2f, hole, hole));
                context.Fill(Color.Black, new RectangleF(x, canvas.Height - top / 2f - hole, hole, hole));
            }

            context.Draw(frameColor, Math.Max(2, thickness / 8), new RectangleF(thickness, thickness, canvas.Width - thickness * 2, canvas.Height - thickness * 2));
        });
    }

    /// <summary>
    /// Places black text in the bottom band; blank text draws nothing. Horizontal 0..100
    /// interpolates between the left limit and the rightmost start that respects the right inset.
    /// On a 1200-wide image with 200-wide text and insets of 40, 50% gives x = 500. Vertical 0 sits
    /// near the band's bottom and 100 near its top.
    /// </summary>
    private static void DrawFrameText(Image<Rgba32> image, string text, int leftInset, int rightInset, int bottomFrameHeight, int bottomInset, double horizontalPosition, double verticalPosition, string? fontFamilyName, double renderScale)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        renderScale = Math.Clamp(renderScale, 0.01, 1.0);
        var family = ResolveFrameTextFont(fontFamilyName);
        var size = Math.Clamp(image.Width / 44f, 18f * (float)renderScale, 42f * (float)renderScale);
        var font = family.CreateFont(size, FontStyle.Bold);
        var color = Color.Black;

        image.Mutate(context =>
        {
            var measure = TextMeasurer.MeasureSize(text, new TextOptions(font));
            var clampedHorizontal = Math.Clamp(horizontalPosition, 0, 100) / 100.0;
            var leftLimit = Math.Max(18 * renderScale, leftInset);
            var rightLimit = image.Width - measure.Width - Math.Max(18 * renderScale, rightInset);
            var x = leftLimit + (rightLimit - leftLimit) * clampedHorizontal;
            var bottomEdge = image.Height - bottomInset;
            // Band height, raised to the text height plus 18 scaled pixels when the band is
            // shorter.
            var visibleFrame = Math.Max(bottomFrameHeight, measure.Height + 18 * renderScale);
            var bottomFrameTop = bottomEdge - visibleFrame;
            var bottomReference = Math.Max(8 * renderScale, visibleFrame * 0.12f);
            var bottomInsetFromFrameBottom = Math.Max(12 * renderScale, visibleFrame * 0.18f);
            var bottomY = bottomEdge - measure.Height - bottomInsetFromFrameBottom;
            var topY = bottomFrameTop + bottomReference;
            var clampedVertical = Math.Clamp(verticalPosition, 0, 100) / 100.0;
            var y = bottomY + (topY - bottomY) * clampedVertical;
            context.DrawText(text, font, color, new PointF(Math.Max(10f * (float)renderScale, (float)x), Math.Max(10f * (float)renderScale, (float)y)));
        });
    }

    /// <summary>
    /// Uses the requested family when it is installed, otherwise the first installed name from a
    /// fixed list, and finally the first family the system reports. First throws if no fonts exist
    /// at all.
    /// </summary>
    private static FontFamily ResolveFrameTextFont(string? requestedFontName = null)
    {
        if (!string.IsNullOrWhiteSpace(requestedFontName) && SystemFonts.Collection.TryGet(requestedFontName, out var requestedFamily))
        {
            return requestedFamily;
        }

        foreach (var candidate in new[] { "Malgun Gothic", "맑은 고딕", "Segoe UI" })
        {
            if (SystemFonts.Collection.TryGet(candidate, out var family))
            {
                return family;
            }
        }

        return SystemFonts.Collection.Families.First();
    }

    /// <summary>
    /// Example: 18 at scale 0.25 is 4.5, which Math.Round takes to the even 4. At scale 0.01, 0.18
    /// rounds to 0 and is raised to 1.
    /// </summary>
    private static int ScalePixels(double pixels, double renderScale)
    {
        return Math.Max(1, (int)Math.Round(pixels * renderScale));
    }

    /// <summary>
    /// Same fallback pattern as ResolveFrameTextFont, with its own list and no caller choice.
    /// </summary>
    private static FontFamily ResolveDateStampFont()
    {
        foreach (var candidate in new[] { "Consolas", "Cascadia Mono", "Courier New", "Segoe UI Mono", "Malgun Gothic" })
        {
            if (SystemFonts.Collection.TryGet(candidate, out var family))
            {
                return family;
            }
        }

        return SystemFonts.Collection.Families.First();
    }

    private static Color ParseColor(string hex, Color fallback)
    {
        try
        {
            // Removes every '#' before parsing. Any failure, including a null string, returns
            // fallback.
            return Color.ParseHex(hex.Replace("#", string.Empty));
        }
        catch
        {
            return fallback;
        }
    }

    private static void SaveJpeg(Image<Rgba32> image, string outputPath)
    {
        // JPEG stores no alpha, so the image is drawn over opaque white first. Only this temporary
        // is disposed here, and the caller keeps image.
        using var flattened = new Image<Rgba32>(image.Width, image.Height, (Rgba32)Color.White);
        flattened.Mutate(context => context.DrawImage(image, new Point(0, 0), 1f));
        flattened.Save(outputPath, new JpegEncoder { Quality = 92 });
    }

    private static string BuildOutputPath(string sourcePath, string? outputDirectory = null)
    {
        // Writes beside the source unless a folder is given, and uses the Pictures folder when
        // GetDirectoryName returns null.
        var directory = !string.IsNullOrWhiteSpace(outputDirectory)
            ? outputDirectory
            : Path.GetDirectoryName(sourcePath) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        var baseName = Path.GetFileNameWithoutExtension(sourcePath);
        var outputPath = Path.Combine(directory, $"{baseName}_edited.jpg");
        var counter = 1;

        // Tries baseName_edited.jpg, then _edited_1, _edited_2 and so on, taking the first name
        // not present. Example: photo.png with photo_edited.jpg present gives photo_edited_1.jpg.
        while (File.Exists(outputPath))
        {
            outputPath = Path.Combine(directory, $"{baseName}_edited_{counter++}.jpg");
        }

        return outputPath;
    }
}
