/*
 * Tests the brivezo.utils helpers against temporary files: logging and zipping logs, image
 * merging, GIF building, dated file saving, QR generation and reachability checks. Each test
 * creates its own uniquely named temp directory, so runs do not interfere. LogUploadTests point
 * LogUploadService at a local BugReportServer and check the success path and a failure at each of
 * its three steps: prefetch, PUT and report.
 */
using System.IO.Compression;
using brivezo.utils;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SkiaSharp;
using ZXing;

namespace Tests;

public class UtilsTests
{
    /// <summary>
    /// Creates a fresh directory under the temp path with a random name.
    /// </summary>
    static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "utils-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Encodes a solid-colour image at quality 95; the quality only affects JPEG.
    /// </summary>
    static byte[] Encode(int w, int h, SKColor color, SKEncodedImageFormat format)
    {
        using var bmp = new SKBitmap(w, h);
        bmp.Erase(color);
        using var data = bmp.Encode(format, 95);
        return data.ToArray();
    }

    [Fact]
    public void LogHelper_WritesMethodNamesAndZipsLogsToDesktop()
    {
        var dir = TempDir();
        var home = TempDir();
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));
        Directory.CreateDirectory(Path.Combine(dir, "log"));
        // Files in dir/log are gathered into the zip alongside the app's own log.
        File.WriteAllText(Path.Combine(dir, "log", "native.txt"), "native");
        // HOME is redirected so ToZIPFile writes to a Desktop folder under the temp home; it is
        // restored in finally.
        var oldHome = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", home);
        try
        {
            // The constructor sets up logging under dir, and the static log methods write there
            // afterwards.
            var helper = new LogHelper(dir);
            LogHelper.LogInfo("info line");
            LogHelper.LogWarning("warning line");
            LogHelper.LogError("error line");

            var logFile = Directory.GetFiles(Path.Combine(dir, "logs")).Single();
            var text = File.ReadAllText(logFile);
            // Each line carries a level tag and the name of the calling method, here the test
            // itself.
            Assert.Contains("[INF] [方法: LogHelper_WritesMethodNamesAndZipsLogsToDesktop] info line", text);
            Assert.Contains("[WRN]", text);
            Assert.Contains("[ERR]", text);

            var zip = LogHelper.ToZIPFile();
            Assert.Equal(Path.Combine(home, "Desktop"), Path.GetDirectoryName(zip));
            using (var archive = ZipFile.OpenRead(zip))
                Assert.Equal(new[] { Path.GetFileName(logFile), "native.txt" }, archive.Entries.Select(e => e.Name).Order());
            helper.Dispose();
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", oldHome);
        }
    }

    [Fact]
    public void MergeImagesVertically_ScalesToWidestAndStacksInOrder()
    {
        var dir = TempDir();
        var colors = new[] { SKColors.Red, SKColors.Lime, SKColors.Blue };
        // Widths are 100, 50 and 200. Each image is scaled to the widest, 200, keeping its aspect,
        // which gives heights 100, 200 and 20.
        var sizes = new[] { (100, 50), (50, 50), (200, 20) };
        var paths = new string[3];
        for (int i = 0; i < 3; i++)
        {
            paths[i] = Path.Combine(dir, $"{i}.png");
            File.WriteAllBytes(paths[i], Encode(sizes[i].Item1, sizes[i].Item2, colors[i], SKEncodedImageFormat.Png));
        }
        var output = Path.Combine(dir, "merged.png");

        ImageHelper.MergeImagesVertically(paths, output, SKEncodedImageFormat.Png);

        using var merged = SKBitmap.Decode(output);
        Assert.Equal(200, merged.Width);
        Assert.Equal(100 + 200 + 20, merged.Height);
        // y 50 falls in the first image (0..100), y 200 in the second (100..300) and y 310 in the
        // third (300..320).
        Assert.Equal(SKColors.Red, merged.GetPixel(100, 50));
        Assert.Equal(SKColors.Lime, merged.GetPixel(100, 200));
        Assert.Equal(SKColors.Blue, merged.GetPixel(100, 310));

        var notImage = Path.Combine(dir, "notes.png");
        File.WriteAllText(notImage, "not a picture");
        // A file that does not decode as an image makes the merge throw.
        Assert.ThrowsAny<Exception>(() => ImageHelper.MergeImagesVertically(new[] { paths[0], notImage }, Path.Combine(dir, "failed.png")));
    }

    [Fact]
    public void CreateGifFromBytes_OneFramePerJpegAtFirstSizeAndDelay_ThenEmpty()
    {
        var helper = new ImageHelper();
        // Three JPEG frames are queued, and the middle one is smaller.
        helper.WriteImage(Encode(64, 48, SKColors.Red, SKEncodedImageFormat.Jpeg));
        helper.WriteImage(Encode(32, 24, SKColors.Lime, SKEncodedImageFormat.Jpeg));
        helper.WriteImage(Encode(64, 48, SKColors.Blue, SKEncodedImageFormat.Jpeg));

        var gif = helper.CreateGifFromBytes("", 25);

        using var image = SixLabors.ImageSharp.Image.Load(gif);
        Assert.Equal(3, image.Frames.Count);
        // The GIF takes the first frame's 64x48 size, and each frame keeps the delay of 25.
        Assert.Equal((64, 48), (image.Width, image.Height));
        Assert.All(image.Frames, f => Assert.Equal(25, f.Metadata.GetGifMetadata().FrameDelay));
        // Building consumes the queued frames, so an immediate second call has nothing to use and
        // returns null.
        Assert.Null(helper.CreateGifFromBytes("", 25));

        helper.WriteImage(new byte[] { 1, 2, 3 });                       // a broken frame fails its own batch only
        // The bad batch returns null and is discarded, so the next batch holds only the new frame.
        Assert.Null(helper.CreateGifFromBytes("", 25));
        helper.WriteImage(Encode(16, 16, SKColors.Red, SKEncodedImageFormat.Jpeg));
        Assert.Single(SixLabors.ImageSharp.Image.Load(helper.CreateGifFromBytes("", 25)).Frames);
    }

    [Fact]
    public async Task SaveFileAsync_SavesUnderDateFolderWithUniqueName()
    {
        var root = TempDir();
        // The byte overload uses the default folder format yyyyMMdd; the stream overload is given
        // yyyy-MM.
        var fromBytes = await FileHelper.SaveFileAsync(root, new byte[] { 1, 2, 3 }, "photo.jpg");
        var fromStream = await FileHelper.SaveFileAsync(root, new MemoryStream(new byte[] { 4, 5 }), "photo.jpg", "yyyy-MM");

        // Returned paths are relative to root, with a forward slash after the date folder.
        Assert.StartsWith(DateTime.Now.ToString("yyyyMMdd") + "/", fromBytes);
        Assert.StartsWith(DateTime.Now.ToString("yyyy-MM") + "/", fromStream);
        Assert.EndsWith(".jpg", fromBytes);
        // The saved name keeps the extension but replaces the original name.
        Assert.NotEqual("photo.jpg", Path.GetFileName(fromBytes));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(root, fromBytes)));
        Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(Path.Combine(root, fromStream)));

        // Empty content and a blank name are both rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => FileHelper.SaveFileAsync(root, Array.Empty<byte>(), "a.jpg"));
        await Assert.ThrowsAsync<ArgumentException>(() => FileHelper.SaveFileAsync(root, new MemoryStream(), " "));
    }

    [Fact]
    public void GenerateQRCode_Is1024PngThatDecodesToContent()
    {
        // The PNG is decoded back and read with ZXing to prove it holds the content.
        var png = QRHelper.GenerateQRCode("https://example.test/device?id=42");

        using var bmp = SKBitmap.Decode(png);
        Assert.Equal((1024, 1024), (bmp.Width, bmp.Height));
        // The code is black and white, so the red channel alone serves as an 8-bit grey image.
        var gray = bmp.Pixels.Select(p => p.Red).ToArray();
        var source = new RGBLuminanceSource(gray, bmp.Width, bmp.Height, RGBLuminanceSource.BitmapFormat.Gray8);
        var result = new BarcodeReaderGeneric().Decode(source);
        Assert.Equal("https://example.test/device?id=42", result?.Text);
    }

    [Fact]
    public void IsConnected_Wlan_TrueForLoopbackFalseForUnresolvableName()
    {
        // Loopback must count as reachable. A name under the reserved .invalid domain cannot
        // resolve, so it must count as not reachable.
        Assert.True(NetWorkHelper.IsConnected_Wlan("127.0.0.1"));
        Assert.False(NetWorkHelper.IsConnected_Wlan("no-such-host.invalid"));
    }
}

public class LogUploadTests
{
    /// <summary>
    /// Plain text under a .zip name; the uploader sends the bytes as they are.
    /// </summary>
    static string LogFile(string text)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
        File.WriteAllText(path, text);
        return path;
    }

    static Task<bool> Upload(BugReportService.BugReportServer server, string service, string file)
    {
        // The service URL is static, so each call first points it at this test's server.
        LogUploadService.ServiceBaseUrl = server.BaseUrl;
        return LogUploadService.UploadLogAsync("app-1", "5551234", service, file, "13800000000", "crash", "camera froze", "2026-12-10 10:00");
    }

    [Fact]
    public async Task UploadLogAsync_SendsFileAndReport()
    {
        using var server = new BugReportService.BugReportServer();
        var file = LogFile("log contents");

        Assert.True(await Upload(server, "desk-cam", file));

        // The server keys uploads by object key. The stored body must equal the file, and the key
        // must end in .zip.
        var upload = Assert.Single(server.Uploads);
        Assert.Equal(File.ReadAllBytes(file), upload.Value.Body);
        Assert.EndsWith(".zip", upload.Key);
        var report = Assert.Single(server.Reports);
        // Each report field comes from the matching argument, and object_key ties the report to
        // the upload.
        Assert.Equal(("5551234", "desk-cam", "crash", "camera froze", upload.Key),
            (report["cid"], report["service"], report["issue_type"], report["description"], report["object_key"]));
    }

    [Fact]
    public async Task UploadLogAsync_FalseWhenAStepFails()
    {
        using var server = new BugReportService.BugReportServer();
        var file = LogFile("log contents");

        Assert.False(await Upload(server, "", file));                        // prefetch: code 1001
        server.PutUrlLifetime = TimeSpan.Zero;
        Assert.False(await Upload(server, "desk-cam", file));                // PUT: 403
        server.PutUrlLifetime = TimeSpan.FromMinutes(1);
        server.UploadLifetime = TimeSpan.Zero;
        Assert.False(await Upload(server, "desk-cam", file));                // report: code 1002
        // Only the third call got past its PUT, so one upload is stored, and no call had a report
        // accepted.
        Assert.Single(server.Uploads);
        Assert.Empty(server.Reports);
    }
}
