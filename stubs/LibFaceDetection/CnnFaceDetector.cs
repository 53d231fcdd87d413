// Stand-in for LibFaceDetection (libfacedetection's .NET binding; neither is served here). Only the members
// brivezo.ai.Face_libface calls. It detects faces for real with a small Haar-cascade detector over the
// frontal-face cascade of Debian's opencv-data package: grey image, integral images, a 24x24 window over
// a pyramid of scales with the cascade's stage and variance-normalised feature rules, overlapping hits
// grouped into one face. Confidence is the share of agreeing hits, 0..1. Plain C#: x64 and arm64 alike.
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace LibFaceDetection;

public sealed class CnnFaceDetected
{
    public float Confidence { get; init; }
    public Rectangle Rectangle { get; init; }
}

public sealed class CnnFaceDetector
{
    /// <summary>
    /// This stub reads a Haar cascade XML from this path the first time Detect runs. The real
    /// libfacedetection runs a CNN whose weights are built into the library, so it reads no such
    /// file.
    /// </summary>
    public static string CascadePath { get; set; } = "/usr/share/opencv4/haarcascades/haarcascade_frontalface_default.xml";

    private const double ScaleFactor = 1.1;
    private const int MinNeighbors = 3;
    private const double GroupEps = 0.2;

    private sealed record Stump(int Feature, float Threshold, float Left, float Right);
    private sealed record Stage(float Threshold, Stump[] Stumps);
    private sealed record Cascade(int Width, int Height, Stage[] Stages, (int X, int Y, int W, int H, float Weight)[][] Features);

    private static readonly Lazy<Cascade> Loaded = new(() => Load(CascadePath));

    private static Cascade Load(string path)
    {
        var cascade = XDocument.Load(path).Root!.Element("cascade")!;
        float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        string[] Words(XElement e) => e.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var stages = cascade.Element("stages")!.Elements("_").Select(s => new Stage(
            F(s.Element("stageThreshold")!.Value),
            s.Element("weakClassifiers")!.Elements("_").Select(w =>
            {
                var node = Words(w.Element("internalNodes")!);
                var leaf = Words(w.Element("leafValues")!);
                return new Stump(int.Parse(node[2]), F(node[3]), F(leaf[0]), F(leaf[1]));
            }).ToArray())).ToArray();
        var features = cascade.Element("features")!.Elements("_").Select(f => f.Element("rects")!.Elements("_").Select(r =>
        {
            var v = Words(r);
            return (int.Parse(v[0]), int.Parse(v[1]), int.Parse(v[2]), int.Parse(v[3]), F(v[4]));
        }).ToArray()).ToArray();
        return new Cascade(int.Parse(cascade.Element("width")!.Value), int.Parse(cascade.Element("height")!.Value), stages, features);
    }

    /// <summary>Faces in a 24-bit image (BGR, or RGB when <paramref name="isRgb"/>) of the given stride.</summary>
    public IReadOnlyList<CnnFaceDetected> Detect(IntPtr image, bool isRgb, int width, int height, int stride)
    {
        var cascade = Loaded.Value;
        var pixels = new byte[stride * height];
        Marshal.Copy(image, pixels, 0, pixels.Length);
        var grey = new float[width * height];
        int r = isRgb ? 0 : 2, b = isRgb ? 2 : 0;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int p = y * stride + x * 3;
                grey[y * width + x] = 0.299f * pixels[p + r] + 0.587f * pixels[p + 1] + 0.114f * pixels[p + b];
            }

        var hits = new List<Rectangle>();
        for (double scale = 1; width / scale >= cascade.Width && height / scale >= cascade.Height; scale *= ScaleFactor)
        {
            int sw = (int)(width / scale), sh = (int)(height / scale);
            var (sum, sq) = Integrals(Resize(grey, width, height, sw, sh), sw, sh);
            int step = scale > 2 ? 1 : 2;
            for (int y = 0; y + cascade.Height <= sh; y += step)
                for (int x = 0; x + cascade.Width <= sw; x += step)
                    if (Passes(cascade, sum, sq, sw + 1, x, y))
                        hits.Add(new Rectangle((int)Math.Round(x * scale), (int)Math.Round(y * scale),
                            (int)Math.Round(cascade.Width * scale), (int)Math.Round(cascade.Height * scale)));
        }
        return Group(hits);
    }

    private static float[] Resize(float[] src, int w, int h, int dw, int dh)
    {
        if (dw == w && dh == h) return src;
        var dst = new float[dw * dh];
        double fx = (double)w / dw, fy = (double)h / dh;
        for (int y = 0; y < dh; y++)
        {
            double sy = Math.Max(0, (y + 0.5) * fy - 0.5);
            int y0 = Math.Min((int)sy, h - 1), y1 = Math.Min(y0 + 1, h - 1);
            float wy = (float)(sy - y0);
            for (int x = 0; x < dw; x++)
            {
                double sx = Math.Max(0, (x + 0.5) * fx - 0.5);
                int x0 = Math.Min((int)sx, w - 1), x1 = Math.Min(x0 + 1, w - 1);
                float wx = (float)(sx - x0);
                float top = src[y0 * w + x0] * (1 - wx) + src[y0 * w + x1] * wx;
                float bottom = src[y1 * w + x0] * (1 - wx) + src[y1 * w + x1] * wx;
                dst[y * dw + x] = top * (1 - wy) + bottom * wy;
            }
        }
        return dst;
    }

    private static (double[] Sum, double[] Sq) Integrals(float[] img, int w, int h)
    {
        int iw = w + 1;
        var sum = new double[iw * (h + 1)];
        var sq = new double[iw * (h + 1)];
        for (int y = 1; y <= h; y++)
        {
            double row = 0, rowSq = 0;
            for (int x = 1; x <= w; x++)
            {
                double v = Math.Round(img[(y - 1) * w + x - 1]);
                row += v;
                rowSq += v * v;
                sum[y * iw + x] = sum[(y - 1) * iw + x] + row;
                sq[y * iw + x] = sq[(y - 1) * iw + x] + rowSq;
            }
        }
        return (sum, sq);
    }

    private static double Area(double[] s, int iw, int x, int y, int w, int h) =>
        s[(y + h) * iw + x + w] - s[y * iw + x + w] - s[(y + h) * iw + x] + s[y * iw + x];

    private static bool Passes(Cascade c, double[] sum, double[] sq, int iw, int x, int y)
    {
        // variance normalisation over the window less a one-pixel border
        int nw = c.Width - 2, nh = c.Height - 2;
        double s = Area(sum, iw, x + 1, y + 1, nw, nh);
        double nf = nw * nh * Area(sq, iw, x + 1, y + 1, nw, nh) - s * s;
        nf = nf > 0 ? Math.Sqrt(nf) : 1;

        foreach (var stage in c.Stages)
        {
            double stageSum = 0;
            foreach (var stump in stage.Stumps)
            {
                double value = 0;
                foreach (var (rx, ry, rw, rh, weight) in c.Features[stump.Feature])
                    value += weight * Area(sum, iw, x + rx, y + ry, rw, rh);
                stageSum += value / nf < stump.Threshold ? stump.Left : stump.Right;
            }
            if (stageSum < stage.Threshold) return false;
        }
        return true;
    }

    private static bool Similar(Rectangle a, Rectangle b)
    {
        double delta = GroupEps * (Math.Min(a.Width, b.Width) + Math.Min(a.Height, b.Height)) * 0.5;
        return Math.Abs(a.X - b.X) <= delta && Math.Abs(a.Y - b.Y) <= delta &&
               Math.Abs(a.Right - b.Right) <= delta && Math.Abs(a.Bottom - b.Bottom) <= delta;
    }

    /// <summary>Clusters of similar hits become one face; clusters with too few hits, or inside a stronger one, go.</summary>
    private static List<CnnFaceDetected> Group(List<Rectangle> hits)
    {
        var parent = Enumerable.Range(0, hits.Count).ToArray();
        int Root(int i) => parent[i] == i ? i : parent[i] = Root(parent[i]);
        for (int i = 0; i < hits.Count; i++)
            for (int j = i + 1; j < hits.Count; j++)
                if (Similar(hits[i], hits[j])) parent[Root(i)] = Root(j);

        var clusters = hits.Select((rect, i) => (rect, root: Root(i))).GroupBy(h => h.root)
            .Select(g => (Count: g.Count(), Rect: new Rectangle(
                (int)Math.Round(g.Average(h => h.rect.X)), (int)Math.Round(g.Average(h => h.rect.Y)),
                (int)Math.Round(g.Average(h => h.rect.Width)), (int)Math.Round(g.Average(h => h.rect.Height)))))
            .Where(c => c.Count > MinNeighbors).ToList();

        return clusters.Where(c => !clusters.Any(o => o.Count > Math.Max(MinNeighbors, c.Count) &&
                    Rectangle.Inflate(o.Rect, (int)(o.Rect.Width * GroupEps), (int)(o.Rect.Height * GroupEps)).Contains(c.Rect)))
            .Select(c => new CnnFaceDetected { Confidence = c.Count / (float)(c.Count + MinNeighbors), Rectangle = c.Rect })
            .ToList();
    }
}
