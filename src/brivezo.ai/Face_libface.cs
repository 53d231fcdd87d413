/*
 * Detects faces in raw camera frames with a CnnFaceDetector and returns their boxes as
 * ObjectDetectionResult values in coordinates normalized to 0..1. ToDetByYUV and ToDetByBgra first
 * try a static gate that lets one frame through at a time and drops any frame that arrives while
 * another is running. They then convert the pixels to packed 3-byte BGR and hand them to
 * DetectRaw. DetectRaw shrinks frames larger than 640 on either side, pins the buffer, runs the
 * detector and divides the boxes by the size actually detected. ToHandle, FromHandle and
 * FreeHandle let an instance travel as a plain integer and be recovered later.
 */
namespace brivezo.ai;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using AIAbstractions;
using LibFaceDetection;
using SkiaSharp;

public class Face_libface
{

    /// <summary>
    /// Holds the handle made by the latest ToHandle call; that handle keeps this object alive until
    /// FreeHandle releases it.
    /// </summary>
    private GCHandle _handle;
    /// <summary>
    /// Returns the handle as an integer that FromHandle can turn back into this object; each call
    /// allocates a new handle, and while it stays allocated the object cannot be collected.
    /// </summary>
    public nint ToHandle()
    {
        _handle = GCHandle.Alloc(this, GCHandleType.Normal);
        return GCHandle.ToIntPtr(_handle);
    }
    public static void FreeHandle(nint encoderHandle)
    {
        // Zero, and handles whose target is null, are ignored.
        if (encoderHandle == nint.Zero) return;
        var handle = GCHandle.FromIntPtr(encoderHandle);
        if (!handle.IsAllocated || handle.Target == null) return;

        if (handle.IsAllocated) handle.Free();
    }
    public static Face_libface? FromHandle(nint encoderHandle)
    {
        // Returns null for zero, for an unallocated handle, for a null target, or when the target
        // is not a Face_libface.
        if (encoderHandle == nint.Zero) return null;
        var handle = GCHandle.FromIntPtr(encoderHandle);
        if (!handle.IsAllocated || handle.Target == null) return null;
        return handle.Target as Face_libface;
    }
    /// <summary>
    /// Created when the type is first used, so the first access to Instance also builds a detector
    /// through the constructor.
    /// </summary>
    private static Face_libface _instance = new Face_libface();
    public static Face_libface Instance
    {
        get
        {
            return _instance;
        }
    }
    public Face_libface()
    {
        // Every instance owns its own detector, but all instances share the one static gate
        // declared below.
        detector = new CnnFaceDetector();
    }
    //输入 yuv420p 格式的图片（bgr or yuv）

    //同一时刻只允许一个推理实例使用本次推理效果(锁被占用则直接跳过本帧)
    private static SemaphoreSlim _inferenceGate = new(1, 1);
    public (bool, List<ObjectDetectionResult>) ToDetByYUV(byte[] img, int width, int height)
    {
        // Wait(0) never blocks: if another call holds the gate, this frame is skipped and the
        // caller gets false with an empty list, the same result as a frame with no faces.
        if (!_inferenceGate.Wait(0))                                       // 直接跳过本帧
            return (false, new List<ObjectDetectionResult>());

        try
        {
            // Converting first gives DetectRaw the tightly packed width*3 BGR layout that its
            // stride calculation assumes.
            byte[] bgrData = Yuv420pToBgr(img, width, height);

            // 推理前按纵横比缩小到 640 以内，减少内存并提速
            return DetectRaw(bgrData, width, height);
        }
        finally
        {
            // Released in finally so a throw from conversion, such as a too-short buffer, or from
            // detection does not leave the gate closed and every later frame skipped.
            _inferenceGate.Release();
        }
    }
    public (bool, List<ObjectDetectionResult>) ToDetByBgra(byte[] img, int width, int height)
    {
        if (!_inferenceGate.Wait(0))                                       // 直接跳过本帧
            return (false, new List<ObjectDetectionResult>());

        try
        {

            // Same gate and flow as ToDetByYUV; only the conversion differs, dropping the alpha
            // byte of each pixel.
            byte[] bgrData = BgraToBgr(img, width, height);
            return DetectRaw(bgrData, width, height);
        }
        finally
        {
            _inferenceGate.Release();
        }
    }
    // ------------------------------------------------------------------ 推理与缩放控制 ------------------------------------------------------------------

    private const int MaxInferenceDimension = 640;

    private readonly CnnFaceDetector detector;

    /// <summary>
    /// Returns true only when at least one face is found.
    /// </summary>
    private (bool, List<ObjectDetectionResult>) DetectRaw(byte[] bgrData, int width, int height)
    {

        float detW = width;
        float detH = height;
        byte[] detectionBgr = bgrData;
        GCHandle detectionHandle;

        // Example: 1920x1080 is wider than tall, so targetW = 640 and targetH = 640*1080/1920 =
        // 360; a 720x1280 portrait frame becomes 360x640. Frames of 640 or less on both sides are
        // detected at full size.
        if (detW > MaxInferenceDimension || detH > MaxInferenceDimension)
        {
            float targetW;
            float targetH;
            if (detH > detW)
            {
                targetH = MaxInferenceDimension;
                targetW = targetH * detW / detH;
            }
            else
            {
                targetW = MaxInferenceDimension;
                targetH = targetW * detH / detW;
            }

            // detW and detH take the scaled size so the stride and the normalization below match
            // the buffer actually passed to the detector; the int casts truncate any fraction.
            detectionBgr = ResizeBgrNearest(bgrData, (int)detW, (int)detH, (int)targetW, (int)targetH);
            detW = targetW;
            detH = targetH;
        }

        // 将 byte[] 固定在托管堆上，拿到稳定的原生指针

        detectionHandle = GCHandle.Alloc(detectionBgr, GCHandleType.Pinned);
        try
        {
            // For a 640x360 buffer the stride is 640*3 = 1920 bytes.
            int stride = (int)detW * 3;                          // BGR 每行字节数
            IReadOnlyList<CnnFaceDetected> faces =
                detector.Detect(detectionHandle.AddrOfPinnedObject(), false, (int)detW, (int)detH, stride);

            // 仅检测人脸，如果没有人脸则返回 false
            if (faces.Count == 0)
                return (false, new List<ObjectDetectionResult>());

            // 转换为 ObjectDetectionResult，统一归一化坐标
            List<ObjectDetectionResult> results = faces.Select(r => new ObjectDetectionResult
            {
                Label = "face",
                Confidence = r.Confidence,
                X = r.Rectangle.Location.X / detW,
                Y = r.Rectangle.Location.Y / detH,
                Width = r.Rectangle.Width / detW,
                Height = r.Rectangle.Height / detH
            }).ToList();

            // Because boxes are divided by the detected size, they apply to the original frame
            // too: a face at X = 160 in a 640-wide buffer gives 0.25, which is 480 in the original
            // 1920-wide frame.
            return (true, results);
        }
        finally
        {
            // Unpins the buffer even if Detect throws, so the array can be moved and collected
            // again.
            detectionHandle.Free();
        }
    }
    /// <summary>
    /// YUV420P 转 BGR (OpenCV 布局)
    /// </summary>
    private static unsafe byte[] Yuv420pToBgr(byte[] yuvData, int width, int height)
    {
        int frameSize = width * height;
        // Each chroma plane is a quarter of the luma plane; a 4x4 frame needs 16 + 4 + 4 = 24
        // bytes, laid out as Y, then U, then V.
        int chromaSize = (width >> 1) * (height >> 1);

        if (yuvData.Length < frameSize + chromaSize * 2)
            throw new ArgumentException("YUV420P 数据长度不足");

        byte[] result = new byte[width * height * 3];

        fixed (byte* pYuv = yuvData)
        fixed (byte* pBgr = result)
        {
            byte* pY = pYuv;
            byte* pU = pYuv + frameSize;
            byte* pV = pYuv + frameSize + chromaSize;

            for (int j = 0; j < height; j++)
            {
                for (int i = 0; i < width; i++)
                {
                    int yIndex = j * width + i;
                    // Each 2x2 block of pixels shares one U and one V sample: pixel (3, 2) in a
                    // 4-wide frame reads chroma index 1*2 + 1 = 3.
                    int uvIndex = (j >> 1) * (width >> 1) + (i >> 1);

                    int y = pY[yIndex] - 16;
                    int u = pU[uvIndex] - 128;
                    int v = pV[uvIndex] - 128;

                    // Same formula as ImageConvert.Yuv420pToSKBitmap; values outside 0..255 are
                    // clamped before storing.
                    int r = (int)(1.164 * y + 1.596 * v);
                    int g = (int)(1.164 * y - 0.392 * u - 0.813 * v);
                    int b = (int)(1.164 * y + 2.017 * u);

                    r = Math.Clamp(r, 0, 255);
                    g = Math.Clamp(g, 0, 255);
                    b = Math.Clamp(b, 0, 255);

                    // Blue is stored first, then green, then red.
                    int idx = (j * width + i) * 3;
                    pBgr[idx] = (byte)b;
                    pBgr[idx + 1] = (byte)g;
                    pBgr[idx + 2] = (byte)r;
                }
            }
        }

        return result;
    }
    /// <summary>
    /// BGRA 转 BGR (OpenCV 布局)
    /// </summary>
    private static unsafe byte[] BgraToBgr(byte[] bgraData, int width, int height)
    {
        // Input must hold at least width*height*4 bytes; any extra bytes are ignored.
        int pixelCount = width * height;
        if (bgraData.Length < pixelCount * 4)
            throw new ArgumentException("BGRA 数据长度不足");

        byte[] result = new byte[pixelCount * 3];

        fixed (byte* pBgra = bgraData)
        fixed (byte* pBgr = result)
        {
            for (int i = 0; i < pixelCount; i++)
            {
                int bgraIdx = i * 4;
                int bgrIdx = i * 3;

                pBgr[bgrIdx] = pBgra[bgraIdx];         // B
                pBgr[bgrIdx + 1] = pBgra[bgraIdx + 1]; // G
                pBgr[bgrIdx + 2] = pBgra[bgraIdx + 2]; // R，忽略 A
            }
        }

        return result;
    }
    /// <summary>
    /// 最近邻缩放 BGR 图像 (OpenCV 布局)，快速且无依赖
    /// </summary>
    private static unsafe byte[] ResizeBgrNearest(byte[] src, int srcW, int srcH, int dstW, int dstH)
    {
        // Nearest neighbour: each destination pixel copies the source pixel at x*srcW/dstW,
        // truncated, so shrinking 1920 to 640 takes columns 0, 3, 6 and so on. The clamp keeps the
        // index inside the source.
        byte[] dst = new byte[dstW * dstH * 3];

        fixed (byte* pSrc = src)
        fixed (byte* pDst = dst)
        {
            for (int y = 0; y < dstH; y++)
            {
                int srcY = Math.Clamp(y * srcH / dstH, 0, srcH - 1);
                for (int x = 0; x < dstW; x++)
                {
                    int srcX = Math.Clamp(x * srcW / dstW, 0, srcW - 1);
                    int srcIdx = (srcY * srcW + srcX) * 3;
                    int dstIdx = (y * dstW + x) * 3;
                    pDst[dstIdx] = pSrc[srcIdx];
                    pDst[dstIdx + 1] = pSrc[srcIdx + 1];
                    pDst[dstIdx + 2] = pSrc[srcIdx + 2];
                }
            }
        }

        return dst;
    }
}
