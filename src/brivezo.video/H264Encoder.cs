using FFmpeg.AutoGen;
using System;
using System.Runtime.InteropServices;

namespace brivezo.video
{
    public unsafe class H264Encoder : IDisposable
    {
        private readonly AVCodec* _codec;
        private readonly AVCodecContext* _codecContext;
        private long _frameNumber;
        public readonly int _width;
        public readonly int _height;
        private GCHandle _handle;

        // PacketEncoded 事件，payload: (packetBytes, isKeyFrame)
        public event Action<byte[], bool> PacketEncoded;

        /// <summary>
        /// 将当前对象分配为 GCHandle 并返回 IntPtr。
        /// 调用者需在生命周期结束时调用 FreeHandle(handle) 或调用 Dispose()。
        /// </summary>
        public nint ToHandle()
        {
            // 使用 Normal 类型为对象创建强引用并返回非 null IntPtr
            _handle = GCHandle.Alloc(this, GCHandleType.Normal);
            return GCHandle.ToIntPtr(_handle);
        }

        /// <summary>
        /// 静态释放方法：根据 IntPtr 释放对应的 GCHandle（匹配 ToHandle）。
        /// </summary>
        public static void FreeHandle(nint encoderHandle)
        {
            if (encoderHandle == IntPtr.Zero) return;

            GCHandle h = GCHandle.FromIntPtr(encoderHandle);
            if (!h.IsAllocated || h.Target == null) return;

            if (h.IsAllocated) h.Free();
        }

        /// <summary>
        /// 从 IntPtr 返回对应的 H264Encoder（方便其他地方需要时使用）。
        /// 注意：如果 handle 能返回对象，且对象有 native 资源，调用者负责
        /// 调用 FreeHandle(handle) 或 handle.Dispose()（视所有权约定）。
        /// </summary>
        public static H264Encoder FromHandle(nint encoderHandle)
        {
            if (encoderHandle == IntPtr.Zero) return null;

            GCHandle h = GCHandle.FromIntPtr(encoderHandle);
            if (!h.IsAllocated || h.Target == null) return null;

            return h.Target as H264Encoder;
        }
        #region Constructor

        public H264Encoder(int width, int height, int fps)
        {
            try
            {
                _width = width;
                _height = height;
                AVRational timebase = ffmpeg.av_make_q(1, fps);

                _codec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_H264);
                if (_codec == null) throw new InvalidOperationException("未找到 H.264 编码器。");


                _codecContext = ffmpeg.avcodec_alloc_context3(_codec);
                if (_codecContext == null) throw new InvalidOperationException("无法分配编码器上下文。");


                _codecContext->width = _width;
                _codecContext->height = _height;
                _codecContext->time_base = timebase;
                _codecContext->framerate = ffmpeg.av_make_q(fps, 1);
                _codecContext->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
                _codecContext->gop_size = fps;
                _codecContext->bit_rate = 2000000; // 2 Mbps
                // 确保关闭 B 帧
                _codecContext->max_b_frames = 0;
                _codecContext->rc_min_rate = _codecContext->bit_rate;
                _codecContext->rc_max_rate = _codecContext->bit_rate;
                _codecContext->rc_buffer_size = (int)(_codecContext->bit_rate * 0.5); // 500ms buffer
                _codecContext->rc_initial_buffer_occupancy = _codecContext->rc_buffer_size * 3 / 4;

                AVDictionary* options = null;
                ffmpeg.av_dict_set(&options, "level", "3.1", 0);
                ffmpeg.av_dict_set(&options, "preset", "ultrafast", 0);
                ffmpeg.av_dict_set(&options, "tune", "zerolatency", 0);

                _codecContext->thread_count = Environment.ProcessorCount;

                var ret = ffmpeg.avcodec_open2(_codecContext, _codec, &options);
                if (ret < 0)
                {
                    ffmpeg.av_dict_free(&options);
                    throw new Exception("无法打开 H.264 编码器: " + GetErrorMessage(ret));
                }

                ffmpeg.av_dict_free(&options);
            }
            catch (Exception ex)
            {
                brivezo.utils.LogHelper.LogError("初始化 H.264 编码器失败: " + ex.Message, null, ".ctor");
                throw;
            }
        }

        #endregion

        #region Encoding Methods

        public void EncodeFrame(byte[] yuvData)
        {
            var frame = CreateAVFrameFromYUVBytes(yuvData, _width, _height);
            try
            {
                if (frame != null) EncodeFrame(frame);
            }
            finally
            {
                ffmpeg.av_frame_free(&frame);
            }
        }

        public void EncodeFrame(AVFrame* frame)
        {
            try
            {
                if (frame != null) frame->pts = _frameNumber++;

                // 发送帧给编码器
                var ret = ffmpeg.avcodec_send_frame(_codecContext, frame);
                if (ret < 0) return;

                while (ret >= 0)
                {
                    var packet = ffmpeg.av_packet_alloc();

                    ret = ffmpeg.avcodec_receive_packet(_codecContext, packet);
                    if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF)
                    {
                        ffmpeg.av_packet_free(&packet);
                        break;
                    }

                    if (ret == 0)
                    {
                        // 拷贝包数据并以 (bytes, isKeyFrame) 发布
                        var packetData = new byte[packet->size];
                        Marshal.Copy((nint)packet->data, packetData, 0, packet->size);
                        PacketEncoded?.Invoke(packetData, packet->flags == ffmpeg.AV_PKT_FLAG_KEY);
                    }

                    // 释放 packet 及其内容（数据占用的内存由 FFmpeg 管理）
                    ffmpeg.av_packet_unref(packet);
                    ffmpeg.av_packet_free(&packet);
                }
            }
            catch (Exception ex)
            {
                brivezo.utils.LogHelper.LogError(ex.Message, null, "EncodeFrame");
            }
        }

        /// <summary>
        /// 同步编码并返回编码后的包数据及是否为关键帧
        /// </summary>
        private (byte[] data, int flag) EncodeFrame_Sync(AVFrame* frame, bool forceKeyFrame = false)
        {
            try
            {
                // 在调用方提供的连续数据上直接编码，不在这里拷贝原始帧数据
                if (frame != null)
                {
                    frame->pts = _frameNumber++;
                    if (forceKeyFrame)
                    {
                        // 强制关键帧，仅在调用方请求时修改
                        frame->pict_type = AVPictureType.AV_PICTURE_TYPE_I;
                        frame->flags = ffmpeg.AV_FRAME_FLAG_KEY;
                    }
                }

                // 发送帧给编码器
                var ret = ffmpeg.avcodec_send_frame(_codecContext, frame);
                if (ret < 0)
                {
#if DEBUG
                    brivezo.utils.LogHelper.LogError($"avcodec_send_frame failed: {ret}");
#endif
                    return (null, 0);
                }

                // 尝试接收一个完整的编码包并返回
                while (ret >= 0)
                {
                    var packet = ffmpeg.av_packet_alloc();

                    ret = ffmpeg.avcodec_receive_packet(_codecContext, packet);
                    if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF)
                    {
                        ffmpeg.av_packet_free(&packet);
                        break;
                    }

                    if (ret == 0)
                    {
                        var flags = packet->flags;
                        var packetData = new byte[packet->size];
                        Marshal.Copy((nint)packet->data, packetData, 0, packet->size);

                        ffmpeg.av_packet_unref(packet);
                        ffmpeg.av_packet_free(&packet);

                        return (packetData, flags);
                    }

                    // 释放无法消费的包
                    ffmpeg.av_packet_unref(packet);
                    ffmpeg.av_packet_free(&packet);
                }
            }
            catch (Exception ex)
            {
                brivezo.utils.LogHelper.LogError(ex.Message, null, "EncodeFrame_Sync");
            }
#if DEBUG
            brivezo.utils.LogHelper.LogError("EncodeFrame_Sync: failed to encode frame");
#endif
            return (null, 0);
        }

        /// <summary>
        /// 将连续的 YUV420P 字节数组同步编码，返回编码后的包数据及标志。
        /// </summary>
        public (byte[] data, int flag) EncodeFrame_Sync(byte[] yuvData, bool forceKeyFrame = false)
        {
            var frame = CreateAVFrameFromYUVBytes(yuvData, _width, _height);
            try
            {
                if (frame != null) return EncodeFrame_Sync(frame, forceKeyFrame);
            }
            finally
            {
                ffmpeg.av_frame_free(&frame);
            }
            return (null, 0);
        }

        public void Flush()
        {
            EncodeFrame((AVFrame*)null); // 空帧通知编码器结束，取出缓存的包
        }
        #endregion

        #region Helper Methods
        public static AVFrame* CreateAVFrameFromYUVBytes(byte[] yuvData, int width, int height,
                                              AVPixelFormat pixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P)
        {
            try
            {
                if (yuvData == null) return null;

                var expectedSize = width * height * 3 / 2;
                if (yuvData.Length < expectedSize)
                    throw new ArgumentException($"YUV 数据长度不足：期望 {expectedSize} 字节，实际 {yuvData.Length} 字节");

                // 分配 AVFrame
                var frame = ffmpeg.av_frame_alloc();
                if (frame == null) throw new Exception("无法分配 AVFrame");

                // 设置帧属性
                frame->format = (int)pixelFormat;
                frame->width = width;
                frame->height = height;

                // 分配足够大的帧缓冲区（以便可以复制连续的 YUV420P 数据）
                var ret = ffmpeg.av_frame_get_buffer(frame, 0);
                if (ret < 0)
                {
                    ffmpeg.av_frame_free(&frame);
                    throw new Exception("无法为 AVFrame 分配缓冲区: " + GetErrorMessage(ret));
                }

                ret = ffmpeg.av_frame_make_writable(frame);
                if (ret < 0)
                {
                    ffmpeg.av_frame_free(&frame);
                    throw new Exception("无法使 AVFrame 可写: " + GetErrorMessage(ret));
                }

                var ySize = width * height;
                var uvSize = (width / 2) * (height / 2);

                // 将连续 YUV420P 数据按行 strides 复制到 frame->data

                // 复制 Y 平面（连续数据按 ySize 起始）
                byte* dstY = frame->data[0];
                for (var r = 0; r < height; r++)
                    Marshal.Copy(yuvData,
                                 r * width,
                                 (nint)(dstY + r * frame->linesize[0]),
                                 width);

                // 复制 U 平面（从 ySize 起始）
                byte* dstU = frame->data[1];
                var planeStart = ySize;
                for (var r = 0; r < height / 2; r++)
                    Marshal.Copy(yuvData,
                                 planeStart + r * (width / 2),
                                 (nint)(dstU + r * frame->linesize[1]),
                                 width / 2);

                // 复制 V 平面（从 ySize + uvSize 起始）
                byte* dstV = frame->data[2];
                planeStart = ySize + uvSize;
                for (var r = 0; r < height / 2; r++)
                    Marshal.Copy(yuvData,
                                 planeStart + r * (width / 2),
                                 (nint)(dstV + r * frame->linesize[2]),
                                 width / 2);

                return frame;
            }
            catch (Exception ex)
            {
                brivezo.utils.LogHelper.LogError("创建 AVFrame 失败: " + ex.Message, null, "CreateAVFrameFromYUVBytes");
            }
            return null;
        }



        /// <summary>
        /// 将数据拷贝到frame上面
        /// </summary>
        private static void CopyPlane(byte* src, int srcStride, byte* dst, int dstStride, int width, int height)
        {
            for (var y = 0; y < height; y++)
            {
                var srcLine = src + y * srcStride;
                var dstLine = dst + y * dstStride;
                for (var x = 0; x < width; x++) dstLine[x] = srcLine[x];
            }
        }

        /// <summary>
        /// 获取编码器状态
        /// </summary>
        public AVCodecContext* GetCodecContext()
        {
            return _codecContext;
        }

        /// <summary>
        /// 将错误码转换为可读字符串
        /// </summary>
        private static string GetErrorMessage(int errorCode)
        {
            var buffer = (byte*)ffmpeg.av_malloc(1024);
            ffmpeg.av_strerror(errorCode, buffer, 1024);

            // 直接将 char* 转换为 string
            var errorMessage = Marshal.PtrToStringAnsi((nint)buffer);
            if (errorMessage == null) { errorMessage = $"未知错误 ({errorCode})"; }
            ffmpeg.av_free(buffer);
            return errorMessage;
        }
        #endregion

        #region Dispose
        public void Dispose()
        {
            if (_codecContext != null)
            {
                var ctx = _codecContext;
                ffmpeg.avcodec_free_context(&ctx);
            }

            if (_handle.IsAllocated) _handle.Free();
        }
        #endregion
    }
}
