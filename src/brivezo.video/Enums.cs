/*
 * Enumerations for camera connection states and for the two YUV layouts, I420 and NV12.
 */
namespace brivezo.video;

public enum CameraErrorTYPE
{
    NORMAL,
    DEVICEOFFLINE,
    DEVICERECONNECT,
    DEVICERECONNECTED,
    DEVICERECONNECTERROR
}


// 定义YUV格式
public enum YuvFormat
{
    I420,  // 对应AV_PIX_FMT_YUV420P (en:PIX_FMT_YUV420P)
    NV12   // 对应AV_PIX_FMT_NV12 (en:PIX_FMT_NV12)
}
