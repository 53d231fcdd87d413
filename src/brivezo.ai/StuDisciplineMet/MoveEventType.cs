/*
 * Defines two event kinds as enum values: WARNING and CLEAR.
 */
namespace brivezo.ai.StuDisciplineMet;

public enum MoveEventType
{
    WARNING,
    CLEAR
}
