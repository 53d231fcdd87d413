namespace Plugin.StuDiscipline.ByteTrack;

public enum STrackState
{
    New,
    Tracked,
    Lost,
    Removed
}
