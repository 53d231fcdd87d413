/*
 * Defines the four track states: new, tracked, lost and removed.
 */
namespace brivezo.ai.StuDisciplineMet.ByteTrack;

public enum STrackState
{
    New,
    Tracked,
    Lost,
    Removed
}
