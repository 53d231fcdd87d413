/*
 * Opens a capture device through FFmpeg and prepares its decoding: the format context, the
 * decoder, a frame to decode into, YUV420P and RGBA frames of the device's real size, and one
 * scaling context for each. Opening and probing run between BeginFFmpegOperation and
 * EndFFmpegOperation and under FFmpegLock, a single lock for the whole process. Failures up to and
 * including the open are logged and return false at once; later ones are gathered into one error
 * and go through Cleanup.
 */
using brivezo.utils;
using FFmpeg.AutoGen;

namespace brivezo.video;

/// <summary>
/// FFmpeg 的全局锁（打开、读取、关闭设备时互斥）
/// </summary>
internal static class FFmpegLock
{
    public static readonly object SyncRoot = new object();
}

public unsafe partial class CameraCaptureService
{
    /// <summary>
    /// 打开摄像头设备并准备解码器、转换上下文与帧缓冲
    /// </summary>
    private bool InitializeDevice(string deviceName, string pixelFormat, int width, int height)
    {
        string inputFormatName = DeviceEnumerator.GetInputFormatName();
        AVInputFormat* inputFormat = ffmpeg.av_find_input_format(inputFormatName);
        if (inputFormat == null)
        {
            LogHelper.LogError($"找不到输入格式: {inputFormatName}");
            return false;
        }

        AVFormatContext* formatContext = ffmpeg.avformat_alloc_context();
        SetupInterruptCallback(formatContext);
        // With NONBLOCK, reads may return AVERROR(EAGAIN) instead of waiting for a packet, so
        // callers of av_read_frame must expect EAGAIN.
        formatContext->flags |= ffmpeg.AVFMT_FLAG_NONBLOCK;

        AVDictionary* options = null;
        ffmpeg.av_dict_set(&options, "video_size", $"{width}x{height}", 0);
        if (!string.IsNullOrEmpty(pixelFormat))
        {
            // v4l2 takes input_format; dshow takes vcodec for mjpeg or h264 and pixel_format
            // otherwise, e.g. yuyv422; any other input format takes pixel_format.
            string key = inputFormatName == "v4l2" ? "input_format"
                : inputFormatName == "dshow" && pixelFormat is "mjpeg" or "h264" ? "vcodec" : "pixel_format";
            ffmpeg.av_dict_set(&options, key, pixelFormat, 0);
        }

        // DirectShow names devices as video=<name>; other inputs, e.g. /dev/video0, pass the name
        // unchanged.
        string url = inputFormatName == "dshow" ? $"video={deviceName}" : deviceName;
        int ret;
        BeginFFmpegOperation();
        try
        {
            lock (FFmpegLock.SyncRoot)
            {
                // On failure FFmpeg frees the context and nulls the local pointer, so
                // _formatContext is assigned only after success and only the interrupt callback is
                // released below.
                ret = ffmpeg.avformat_open_input(&formatContext, url, inputFormat, &options);
            }
        }
        finally
        {
            EndFFmpegOperation();
            ffmpeg.av_dict_free(&options);
        }

        if (ret < 0)
        {
            LogHelper.LogError($"打开摄像头失败 {url}: {GetErrorMessage(ret)}");
            ReleaseInterruptCallback();
            return false;
        }
        _formatContext = formatContext;

        string? error = null;
        BeginFFmpegOperation();
        try
        {
            lock (FFmpegLock.SyncRoot)
            {
                ret = ffmpeg.avformat_find_stream_info(_formatContext, null);
            }
        }
        finally
        {
            EndFFmpegOperation();
        }

        AVCodec* codec = null;
        // Three checks in order: stream info, a video stream with a decoder, then opening that
        // decoder; av_find_best_stream gives a negative code when no video stream exists.
        if (ret < 0)
            error = $"读取流信息失败: {GetErrorMessage(ret)}";
        else if ((_videoStreamIndex = ffmpeg.av_find_best_stream(_formatContext, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0)) < 0 || codec == null)
            error = "找不到视频流或解码器";
        else
        {
            _codec = codec;
            _codecContext = ffmpeg.avcodec_alloc_context3(codec);
            ffmpeg.avcodec_parameters_to_context(_codecContext, _formatContext->streams[_videoStreamIndex]->codecpar);
            ret = ffmpeg.avcodec_open2(_codecContext, codec, null);
            if (ret < 0)
                error = $"打开解码器失败: {GetErrorMessage(ret)}";
        }

        if (error == null)
        {
            // Size and format come from the opened decoder, not the requested video_size, since
            // the device may deliver another size.
            _frameWidth = _codecContext->width;
            _frameHeight = _codecContext->height;
            _sourcePixFmt = _codecContext->pix_fmt;

            _decodedFrame = ffmpeg.av_frame_alloc();
            _encodeFrame = AllocFrame(AVPixelFormat.AV_PIX_FMT_YUV420P, _frameWidth, _frameHeight);
            _displayFrame = AllocFrame(AVPixelFormat.AV_PIX_FMT_RGBA, _frameWidth, _frameHeight);
            // Source and target sizes are equal, so each context only converts the pixel format.
            _swsContextEncode = ffmpeg.sws_getContext(_frameWidth, _frameHeight, _sourcePixFmt,
                _frameWidth, _frameHeight, AVPixelFormat.AV_PIX_FMT_YUV420P, SWS_BILINEAR, null, null, null);
            _swsContextDisplay = ffmpeg.sws_getContext(_frameWidth, _frameHeight, _sourcePixFmt,
                _frameWidth, _frameHeight, AVPixelFormat.AV_PIX_FMT_RGBA, SWS_BILINEAR, null, null, null);
            if (_decodedFrame == null || _encodeFrame == null || _displayFrame == null ||
                _swsContextEncode == null || _swsContextDisplay == null)
                error = "分配帧或转换上下文失败";
        }

        if (error != null)
        {
            LogHelper.LogError($"初始化摄像头 {url} 失败: {error}");
            Cleanup();
            return false;
        }

        LogHelper.LogInfo($"摄像头已打开: {url} {_frameWidth}x{_frameHeight} {_sourcePixFmt}");
        return true;
    }

    // 分配帧及其连续缓冲区（av_malloc，由 CleanupDecoderResources 以 av_free 释放）
    private static AVFrame* AllocFrame(AVPixelFormat format, int width, int height)
    {
        AVFrame* frame = ffmpeg.av_frame_alloc();
        if (frame == null) return null;
        frame->format = (int)format;
        frame->width = width;
        frame->height = height;

        // Alignment 1 packs the planes tightly: 640x480 YUV420P needs 640*480 + 2*(320*240) =
        // 460800 bytes, and RGBA needs 640*480*4 = 1228800.
        int size = ffmpeg.av_image_get_buffer_size(format, width, height, 1);
        byte* buffer = (byte*)ffmpeg.av_malloc((ulong)size);
        var data = new byte_ptrArray4();
        var linesize = new int_array4();
        ffmpeg.av_image_fill_arrays(ref data, ref linesize, buffer, format, width, height, 1);
        // Copies the four plane pointers and line sizes into the frame; for YUV420P at 640x480,
        // data[1] starts 307200 bytes after data[0].
        for (uint i = 0; i < 4; i++)
        {
            frame->data[i] = data[i];
            frame->linesize[i] = linesize[i];
        }
        return frame;
    }
}
