// Stand-in for SixLabors.ImageSharp.Drawing, which cannot be had here (every served release needs a
// paid licence). It holds only the members the photo editor calls: Fill of a rectangle or of the
// whole image, Draw of a rectangle outline, and DrawText(string, Font, Color, PointF). Painting is
// "source over" alpha blending with per-pixel coverage (fractional rectangle edges cover pixels
// partly); text is drawn from the glyph outlines SixLabors.Fonts' TextRenderer hands out, with
// curves flattened to lines and a non-zero scanline fill (4 sub-scanlines per pixel row).
using System.Numerics;
using SixLabors.Fonts;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SixLabors.ImageSharp.Drawing.Processing;

public static class DrawingExtensions
{
    private const int SubScanlines = 4;

    /// <summary>Blends the colour over the whole image.</summary>
    public static IImageProcessingContext Fill(this IImageProcessingContext source, Color color)
    {
        var size = source.GetCurrentSize();
        return source.Fill(color, new RectangleF(0, 0, size.Width, size.Height));
    }

    /// <summary>Blends the colour over the rectangle; pixels it covers partly get that share.</summary>
    public static IImageProcessingContext Fill(this IImageProcessingContext source, Color color, RectangleF rectangle)
        => Paint(source, color, rectangle, (y, x0, coverage) => AddRectangleCoverage(rectangle, y, x0, coverage, 1f));

    /// <summary>Outlines the rectangle with a pen of the given thickness centred on its edges.</summary>
    public static IImageProcessingContext Draw(this IImageProcessingContext source, Color color, float thickness, RectangleF rectangle)
    {
        var half = thickness / 2f;
        var outer = RectangleF.FromLTRB(rectangle.Left - half, rectangle.Top - half, rectangle.Right + half, rectangle.Bottom + half);
        var inner = rectangle.Width > thickness && rectangle.Height > thickness
            ? RectangleF.FromLTRB(rectangle.Left + half, rectangle.Top + half, rectangle.Right - half, rectangle.Bottom - half)
            : RectangleF.Empty;
        return Paint(source, color, outer, (y, x0, coverage) =>
        {
            AddRectangleCoverage(outer, y, x0, coverage, 1f);
            AddRectangleCoverage(inner, y, x0, coverage, -1f);
        });
    }

    /// <summary>Draws the text with its layout box's top-left corner at <paramref name="location"/>.</summary>
    public static IImageProcessingContext DrawText(this IImageProcessingContext source, string text, Font font, Color color, PointF location)
    {
        var outlines = new OutlineCollector();
        TextRenderer.RenderTextTo(outlines, text, new TextOptions(font) { Origin = location });
        if (outlines.Edges.Count == 0)
        {
            return source;
        }

        var edges = outlines.Edges;
        var bounds = RectangleF.FromLTRB(
            edges.Min(e => MathF.Min(e.X0, e.X1)), edges.Min(e => MathF.Min(e.Y0, e.Y1)),
            edges.Max(e => MathF.Max(e.X0, e.X1)), edges.Max(e => MathF.Max(e.Y0, e.Y1)));
        return Paint(source, color, bounds, (y, x0, coverage) => AddTextCoverage(edges, y, x0, coverage));
    }

    private delegate void RowCoverage(int y, int x0, Span<float> coverage);

    private static IImageProcessingContext Paint(IImageProcessingContext source, Color color, RectangleF area, RowCoverage rowCoverage)
    {
        var size = source.GetCurrentSize();
        var left = Math.Max(0, (int)MathF.Floor(area.Left));
        var top = Math.Max(0, (int)MathF.Floor(area.Top));
        var right = Math.Min(size.Width, (int)MathF.Ceiling(area.Right));
        var bottom = Math.Min(size.Height, (int)MathF.Ceiling(area.Bottom));
        if (right <= left || bottom <= top)
        {
            return source;
        }

        var paint = ((Rgba32)color).ToVector4();
        return source.ProcessPixelRowsAsVector4((Span<Vector4> row, Point start) =>
        {
            Span<float> coverage = new float[row.Length];
            rowCoverage(start.Y, start.X, coverage);
            for (var i = 0; i < row.Length; i++)
            {
                var alpha = paint.W * Math.Clamp(coverage[i], 0f, 1f);
                if (alpha <= 0f)
                {
                    continue;
                }

                var under = row[i];
                var outAlpha = alpha + under.W * (1f - alpha);
                var rgb = (new Vector3(paint.X, paint.Y, paint.Z) * alpha
                           + new Vector3(under.X, under.Y, under.Z) * under.W * (1f - alpha)) / outAlpha;
                row[i] = new Vector4(rgb, outAlpha);
            }
        }, new Rectangle(left, top, right - left, bottom - top));
    }

    private static void AddRectangleCoverage(RectangleF rectangle, int y, int x0, Span<float> coverage, float sign)
    {
        var rowShare = Overlap(y, rectangle.Top, rectangle.Bottom);
        if (rowShare <= 0f || rectangle.Width <= 0f)
        {
            return;
        }

        for (var i = 0; i < coverage.Length; i++)
        {
            coverage[i] += sign * rowShare * Overlap(x0 + i, rectangle.Left, rectangle.Right);
        }
    }

    /// <summary>The length of [pixel, pixel + 1] that lies inside [from, to].</summary>
    private static float Overlap(int pixel, float from, float to)
        => MathF.Max(0f, MathF.Min(pixel + 1, to) - MathF.Max(pixel, from));

    private static void AddTextCoverage(List<Edge> edges, int y, int x0, Span<float> coverage)
    {
        var crossings = new List<(float X, int Winding)>();
        for (var sub = 0; sub < SubScanlines; sub++)
        {
            var scanY = y + (sub + 0.5f) / SubScanlines;
            crossings.Clear();
            foreach (var edge in edges)
            {
                var (upper, lower) = edge.Y0 < edge.Y1 ? (edge.Y0, edge.Y1) : (edge.Y1, edge.Y0);
                if (scanY < upper || scanY >= lower)
                {
                    continue;
                }

                var t = (scanY - edge.Y0) / (edge.Y1 - edge.Y0);
                crossings.Add((edge.X0 + t * (edge.X1 - edge.X0), edge.Y1 > edge.Y0 ? 1 : -1));
            }

            crossings.Sort((a, b) => a.X.CompareTo(b.X));
            var winding = 0;
            for (var c = 0; c < crossings.Count; c++)
            {
                var wasInside = winding != 0;
                winding += crossings[c].Winding;
                if (wasInside && c > 0)
                {
                    AddSpan(coverage, x0, crossings[c - 1].X, crossings[c].X, 1f / SubScanlines);
                }
            }
        }
    }

    private static void AddSpan(Span<float> coverage, int x0, float from, float to, float weight)
    {
        var first = Math.Max(0, (int)MathF.Floor(from) - x0);
        var last = Math.Min(coverage.Length - 1, (int)MathF.Ceiling(to) - x0 - 1);
        for (var i = first; i <= last; i++)
        {
            coverage[i] += weight * Overlap(x0 + i, from, to);
        }
    }

    private readonly record struct Edge(float X0, float Y0, float X1, float Y1);

    /// <summary>Receives glyph outlines and keeps them as straight edges of closed contours.</summary>
    private sealed class OutlineCollector : IGlyphRenderer
    {
        public List<Edge> Edges { get; } = [];
        private Vector2 start;
        private Vector2 current;

        public void BeginFigure()
        {
        }

        public void MoveTo(Vector2 point)
        {
            EndFigure();
            start = current = point;
        }

        public void LineTo(Vector2 point)
        {
            if (point != current)
            {
                Edges.Add(new Edge(current.X, current.Y, point.X, point.Y));
            }

            current = point;
        }

        public void QuadraticBezierTo(Vector2 secondControlPoint, Vector2 point)
        {
            var from = current;
            var steps = Steps(Vector2.Distance(from, secondControlPoint) + Vector2.Distance(secondControlPoint, point));
            for (var i = 1; i <= steps; i++)
            {
                var t = i / (float)steps;
                var u = 1f - t;
                LineTo(u * u * from + 2f * u * t * secondControlPoint + t * t * point);
            }
        }

        public void CubicBezierTo(Vector2 secondControlPoint, Vector2 thirdControlPoint, Vector2 point)
        {
            var from = current;
            var steps = Steps(Vector2.Distance(from, secondControlPoint) + Vector2.Distance(secondControlPoint, thirdControlPoint)
                              + Vector2.Distance(thirdControlPoint, point));
            for (var i = 1; i <= steps; i++)
            {
                var t = i / (float)steps;
                var u = 1f - t;
                LineTo(u * u * u * from + 3f * u * u * t * secondControlPoint + 3f * u * t * t * thirdControlPoint + t * t * t * point);
            }
        }

        private static int Steps(float controlLength) => Math.Clamp((int)(controlLength / 2f), 1, 64);

        public void EndFigure() => LineTo(start);

        public void EndGlyph()
        {
        }

        public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;

        public void BeginText(in FontRectangle bounds)
        {
        }

        public void EndText()
        {
        }

        public TextDecorations EnabledDecorations() => TextDecorations.None;

        public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness)
        {
        }
    }
}
