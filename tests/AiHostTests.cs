/*
 * xUnit tests for the AI host. They cover plugin loading through PluginObjectManager, the YOLO,
 * face and student-discipline detectors fed BGRA and I420 buffers, and ImageConvert's conversions
 * back to bitmaps. Repo finds the solution root and turns SkiaSharp bitmaps into those raw
 * buffers. The detector tests also check the time window: with AllowBeginTime 31 seconds in the
 * past, the calls return no detection. The class belongs to the StuDiscipline collection, so xUnit
 * runs it serially with the other classes in that collection.
 */
using System.Runtime.InteropServices;
using AIAbstractions;
using brivezo.ai;
using Plugin.StuDiscipline.Models;
using SkiaSharp;

namespace Tests;

static class Repo
{
    public static readonly string Root = FindRoot();
    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "brivezo.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public static byte[] Bgra(SKBitmap bmp)
    {
        using var bgra = bmp.Copy(SKColorType.Bgra8888);
        var data = new byte[bgra.Width * bgra.Height * 4];
        Marshal.Copy(bgra.GetPixels(), data, 0, data.Length);
        return data;
    }

    /// <summary>BT.601 limited-range I420 of a bitmap.</summary>
    public static byte[] I420(SKBitmap bmp)
    {
        // For 320x240: ySize 76800, cSize 160*120 = 19200, 115200 bytes in all; an odd width or
        // height leaves the last column or row out of the chroma planes.
        int w = bmp.Width, h = bmp.Height, ySize = w * h, cSize = (w / 2) * (h / 2);
        var yuv = new byte[ySize + cSize * 2];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var c = bmp.GetPixel(x, y);
                yuv[y * w + x] = (byte)Math.Clamp(16 + 0.257 * c.Red + 0.504 * c.Green + 0.098 * c.Blue, 0, 255);
                // Chroma comes from the top-left pixel of each 2x2 block, not an average; luma for
                // white is 16 + 0.859 * 255 ≈ 235, truncated by the byte cast.
                if (x % 2 == 0 && y % 2 == 0 && x / 2 < w / 2 && y / 2 < h / 2)
                {
                    int i = (y / 2) * (w / 2) + x / 2;
                    yuv[ySize + i] = (byte)Math.Clamp(128 - 0.148 * c.Red - 0.291 * c.Green + 0.439 * c.Blue, 0, 255);
                    yuv[ySize + cSize + i] = (byte)Math.Clamp(128 + 0.439 * c.Red - 0.368 * c.Green - 0.071 * c.Blue, 0, 255);
                }
            }
        return yuv;
    }
}

[Collection("StuDiscipline")]
public class AiHostTests
{
    [Fact]
    public void PluginObjectManager_LoadsTheDisciplinePlugin()
    {
        var baseDir = AppContext.BaseDirectory.TrimEnd('/');
        // Takes the build configuration from the output path: .../bin/Debug/net10.0/ is trimmed to
        // .../bin/Debug/net10.0, whose parent folder name is Debug.
        var configuration = Path.GetFileName(Path.GetDirectoryName(baseDir))!;
        var built = Path.Combine(Repo.Root, "src", "Plugin.StuDiscipline", "bin", configuration, "net10.0");
        var folder = Directory.CreateTempSubdirectory("plugins").FullName;
        foreach (var file in Directory.GetFiles(built))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        // A text file named like an assembly checks that a load failure is skipped rather than
        // failing the whole folder.
        File.WriteAllText(Path.Combine(folder, "notes.dll"), "not an assembly");

        using var manager = new PluginObjectManager();
        Assert.Empty(manager.LoadPlugins(Path.Combine(folder, "missing")));
        var engine = Assert.Single(manager.LoadPlugins(folder));
        Assert.Equal("StuDisciplineEngine", engine.EngineName);
        Assert.Same(engine, manager.SelectEngine(HardwareCapability.CPU));
        // Reads the private _loadContexts field by reflection; renaming or retyping it breaks this
        // test only at run time.
        var contexts = (List<System.Runtime.Loader.AssemblyLoadContext>)typeof(PluginObjectManager)
            .GetField("_loadContexts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(manager)!;
        Assert.Contains(contexts, c => c.Name == "Plugin.StuDiscipline.dll");
        Assert.DoesNotContain(contexts, c => c.Name == "notes.dll");   // a dll that fails to load keeps no context
    }

    [Fact]
    public void Yolo_DetectsBrightSquareFromBgraAndYuvUntilTimeIsUp()
    {
        TestModels.Yolo26(Path.Combine(AppContext.BaseDirectory, "yolo26n.xml"));
        using var frame = Frames.Bitmap(320, 240, 200, 40, 60);
        Assert.False(new Yolo_Object().ToDetByBgra(Repo.Bgra(frame), 320, 240).Item1);   // before Create
        var yolo = Yolo_Object.Instance;
        yolo.AllowBeginTime = DateTime.Now;
        yolo.Create();
        Assert.True(yolo.IsInited);

        // Both input paths must give one box; the tolerance of 0.02 is about 6 px across 320 and 5
        // px across 240, e.g. X near 200/320 = 0.625.
        foreach (var (found, boxes) in new[] { yolo.ToDetByBgra(Repo.Bgra(frame), 320, 240), yolo.ToDetByYUV(Repo.I420(frame), 320, 240) })
        {
            Assert.True(found);
            var box = Assert.Single(boxes);
            Assert.Equal("0", box.Label);
            Assert.Equal(200 / 320f, box.X, 0.02f);
            Assert.Equal(40 / 240f, box.Y, 0.02f);
            Assert.Equal(60 / 320f, box.Width, 0.02f);
            Assert.Equal(60 / 240f, box.Height, 0.02f);
        }

        // Moving the start 31 seconds back puts the calls outside the window: no detection and an
        // empty list for YUV and BGRA alike.
        yolo.AllowBeginTime = DateTime.Now.AddSeconds(-31);
        var (late, none) = yolo.ToDetByYUV(Repo.I420(frame), 320, 240);
        Assert.False(late);
        Assert.Empty(none);
        Assert.False(yolo.ToDetByBgra(Repo.Bgra(frame), 320, 240).Item1);
    }

    /// <summary>
    /// Boxes are fractions, so the point is about (0.423, 0.287) and the check also holds for the
    /// doubled picture; the width check multiplies by 548, so it stays in original-size pixels.
    /// </summary>
    static void AssertMessiFace(List<ObjectDetectionResult> faces)
    {
        // Messi's face is around (232, 98) in the 548 x 342 picture
        Assert.Contains(faces, f => f.Label == "face" && f.X < 232 / 548f && f.X + f.Width > 232 / 548f &&
                                    f.Y < 98 / 342f && f.Y + f.Height > 98 / 342f && f.Width * 548 is > 25 and < 100);
    }

    [Fact]
    public void Face_FindsTheFaceInBgraYuvAndLargePictures()
    {
        using var messi = SKBitmap.Decode(Path.Combine(Repo.Root, "..", "shared", "testdata", "messi5.jpg"));
        var face = Face_libface.Instance;

        var (found, faces) = face.ToDetByBgra(Repo.Bgra(messi), messi.Width, messi.Height);
        Assert.True(found);
        AssertMessiFace(faces);

        var (foundYuv, facesYuv) = face.ToDetByYUV(Repo.I420(messi), messi.Width, messi.Height);
        Assert.True(foundYuv);
        AssertMessiFace(facesYuv);

        using var large = messi.Resize(new SKImageInfo(messi.Width * 2, messi.Height * 2), new SKSamplingOptions(SKFilterMode.Linear));
        var (foundLarge, facesLarge) = face.ToDetByBgra(Repo.Bgra(large), large.Width, large.Height);
        Assert.True(foundLarge);
        AssertMessiFace(facesLarge);

        using var blank = Frames.Bitmap(320, 240, 0, 0, 0);
        // The pattern always matches, so the result is compared as (found, count): a blank frame
        // must give no face and an empty list.
        Assert.Equal((false, 0), face.ToDetByBgra(Repo.Bgra(blank), 320, 240) is var (b, l) ? (b, l.Count) : default);
    }

    [Fact]
    public void StuDiscipline_FlagsTheWarningFrameAndPassesEventsOn()
    {
        TestModels.Head(Path.Combine(AppContext.BaseDirectory, "damoyolo_head_ov.xml"));
        var check = brivezo.ai.StuDiscipline.Instance;
        check.AllowBeginTime = DateTime.Now;
        check.Create();
        var events = new List<MoveEvent>();
        check.MoveDetected += (_, e) => events.Add(e);

        var results = new List<int>();
        int x = 20;
        // The loop stops at the first event or after 30 frames; x stays 20 for six frames, then
        // moves 8 px per frame: 28, 36, 44 and so on.
        for (int i = 0; i < 30 && events.Count == 0; i++)
        {
            using var frame = Frames.Bitmap(320, 240, i < 6 ? x : x += 8, 100, 40);
            var (ok, result) = check.ProcessFrameByYuv(Repo.I420(frame), 320, 240);
            Assert.True(ok);
            Assert.Single(result.Heads);
            results.Add(check.ResultStuResult);
        }
        Assert.Equal(MoveEventType.WARNING, Assert.Single(events).Type);
        Assert.Equal(1, results[^1]);
        Assert.All(results[..^1], r => Assert.Equal(0, r));

        // A frame whose box has not moved since the last one brings the result back to 0.
        using (var frame = Frames.Bitmap(320, 240, x, 100, 40))
            check.ProcessFrameByYuv(Repo.I420(frame), 320, 240);
        Assert.Equal(0, check.ResultStuResult);

        check.AllowBeginTime = DateTime.Now.AddSeconds(-31);
        using (var frame = Frames.Bitmap(320, 240, x + 30, 100, 40))
            Assert.False(check.ProcessFrameByYuv(Repo.I420(frame), 320, 240).Item1);
        Assert.Equal(0, check.ResultStuResult);
        using (var frame = Frames.Bitmap(320, 240, x, 100, 40))
            Assert.False(check.ToDetByBgra(Repo.Bgra(frame), 320, 240).Item1);   // the window is over for BGRA too
        check.Dispose();

        check.AllowBeginTime = DateTime.Now;                            // disposed: no engine to run on
        using (var frame = Frames.Bitmap(320, 240, x, 100, 40))
            Assert.False(check.ToDetByYUV(Repo.I420(frame), 320, 240).Item1 || check.ToDetByBgra(Repo.Bgra(frame), 320, 240).Item1);
    }

    [Fact]
    public void ImageConvert_YuvAndBgraToBitmap()
    {
        // I420 2x2 blocks: red, green, blue, white (BT.601 limited range)
        var yuv = new byte[] { 81, 81, 145, 145, 81, 81, 145, 145, 41, 41, 235, 235, 41, 41, 235, 235, 90, 54, 240, 128, 240, 34, 110, 128 };
        // Layout for 4x4: 16 Y bytes row by row, then 4 U and 4 V bytes, one per 2x2 block; pixel
        // (3, 1) lies in the top-right block, green, and (2, 2) in the white one.
        using var bmp = ImageConvert.Yuv420pToSKBitmap(yuv, 4, 4);
        void Near(SKColor expected, SKColor actual)
        {
            Assert.InRange(actual.Red, expected.Red - 3, expected.Red + 3);
            Assert.InRange(actual.Green, expected.Green - 3, expected.Green + 3);
            Assert.InRange(actual.Blue, expected.Blue - 3, expected.Blue + 3);
        }
        Near(new SKColor(255, 0, 0), bmp.GetPixel(0, 0));
        Near(new SKColor(0, 255, 0), bmp.GetPixel(3, 1));
        Near(new SKColor(0, 0, 255), bmp.GetPixel(1, 3));
        Near(new SKColor(255, 255, 255), bmp.GetPixel(2, 2));

        var bgra = new byte[] { 10, 20, 30, 255, 40, 50, 60, 255 };
        using var copy = ImageConvert.BgraToSkBitmap(bgra, 2, 1);
        // Input bytes are B, G, R, A, so 10, 20, 30 reads back as red 30, green 20, blue 10.
        Assert.Equal(new SKColor(30, 20, 10), copy.GetPixel(0, 0));
        Assert.Equal(new SKColor(60, 50, 40), copy.GetPixel(1, 0));

        // Buffers too short for the size are rejected: 2x2 BGRA needs 16 bytes but gets 8, and 8x8
        // I420 needs 96 but gets 24.
        Assert.Throws<ArgumentException>(() => ImageConvert.BgraToSkBitmap(bgra, 2, 2));
        Assert.Throws<ArgumentException>(() => ImageConvert.Yuv420pToSKBitmap(yuv, 8, 8));
    }
}
