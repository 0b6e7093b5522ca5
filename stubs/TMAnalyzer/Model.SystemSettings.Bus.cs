// Stand-in for the analyzer (TMAnalyzer), the host program that loads these parts:
// only the members that the parts call. The real analyzer is not in this repository.
namespace TMAnalyzer.Model.SystemSettings.Bus;

public enum BusType
{
    CanFD,
    Vlan,
    Lin,
    Generic
}

public sealed class DataBus
{
    public string Name { get; init; } = "";
    public int Id { get; init; }
    public BusType BusType { get; init; }
}

public abstract class AbstractProtocolDataUnit
{
    public string Name { get; init; } = "";
    public required DataBus Bus { get; init; }
    public List<string> Signals { get; } = [];
}

public sealed class GenericPdu : AbstractProtocolDataUnit;

public sealed class FlexRayPdu : AbstractProtocolDataUnit;
