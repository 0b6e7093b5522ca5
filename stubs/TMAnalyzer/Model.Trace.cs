// Stand-in for the analyzer (TMAnalyzer), the host program that loads these parts:
// only the members that the parts call. The real analyzer is not in this repository.
namespace TMAnalyzer.Model.Trace;

public enum EventType_Event
{
    NotSpecified,
    Start,
    Terminate
}
