/*
 * Plain enumerations for nodes, edges, restrictions, bus kinds, graph kinds and latency
 * constraints, with explicit values; most reserve 0 for Unknown or None, the default of an unset
 * field.
 */
namespace GraphMLEventChainExtension;

public enum EdgeRestrictionCondition
{
	Unknown = 0,
	NoAction = 1,
	Warning = 2,
	Ignore = 3
}

public enum EdgeRestrictionType
{
	Unknown = 0,
	TimeDifference = 1,
	Activation = 2,
	PreventDataLoss = 3
}

public enum EdgeTimeDifferenceRestrictionType
{
	None = 0,
	DataAge = 1,
	EventChainExecutionTime = 2
}

public enum EdgeType
{
	Unknown = 0,
	Connection = 1,
	Restriction = 2
}

public enum GraphType
{
	/// <summary>
	/// Logical is 0, so an unset GraphType defaults to Logical, not to an unknown marker.
	/// </summary>
	Logical = 0,
	Technical = 1
}

public enum LatencyConstraintType
{
	/// <summary>
	/// Members are lowercase, so ToString and case-sensitive Enum.Parse use exactly these lowercase
	/// spellings.
	/// </summary>
	none = 0,
	age = 1,
	reaction = 2
}

public enum NodeBusType
{
	Unknown = 0,
	CanFd = 1,
	FlexRay = 2,
	VLAN = 3,
	Lin = 4,
	Generic = 5
}

public enum NodeEvent
{
	Unknown = 0,
	Start = 1,
	Terminate = 2
}

public enum NodeType
{
	Unknown = 0,
	Runnable = 1,
	Task = 2,
	PDU = 3,
	EventChain = 4,
	Signal = 5,
	Replacement = 6,
	Checkpoint = 7
}
