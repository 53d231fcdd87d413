/*
 * Exercises GifMaker, which turns raw RGBA byte frames into an animated GIF that ImageSharp reads
 * back, and the static Rvs_Streamer API, whose results arrive through static event callbacks. Each
 * GIF test writes to a fresh temp path and loads the file only after the maker is disposed. The
 * streamer tests subscribe handlers first, then call Init, Login, Destroy or RVSSDK_Media_Init and
 * compare the collected callback lists.
 */
using System.Runtime.InteropServices;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using valrolia;
using static valrolia.Rvs_Streamer;

namespace Tests;

public class GifMakerTests
{
    /// <summary>
    /// Builds w*h pixels of one opaque colour in R, G, B, A order; 8x6 gives 48 pixels, 192 bytes.
    /// </summary>
    static byte[] Solid(int w, int h, byte r, byte g, byte b) =>
        Enumerable.Range(0, w * h).SelectMany(_ => new[] { r, g, b, (byte)255 }).ToArray();

    static string TempGif() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".gif");

    [Fact]
    public void ThreeRgbaFramesMakeAnAnimatedGif()
    {
        var path = TempGif();
        // The arguments are path, width, height and the delay used for any frame written without
        // its own, as the expected delays 20, 50, 20 show.
        using (var gif = new GifMaker(path, 8, 6, 20))
        {
            gif.WriteFrame(Solid(8, 6, 255, 0, 0));
            gif.WriteFrame(Solid(8, 6, 0, 255, 0), delay: 50);
            gif.WriteFrame(Solid(8, 6, 0, 0, 255), dither: true);
        }

        // Loading waits until the using block has disposed the maker.
        using var image = Image.Load<Rgba32>(path);
        Assert.Equal((8, 6), (image.Width, image.Height));
        Assert.Equal(3, image.Frames.Count);
        // The indexer is [x, y]; pixel (3, 3) lies inside each solid frame, so every frame must
        // keep its exact colour, dithered or not.
        Assert.Equal(new Rgba32(255, 0, 0), image.Frames[0][3, 3]);
        Assert.Equal(new Rgba32(0, 255, 0), image.Frames[1][3, 3]);
        Assert.Equal(new Rgba32(0, 0, 255), image.Frames[2][3, 3]);
        Assert.Equal(new[] { 20, 50, 20 }, Enumerable.Range(0, 3).Select(i => image.Frames[i].Metadata.GetGifMetadata().FrameDelay));
    }

    [Fact]
    public void BitDepthOneGivesAtMostTwoColours()
    {
        var path = TempGif();
        // A 256-pixel gradient: i = 10 gives 10, 245, 5, 255, so a one-bit palette must merge many
        // distinct colours.
        var ramp = Enumerable.Range(0, 16 * 16).SelectMany(i => new[] { (byte)i, (byte)(255 - i), (byte)(i / 2), (byte)255 }).ToArray();
        using (var gif = new GifMaker(path, 16, 16, 10, bitDepth: 1, dither: true))
            gif.WriteFrame(ramp);

        using var image = Image.Load<Rgba32>(path);
        var colours = new HashSet<Rgba32>();
        image.ProcessPixelRows(rows => { for (int y = 0; y < rows.Height; y++) foreach (var p in rows.GetRowSpan(y)) colours.Add(p); });
        Assert.InRange(colours.Count, 1, 2);
    }

    [Fact]
    public void WrongLengthUnwritablePathAndDisposedAreRefused()
    {
        using (var gif = new GifMaker(TempGif(), 4, 4, 10))
            Assert.Throws<ArgumentException>(() => gif.WriteFrame(new byte[4 * 4 * 3]));
        Assert.ThrowsAny<Exception>(() => new GifMaker("/no-such-dir/x.gif", 4, 4, 10));
        var disposed = new GifMaker(TempGif(), 4, 4, 10);
        disposed.Dispose();
        Assert.Throws<ObjectDisposedException>(() => disposed.WriteFrame(Solid(4, 4, 1, 2, 3)));
    }
}

public class RvsStreamerTests
{
    /// <summary>
    /// Only the symbol varies between runs; the last argument, "Linux", reappears as the generated
    /// device name's prefix.
    /// </summary>
    static void Init(string symbol) =>
        RvsSDK_Init(Path.GetTempPath(), Path.GetTempPath(), "1.0", "company", "key", "app", "license", symbol, Path.GetTempPath(), "Linux");

    static string DeviceName()
    {
        Rvs_Streamer_GetDeviceName(out var name);
        return Marshal.PtrToStringAnsi(name)!;
    }

    static (string, string) UserAndPassword()
    {
        Rvs_Streamer_GetUserNameAndPwd(out var user, out var pwd);
        return (Marshal.PtrToStringAnsi(user)!, Marshal.PtrToStringAnsi(pwd)!);
    }

    [Fact]
    public void StartUpAndFirstLogin()
    {
        var results = new List<(EN_RVS_LOGIN_STATE2, uint, EN_RVS_LOGIN_ERR2)>();
        PFUN_ONLOGINRESULT onLogin = (s, p, e) => results.Add((s, p, e));
        // The events are static, so the handlers are removed in finally to keep them from firing
        // in later tests.
        SDK_OnLoginResult += onLogin;
        var notices = new List<(EN_RVS_STRAMER_NTF_TYPE, uint)>();
        PFUN_ON_STREAMER_NOTIFY onNotify = (type, status) => { notices.Add((type, status)); return 0; };
        SDK_OnStreamerNotify += onNotify;
        try
        {
            // with a symbol the device keeps its name
            Init("vendor-symbol");
            Assert.True(IsFirRun);
            Rvs_Streamer_Login();
            // With a non-empty symbol Login leaves the device name empty.
            Assert.Equal("", DeviceName());
            Assert.False(IsFirRun);
            // Destroy lets the next Init start over, which is why IsFirRun is true again.
            Rvs_Streamer_Destroy();

            Init("");
            Assert.True(IsFirRun);
            Assert.Equal(0UL, Rvs_Streamer_GetCID());
            // Setting the push flag before Login makes Login send an EN_RVS_NTF_PUSH_SWITCH notice
            // with status 1.
            Rvs_SysSetMemoryPushFlag(1);
            Rvs_Streamer_Login();
            Assert.Equal((EN_RVS_STRAMER_NTF_TYPE.EN_RVS_NTF_PUSH_SWITCH, 1u), notices.Last());
            var cid = Rvs_Streamer_GetCID().ToString();
            Assert.Equal((EN_RVS_LOGIN_STATE2.E_RVS_LOGIN_STATE_CONNED, 100u, EN_RVS_LOGIN_ERR2.E_RVS_LOGIN_ERR_), results.Last());
            // The name is "Linux" plus the CID's last four digits: CID 123456789 gives Linux6789.
            Assert.Equal("Linux" + cid[^4..], DeviceName());
            var (user, pwd) = UserAndPassword();
            Assert.Matches("^user[0-9]{3}$", user);
            Assert.Matches("^[0-9]{6}$", pwd);
            Assert.False(IsFirRun);

            // A user-set name survives a later Login, and the credentials generated at first run
            // stay the same.
            Rvs_Streamer_SetDeviceName("renamed by user");
            Rvs_Streamer_Login();
            Assert.Equal("renamed by user", DeviceName());
            Assert.Equal((user, pwd), UserAndPassword());
            // Three Login calls across both Init runs leave three results.
            Assert.Equal(3, results.Count);
        }
        finally
        {
            SDK_OnLoginResult -= onLogin;
            SDK_OnStreamerNotify -= onNotify;
        }
    }

    [Fact]
    public void MediaInitOpensVideoAndAudioCollection()
    {
        var video = new List<(EN_RVS_STREAMER_VIDEO_TYPE, EN_RVS_STREAMER_MEDIA_COLLECT_FLAG)>();
        var audio = new List<EN_RVS_STREAMER_MEDIA_COLLECT_FLAG>();
        PFUN_VIDEOCOLLECTFLAGNOTIFY onVideo = (cam, stream, type, flag) => video.Add((type, flag));
        PFUN_AUDIOCOLLECTFLAGNOTIFY onAudio = (mic, flag) => audio.Add(flag);
        SDK_OnVIDEOCOLLECTFLAGNOTIFY += onVideo;
        SDK_OnAUDIOCOLLECTFLAGNOTIFY += onAudio;
        try
        {
            var open = (EN_RVS_STREAMER_VIDEO_TYPE.E_RVS_STREAMER_VIDEO_TYPE_H264, EN_RVS_STREAMER_MEDIA_COLLECT_FLAG.E_RVS_STREAMER_MEDIA_COLLECT_OPEN);
            // Destroy first so no earlier session is active when media collection starts.
            Rvs_Streamer_Destroy();
            RVSSDK_Media_Init(640, 480, 4, true, false);                  // camera only: no audio collection
            Assert.Equal(new[] { open }, video);
            Assert.Empty(audio);

            // The lists keep earlier entries, so this call is checked against two video opens.
            RVSSDK_Media_Init(640, 480, 4, true, true);
            Assert.Equal(new[] { open, open }, video);
            Assert.Equal(new[] { EN_RVS_STREAMER_MEDIA_COLLECT_FLAG.E_RVS_STREAMER_MEDIA_COLLECT_OPEN }, audio);
        }
        finally
        {
            SDK_OnVIDEOCOLLECTFLAGNOTIFY -= onVideo;
            SDK_OnAUDIOCOLLECTFLAGNOTIFY -= onAudio;
        }
    }
}
