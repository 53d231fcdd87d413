/*
 * Tests the video layer on raw byte buffers: the H264 encoder, two capture sources that deliver
 * frames through events, device capability lookups, camera control wrappers on absent devices,
 * JPEG encoding and watermark blending. Frames come from the I420 helper, and results are checked
 * by sampling single bytes or pixels at computed offsets. Capture handlers add to lists under a
 * lock, and the tests poll with SpinWait.SpinUntil so each wait is bounded.
 */
using brivezo.video;
using SkiaSharp;

namespace Tests;

public class VideoTests
{
    /// <summary>
    /// Y fills w*h bytes, then U and V take w*h/4 each; for 160x120, U starts at 19200, V at 24000,
    /// 28800 bytes in all.
    /// </summary>
    static byte[] I420(int w, int h, byte y, byte u, byte v)
    {
        var data = new byte[w * h * 3 / 2];
        Array.Fill(data, y, 0, w * h);
        Array.Fill(data, u, w * h, w * h / 4);
        Array.Fill(data, v, w * h * 5 / 4, w * h / 4);
        return data;
    }

    [Fact]
    public void H264Encoder_EncodesKeyFramesOnRequest()
    {
        using var encoder = new H264Encoder(160, 120, 10);
        var frames = Enumerable.Range(0, 5).Select(i => I420(160, 120, (byte)(40 + i * 30), 128, 128)).ToArray();

        var (first, firstFlag) = encoder.EncodeFrame_Sync(frames[0]);
        Assert.NotEmpty(first);
        // Bit 0 of the flag marks a key frame: the first frame is one, the next is not unless
        // forced.
        Assert.Equal(1, firstFlag & 1);
        Assert.Equal(0, encoder.EncodeFrame_Sync(frames[1]).flag & 1);
        var (forced, forcedFlag) = encoder.EncodeFrame_Sync(frames[2], forceKeyFrame: true);
        Assert.NotEmpty(forced);
        Assert.Equal(1, forcedFlag & 1);

        var packets = new List<(byte[], bool)>();
        // Assert.Single right after EncodeFrame expects the packet to have been raised before the
        // call returns.
        encoder.PacketEncoded += (data, key) => packets.Add((data, key));
        encoder.EncodeFrame(frames[3]);
        var (packet, key) = Assert.Single(packets);
        Assert.NotEmpty(packet);
        Assert.False(key);

        // A buffer other than 160*120*3/2 = 28800 bytes yields (null, 0), not an exception.
        Assert.Equal((null, 0), encoder.EncodeFrame_Sync(new byte[100]));
        encoder.Flush();                                                     // end of stream: the encoder takes no more frames
        Assert.Equal((null, 0), encoder.EncodeFrame_Sync(frames[4]));
        Assert.ThrowsAny<Exception>(() => new H264Encoder(161, 121, 10));    // x264 opens no odd size
    }

    [Fact]
    public void CaptureService_StaticStreamResolutionChangeAndMissingDevice()
    {
        using var service = new CameraCaptureService();
        Assert.False(service.Start("/dev/no-such-camera", "yuyv422", 640, 480));

        var picture = I420(64, 48, 90, 100, 110);
        service.StaticBmpYUV = picture;
        var frames = new List<byte[]>();
        service.FrameYUVCaptured += (_, f) => { lock (frames) frames.Add(f); };
        // With isSpecialStream the service repeats StaticBmpYUV; each frame must equal the picture
        // yet be a separate array.
        Assert.True(service.Start("picture", "yuv420p", 64, 48, isSpecialStream: true));
        // This wait is not asserted; the Count check below fails if two frames did not arrive
        // within three seconds.
        SpinWait.SpinUntil(() => { lock (frames) return frames.Count >= 2; }, 3000);
        lock (frames)
        {
            Assert.True(frames.Count >= 2);
            Assert.All(frames, f => { Assert.Equal(picture, f); Assert.NotSame(picture, f); });
        }

        Assert.True(service.ChangeResolution(32, 24, "yuv420p"));
        Assert.Equal((32, 24), service.FrameSize);
        int count;
        lock (frames) count = frames.Count;
        Assert.True(SpinWait.SpinUntil(() => { lock (frames) return frames.Count > count; }, 3000));

        service.Stop();
        lock (frames) count = frames.Count;
        // 150 ms with no new frame shows Stop ended delivery.
        Thread.Sleep(150);
        lock (frames) Assert.Equal(count, frames.Count);

        Assert.True(service.ChangeResolution(64, 48, "yuv420p"));            // a stopped service starts again
        Assert.True(SpinWait.SpinUntil(() => { lock (frames) return frames.Count > count; }, 3000));
        service.Dispose();
        Assert.Throws<ObjectDisposedException>(() => service.ChangeResolution(32, 24, "yuv420p"));
    }

    [Fact]
    public void DeviceEnumerator_ListsTheStandInCamera()
    {
        var (ok, devices) = DeviceEnumerator.EnumerateVideoDevices();
        Assert.True(ok);
        var camera = Assert.Single(devices);
        Assert.Equal("/dev/video0", camera.Name);
        // Keys sort as strings, so 1280x720 comes first: '1' precedes '6'.
        Assert.Equal(new[] { "1280x720", "640x480" }, camera.Capabilities.Keys.Order());
        Assert.Equal(new[] { "yuyv422", "mjpeg" }, camera.Capabilities["640x480"].PixelFormats);
        Assert.Equal(new[] { "mjpeg" }, camera.Capabilities["1280x720"].PixelFormats);   // YUYV 1280x720 at 10 fps dropped
        Assert.Equal(new[] { 30 }, camera.Capabilities["1280x720"].Fps);

        Assert.Equal(new[] { (640, 480, "yuyv422"), (640, 480, "mjpeg"), (1280, 720, "mjpeg") },
            DeviceEnumerator.GetSupportResolution("/dev/video0"));
        // This lookup goes by device path, so the name Camera_FlashCap accepts finds nothing.
        Assert.Empty(DeviceEnumerator.GetSupportResolution("Stand-in Camera"));

        // Ids 0 and 1 both give the first entry and 4 the 1280x720 MJPEG one; every other id
        // tried, 3 included, gives the default tuple.
        Assert.Equal((640, 480, "yuyv422"), DeviceEnumerator.GetResoltuionById("/dev/video0", 0));
        Assert.Equal((640, 480, "yuyv422"), DeviceEnumerator.GetResoltuionById("/dev/video0", 1));
        Assert.Equal((1280, 720, "mjpeg"), DeviceEnumerator.GetResoltuionById("/dev/video0", 4));
        foreach (var id in new[] { 2, 8, 16, 32, 3 })
            Assert.Equal(default, DeviceEnumerator.GetResoltuionById("/dev/video0", id));
    }

    [Fact]
    public async Task FlashCap_DeliversFramesOfTheAskedSizeUntilStopped()
    {
        var camera = new Camera_FlashCap();
        Assert.False(await camera.StartAsync("No Such Camera", "YUYV", 640, 480));
        // 800x600 fails because the camera does not offer that size.
        Assert.False(await camera.StartAsync("Stand-in Camera", "YUYV", 800, 600));

        var frames = new List<(int Length, int W, int H)>();
        camera.FrameYUVCaptured += (data, w, h) => { lock (frames) frames.Add((data.Length, w, h)); };
        Assert.True(await camera.StartAsync("Stand-in Camera", "YUYV", 640, 480));
        Assert.True(SpinWait.SpinUntil(() => { lock (frames) return frames.Count >= 2; }, 3000));
        // YUYV uses two bytes per pixel: 640 * 480 * 2 = 614400.
        lock (frames) Assert.All(frames, f => Assert.Equal((640 * 480 * 2, 640, 480), f));

        await camera.StopAsync();                                    // once stopped, no frame comes
        int count;
        lock (frames) count = frames.Count;
        await Task.Delay(200);
        lock (frames) Assert.Equal(count, frames.Count);
    }

    [Fact]
    public void VideoProcAmp_WithoutDeviceReadsAndWritesNothing()
    {
        var amp = new VideoProcAmp();
        amp.Init("/dev/no-such-camera");
        // Item1 is the success flag, false because Init found no device.
        Assert.False(amp.GetBrightness().Item1);
        Assert.False(amp.GetCONTRAST().Item1);
        Assert.False(amp.GetSATURATION().Item1);
        Assert.False(amp.SetBrightness(10, false));
        Assert.False(amp.SetCONTRAST(10, false));
        Assert.False(amp.SetSATURATION(10, false));
        amp.Dispose();

        var ds = new DsLib();                                          // no DirectShow camera of that name
        ds.Init("No Such Camera");
        Assert.False(ds.GetBrightness().isReadSuccess);
        Assert.False(ds.GetContrast().isReadSuccess);
        Assert.False(ds.GetSaturation().isReadSuccess);
        // Short-circuit OR: false only if all three setters return false.
        Assert.False(ds.SetBrightness(10) || ds.SetContrast(10) || ds.SetSaturation(10));
        ds.Dispose();
    }

    static SKColor Decode(byte[] jpeg, out (int, int) size)
    {
        using var bmp = SKBitmap.Decode(jpeg);
        size = (bmp.Width, bmp.Height);
        return bmp.GetPixel(bmp.Width / 2, bmp.Height / 2);
    }

    /// <summary>
    /// Loose bounds allow for JPEG and YUV rounding; the message shows the colour on failure.
    /// </summary>
    static void AssertRed(SKColor c) => Assert.True(c.Red > 220 && c.Green < 40 && c.Blue < 40, c.ToString());

    [Fact]
    public void ImageEncoder_IconNormalAndHdFromI420Nv12AndBgra()
    {
        // red in BT.601 full range: Y 76, U 85, V 255
        var i420 = I420(320, 240, 76, 85, 255);
        var nv12 = new byte[320 * 240 * 3 / 2];
        Array.Fill(nv12, (byte)76, 0, 320 * 240);
        // NV12 keeps one Y plane, then U and V interleaved in pairs, U first.
        for (int i = 320 * 240; i < nv12.Length; i += 2) { nv12[i] = 85; nv12[i + 1] = 255; }
        // Bytes run B, G, R, A, so this is opaque red.
        var bgra = Enumerable.Range(0, 320 * 240).SelectMany(_ => new byte[] { 0, 0, 255, 255 }).ToArray();

        // Icon and normal JPEGs halve each side, HD keeps it; overloads without a YuvFormat take
        // BGRA.
        foreach (var (jpeg, expected) in new[]
        {
            (ImageEncoder.ToIconJpeg(i420, 320, 240, YuvFormat.I420), (160, 120)),
            (ImageEncoder.ToNormalJpeg(nv12, 320, 240, YuvFormat.NV12), (160, 120)),
            (ImageEncoder.ToHDJpeg(i420, 320, 240, YuvFormat.I420), (320, 240)),
            (ImageEncoder.ToIconJpeg(bgra, 320, 240), (160, 120)),
            (ImageEncoder.ToNormalJpeg(bgra, 320, 240), (160, 120)),
            (ImageEncoder.ToHDJpeg(bgra, 320, 240), (320, 240)),
        })
        {
            AssertRed(Decode(jpeg, out var size));
            Assert.Equal(expected, size);
        }

        Assert.Throws<ArgumentException>(() => ImageEncoder.ToHDJpeg(new byte[100], 320, 240, YuvFormat.I420));
        Assert.Throws<ArgumentException>(() => ImageEncoder.ToIconJpeg(new byte[100], 320, 240));
    }

    [Fact]
    public void WaterMark_LoadsEvenSizesAndBlendsAtBottomLeft()
    {
        // 7 x 5 logo: left column transparent, top rows white, bottom rows blue
        using var logo = new SKBitmap(7, 5, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        for (int y = 0; y < 5; y++)
            for (int x = 0; x < 7; x++)
                logo.SetPixel(x, y, x == 0 ? SKColors.Transparent : y < 2 ? SKColors.White : SKColors.Blue);
        using var png = logo.Encode(SKEncodedImageFormat.Png, 100);
        var mark = WatermarkLoaderSkia.LoadFromFile(png.AsStream());
        // Odd sides round up to even, 7x5 to 8x6, as I420's half-size chroma needs.
        Assert.Equal((8, 6), (mark.Width, mark.Height));
        Assert.Equal(8 * 6 * 4, mark.RgbaBuffer.Length);
        // 48 luma bytes plus two 12-byte chroma planes.
        Assert.Equal(8 * 6 * 3 / 2, mark.Yuv420Buffer.Length);
        // Offset is (row * width + column) * 4; row 0, column 1 is white.
        Assert.Equal(255, mark.RgbaBuffer[(0 * 8 + 1) * 4]);          // white pixel: R
        Assert.Equal(0, mark.RgbaBuffer[(0 * 8 + 0) * 4 + 3]);        // transparent column

        int w = 64, h = 48;
        var frame = I420(w, h, 50, 128, 128);
        WatermarkLoaderSkia.AddWaterMarkI420(frame, w, h, mark);
        // With h = 48 the logo ends 12 rows above the bottom: top = 30.
        int top = h - 12 - 6;                                          // logo rows top..top+5, columns 12..19
        // Column 13 is logo column 1, the first opaque one, in a white row.
        Assert.InRange(frame[top * w + 13], 230, 255);                 // white over the grey frame
        Assert.Equal(50, frame[top * w + 12]);                         // transparent column unchanged
        Assert.Equal(50, frame[(top - 1) * w + 13]);                   // above the logo unchanged
        Assert.Equal(50, frame[top * w + 11]);                         // left of it unchanged
        Assert.Equal(50, frame[(h - 1) * w + 13]);                     // below it unchanged
        // Frame rows 32 and 33 share chroma row 16; chroma column 7 covers luma columns 14-15,
        // logo columns 2-3.
        int chromaRow = (top + 2) / 2, u = w * h, v = w * h * 5 / 4;  // logo rows 2-3: blue
        Assert.True(frame[u + chromaRow * (w / 2) + 7] > 200, "blue logo rows carry blue chroma");
        // Chroma row 23 lies below the logo's rows 15-17, so it stays 128.
        Assert.Equal(128, frame[u + (h / 2 - 1) * (w / 2) + 7]);
        Assert.Equal(128, frame[v + 0]);

        // A one-colour square logo; even sides need no rounding up.
        static WaterLogoData Plain(int side, SKColor color)
        {
            using var bmp = new SKBitmap(side, side, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            bmp.Erase(color);
            using var png = bmp.Encode(SKEncodedImageFormat.Png, 100);
            return WatermarkLoaderSkia.LoadFromFile(png.AsStream());
        }

        // a red logo stays red: its V is at the top of the range
        frame = I420(w, h, 50, 128, 128);
        WatermarkLoaderSkia.AddWaterMarkI420(frame, w, h, Plain(4, SKColors.Red));
        // A 4x4 logo starts at row 48 - 12 - 4 = 32, chroma row 16; chroma column 6 is luma
        // columns 12-13, the logo's left edge.
        Assert.True(frame[v + (h - 12 - 4) / 2 * (w / 2) + 6] > 200, "red logo carries red chroma");

        // chroma in the decoders' YCbCr scale: green is Cb 43, Cr 21
        var greenMark = Plain(2, SKColors.Lime).Yuv420Buffer;
        // A 2x2 logo has four Y bytes, then its single U and V at offsets 4 and 5.
        Assert.Equal((43, 21), (greenMark[4], greenMark[5]));

        // a half-transparent logo blends each chroma sample once, like its luma
        frame = I420(w, h, 50, 128, 128);
        WatermarkLoaderSkia.AddWaterMarkI420(frame, w, h, Plain(4, SKColors.Blue.WithAlpha(128)));
        // Same sample as the red check; the U of blue is taken as 255.
        Assert.InRange(frame[u + (h - 12 - 4) / 2 * (w / 2) + 6], 189, 192);   // 128 + (255 - 128) / 2
    }
}
