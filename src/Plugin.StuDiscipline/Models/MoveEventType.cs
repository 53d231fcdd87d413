/*
 * Two movement event kinds: WARNING and CLEAR.
 */
namespace Plugin.StuDiscipline.Models;

public enum MoveEventType
{
    WARNING,
    CLEAR
}
