namespace TMAnalyzer.Importers.Hcp4;

/// <summary>
/// The EVTB record transitions: 0 opens a job, 1 ends it, 2 is a buffer swap marker.
/// </summary>
public static class EventTransition
{
    public const byte Start = 0;
}
