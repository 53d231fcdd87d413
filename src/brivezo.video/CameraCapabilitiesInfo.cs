/*
 * Holds one camera mode: a pixel format name, a frame rate and a size string.
 */
namespace brivezo.video
{
    internal class CameraCapabilitiesInfo
    {
        public string FormatPix { get; set; }
        public int Fps { get; set; }
        public string FrameSize { get; set; }
    }
}
