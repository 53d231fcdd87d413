/*
 * Holds the model file names and the numeric settings for detection, suppression, movement and
 * tracking. Every value is a const, so C# copies it into each place that reads it, and code in
 * another assembly keeps the old value until it is rebuilt.
 */
namespace brivezo.ai.StuDisciplineMet;

public static class Config
{
    /// <summary>
    /// Both names share one base name and are relative, with no directory part.
    /// </summary>
    public const string ModelXmlPath = "damoyolo_head_ov.xml";
    public const string ModelBinPath = "damoyolo_head_ov.bin";

    public const float HeadConfThreshold = 0.3f;
    public const int DetectEveryN = 2;
    public const int InputSize = 480;

    public const int NumClasses = 1;
    public const float PreNmsConf = 0.05f;
    public const float NmsThreshold = 0.5f;

    public const float MoveThresholdRatio = 0.6f;
    public const float MoveThresholdMin = 15f;
    public const float AreaChangeRatio = 0.5f;
    public const int StableFrames = 60;
    public const int MaxDisappeared = 60;
    public const float DedupIoUThreshold = 0.3f;

    public const float TrackThresh = 0.45f;
    public const float MinConf = 0.1f;
    public const float MatchThresh = 0.8f;
    public const int TrackBuffer = 25;
    public const int FrameRate = 30;

    public const float EmaAlpha = 0.3f;
}
