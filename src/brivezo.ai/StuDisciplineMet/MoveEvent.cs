/*
 * Carries one state change from the movement analyzer: a WARNING when a tracked head leaves
 * STABLE, or a CLEAR when it settles again. Each factory fills only its own fields and leaves the
 * others null or zero.
 */
namespace brivezo.ai.StuDisciplineMet;

public sealed class MoveEvent
{
    public MoveEventType Type { get; init; }
    public int Id { get; init; }

    // WARNING 专属
    public (int Bx, int By)? Baseline { get; init; }
    public (int Px, int Cy)? Position { get; init; }
    public float Distance { get; init; }
    public float Threshold { get; init; }
    public float AreaChange { get; init; }
    public string Trigger { get; init; }

    // CLEAR 专属
    public (int Bx, int By)? NewBaseline { get; init; }

    /// <summary>
    /// Trigger holds the readable reasons built by the analyzer, such as a centroid or area excess,
    /// joined with " + ".
    /// </summary>
    public static MoveEvent CreateWarning(int id,
        (int Bx, int By) baseline, (int Cx, int Cy) position,
        float distance, float threshold, float areaChange,
        string trigger) => new()
        {
            Type = MoveEventType.WARNING,
            Id = id,
            Baseline = baseline,
            Position = position,
            Distance = distance,
            Threshold = threshold,
            AreaChange = areaChange,
            Trigger = trigger,
        };

    public static MoveEvent CreateClear(int id,
        (int Cx, int Cy) newBaseline) => new()
        {
            Type = MoveEventType.CLEAR,
            Id = id,
            NewBaseline = newBaseline,
        };
}
