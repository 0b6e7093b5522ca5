/*
 * Extension methods that store typed attributes on GraphML nodes as data entries, check each node
 * against the system settings, and turn it into an event model. Getters fall back to an empty
 * string, null or an Unknown enum member when data is missing or fails to parse. Validate and
 * ConvertToEventModel both dispatch on the stored node type and resolve runnables, tasks, PDUs,
 * signals and checkpoints from the settings by the same narrowing steps. Validate reports failure
 * as a message and success as an empty string, while conversion falls back to an UnknownEventModel
 * or, when any step throws, null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SystemSettings = TMAnalyzer.Model.SystemSettings.SystemSettings;
using graphml;
using TMAnalyzer.Model.SystemSettings.Bus;

namespace GraphMLEventChainExtension
{
	public static class NodeExtension
	{
		/// <summary>
		/// Each string serves both as the data key the accessors below read and write and as the
		/// key id declared in Keys, so renaming one changes the stored attribute name.
		/// </summary>
		public static readonly string Name = "nodeName";
		public static readonly string Type = "nodeType";
		public static readonly string BusType = "nodeBusType";
		public static readonly string BusName = "nodeBusName";
		public static readonly string Event = "nodeEvent";
		public static readonly string ProcessorName = "nodeProcessorName";
		public static readonly string RunnableId = "nodeRunnableId";
		public static readonly string AssignedTaskName = "nodeAssignedTaskName";

		#region Keys

		/// <summary>
		/// Key declarations for every node attribute, each passing the same string as id and name;
		/// only RunnableId is declared as an integer attribute, all others as strings.
		/// </summary>
		public static readonly List<Key> Keys = new()
		{
			new Key(Name, EntityType.node, Name, AttrType.@string),
			new Key(Type, EntityType.node, Type, AttrType.@string),
			new Key(BusType, EntityType.node, BusType, AttrType.@string),
			new Key(BusName, EntityType.node, BusName, AttrType.@string),
			new Key(Event, EntityType.node, Event, AttrType.@string),
			new Key(ProcessorName, EntityType.node, ProcessorName, AttrType.@string),
			new Key(RunnableId, EntityType.node, RunnableId, AttrType.@int),
			new Key(AssignedTaskName, EntityType.node, AssignedTaskName, AttrType.@string)
		};

		#region Accessors

		#region Assigned Task Name

		/// <summary>
		/// Missing data yields an empty string instead of null, so callers can compare names
		/// directly.
		/// </summary>
		public static string GetAssignedTaskName(this Node node) =>
			node.Get(AssignedTaskName)?.GetString() ?? string.Empty;

		public static void SetAssignedTaskName(this Node node, string name) => node.SetOrAddData(AssignedTaskName, name);

		#endregion

		#region Runnable Id

		/// <summary>
		/// Returns null when the node carries no runnable id; ValidateRunnable and
		/// ConvertToRunnableEventModel only use it when several runnables share a name.
		/// </summary>
		public static int? GetRunnableId(this Node node) => node.Get(RunnableId)?.GetInt();

		/// <summary>
		/// Written with the invariant culture so the stored text does not depend on the current
		/// thread culture.
		/// </summary>
		public static void SetRunnableId(this Node node, int id) => node.SetOrAddData(RunnableId, id.ToString(CultureInfo.InvariantCulture));

		#endregion

		#region Processor Name

		public static string GetProcessorName(this Node node) => node.Get(ProcessorName)?.GetString() ?? string.Empty;

		public static void SetProcessorName(this Node node, string name) => node.SetOrAddData(ProcessorName, name);

		#endregion

		#region Node Name

		public static string GetName(this Node node) => node.Get(Name)?.GetString() ?? string.Empty;

		public static void SetName(this Node node, string name) => node.SetOrAddData(Name, name);

		#endregion

		#region Node Type

		/// <summary>
		/// Enum.TryParse is case-sensitive here, so missing data or text such as "runnable" instead
		/// of "Runnable" gives Unknown; numeric text also parses, even for values that match no
		/// member.
		/// </summary>
		public static NodeType GetNodeType(this Node node) =>
			Enum.TryParse( node.Get(Type)?.GetString() ?? string.Empty, out NodeType type) ? type : NodeType.Unknown;

		/// <summary>
		/// Stores the member name, which GetNodeType parses back.
		/// </summary>
		public static void SetNodeType(this Node node, NodeType type) => node.SetOrAddData(Type, type.ToString());

		#endregion

		#region Node Bus Type

		public static NodeBusType GetBusType(this Node node) =>
			Enum.TryParse( node.Get(BusType)?.GetString() ?? string.Empty, out NodeBusType type) ? type : NodeBusType.Unknown;

		/// <summary>
		/// Stored as the member name, which GetBusType parses back; ValidatePdu and
		/// ConvertToPduEventModel use it to pick the PDU class and bus kind.
		/// </summary>
		public static void SetBusType(this Node node, NodeBusType type) => node.SetOrAddData(BusType, type.ToString());

		#endregion

		#region Node Bus Name

		public static string GetBusName(this Node node) => node.Get(BusName)?.GetString() ?? string.Empty;

		public static void SetBusName(this Node node, string name) => node.SetOrAddData(BusName, name);

		#endregion

		#region Node Event

		public static NodeEvent GetNodeEvent(this Node node) =>
			Enum.TryParse( node.Get(Event)?.GetString() ?? string.Empty, out NodeEvent ev) ? ev : NodeEvent.Unknown;

		/// <summary>
		/// Stored as the member name, which GetNodeEvent parses back for ValidateEvent and
		/// ConvertEvent.
		/// </summary>
		public static void SetNodeEvent(this Node node, NodeEvent ev) => node.SetOrAddData(Event, ev.ToString());

		#endregion

		#endregion

		#endregion

		/// <summary>
		/// The GraphML collection is passed on only for event chain nodes, which reference other
		/// imported graphs by name; a type value outside the listed members throws.
		/// </summary>
		public static string Validate(this Node node, SystemSettings settings, IEnumerable<graphml.GraphML> graphMLs)
		{
			// unknown nodes are replaced. Therefore no element for it has a specific syntax
			var nodeType = GetNodeType(node);
			switch (nodeType)
			{
				case NodeType.Unknown:
					return ValidateUnknown(node, settings);
				case NodeType.Runnable:
					return ValidateRunnable(node, settings);
				case NodeType.Task:
					return ValidateTask(node, settings);
				case NodeType.PDU:
					return ValidatePdu(node, settings);
				case NodeType.EventChain:
					return ValidateEventChain(node, settings, graphMLs);
				case NodeType.Signal:
					return ValidateSignal(node, settings);
				case NodeType.Checkpoint:
					return ValidateCheckpoint(node, settings);
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// An unknown node is valid only if some entry in EventChainReplacements has a key equal to
		/// the node's name.
		/// </summary>
		public static string ValidateUnknown(this Node node, SystemSettings settings)
		{
			var name = GetName(node);
			if (settings.EventChainReplacements.Any(it => it.Key == name)) return string.Empty;
			return "No Replacement found";
		}
		
		/// <summary>
		/// Counts imported graphs with this name that themselves validate without errors, which
		/// makes validation recursive across referenced chains. Example: two graphs named "A", one
		/// with errors, gives one possibility and passes; two error-free ones fail as ambiguous.
		/// </summary>
		public static string ValidateEventChain(this Node node, SystemSettings settings, IEnumerable<graphml.GraphML> graphMLs)
		{
			var name = GetName(node);
			var possibilities = graphMLs.Count(it => it.GetName() == name && it.Validate(settings, graphMLs).Count == 0);
			if(possibilities == 0) 
				return $"No eventchain called {name} found for reference.";
			if(possibilities > 1)
				return $"Multiple eventchains called {name} found for reference. Import only one.";
			return string.Empty;
		}

		/// <summary>
		/// A signal is matched by bus name and by being listed in a PDU's Signals; it must appear
		/// in exactly one timed PDU on that bus, so the same signal in two PDUs there reports
		/// "Signal not unique".
		/// </summary>
		public static string ValidateSignal(this Node node, SystemSettings settings)
		{
			var name = GetName(node);
			var busname = GetBusName(node);
			
			var found =
				settings.TimedPdus.Count(it => it.Bus.Name == busname && it.Signals.Contains(name));
			if (found == 0)
				return $"No pdu found for Signal \"{name}\" on bus \"{busname}\"";
			
			if(found > 1)
				return "Signal not unique";
			
			return "";
		}

		/// <summary>
		/// Checkpoint names must match exactly one entry in the settings.
		/// </summary>
		public static string ValidateCheckpoint(this Node node, SystemSettings settings)
		{
			var name = GetName(node);
			
			var found =
				settings.CheckPoints.Count(it => it.Name == name);
			
			if (found == 0)
				return $"No checkpoint found for \"{name}\"";

			if(found > 1)
				return $"Checkpoint not unique";

			return "";
		}

		/// <summary>
		/// Checks the event first, then narrows step by step: runnable by name (id only for
		/// duplicates), tasks containing it, tasks by assigned task name, and finally the task
		/// running on a core of the named processor.
		/// </summary>
		private static string ValidateRunnable(this Node node, SystemSettings settings)
		{
			var evVal = ValidateEvent(node);
			if (!string.IsNullOrEmpty(evVal)) return evVal;

			var rnbName = GetName(node);			
			var rnbs = settings.Runnables
				.Where(it => it.Name == rnbName)
				.ToList();

			TMAnalyzer.Model.SystemSettings.OsRunnable rnb = null;
			switch (rnbs.Count)
			{
				case 0:
					return $"No runnable found with name {rnbName}.";
				case 1:
					rnb = rnbs[0];
					break;
				default:
					var rnbId = GetRunnableId(node);
					// Several runnables sharing both name and id make SingleOrDefault throw
					// instead of returning null.
					rnb = rnbs.SingleOrDefault(it => it.Id == rnbId);
					break;
			}

			if (rnb is null)
				return $"No runnable with name {rnbName} and id {GetRunnableId(node)} found.";

			// Tasks are found through their runnable entries whose ChildRunnable equals the
			// resolved runnable, so one runnable mapped into two tasks needs further narrowing.
			var tasks = settings.Tasks
				.Where(it => it.Runnables.Any(it2 => it2.ChildRunnable == rnb))
				.ToList();
			if (tasks.Count == 0)
				return $"Runnable {rnbName} isn't assigned to a task.";
			if (tasks.Count == 1)
				return string.Empty;

			// Reached only with two or more tasks; the processor step below then works on this
			// filtered list, which again holds at least two tasks.
			var taskName = GetAssignedTaskName(node);
			tasks = tasks.Where(it => it.Name == taskName).ToList();
			if (tasks.Count == 0)
				return $"no task, containing runnable {rnbName} found.";
			if (tasks.Count == 1)
				return string.Empty;

			var procName = GetProcessorName(node);
			var procs = settings.Processors.Where(it => it.Name == procName).ToList();
			if (procs.Count == 0)
				return $"No processor found with name {procName}. Add valid {ProcessorName} to Node ({node.Id})";
			if (procs.Count > 1)
				return $"Setup unique names for processors.";
			var proc = procs[0];
			// If more than one remaining task sits on the processor's cores, SingleOrDefault
			// throws.
			var task = tasks.SingleOrDefault(it => proc.Cores.Contains(it.Core));
			if (task is not null) return string.Empty;
			return $"No task found for runnable {rnbName} on processor {procName}";
		}

		/// <summary>
		/// Same event check and processor narrowing as for runnables, starting from tasks matched
		/// by name; a unique name needs no processor attribute.
		/// </summary>
		private static string ValidateTask(this Node node, SystemSettings settings)
		{
			var evVal = ValidateEvent(node);
			if(!string.IsNullOrEmpty( evVal)) return evVal;
			
			var name = GetName(node);
			var tasks = settings.Tasks
				.Where(it => it.Name == name)
				.ToList();
			
			if (tasks.Count == 0)
				return $"No Task found with name {name} (Node ({node.Id}))";
			if (tasks.Count == 1)
				return string.Empty;

			var procName = GetProcessorName(node);
			var procs = settings.Processors.Where(it => it.Name == procName).ToList();
			if (procs.Count == 0)
				return $"No processor found with name {procName}. Add valid {ProcessorName} to Node ({node.Id})";
			if (procs.Count > 1)
				return $"Setup unique names for processors.";
			var proc = procs[0];

			// Two tasks with this name on cores of the same processor make SingleOrDefault throw.
			var task = tasks.SingleOrDefault(it => proc.Cores.Contains(it.Core));

			if(task is not null) return string.Empty;
			return $"No task available on processor {proc.Name}";
		}

		/// <summary>
		/// The bus type picks both the PDU class and the bus kind: FlexRay matches FlexRayPdu by
		/// name and bus name alone, the other types match GenericPdu whose bus also has the
		/// corresponding BusType. Exactly one match passes.
		/// </summary>
		private static string ValidatePdu(this Node node, SystemSettings settings)
		{
			var evVal = ValidateEvent(node);
			if(!string.IsNullOrEmpty( evVal)) return evVal;

			var name = GetName(node);
			var busName = GetBusName(node);
			var busType = GetBusType(node);
			var found = new List<AbstractProtocolDataUnit>();
			switch (busType)
			{
				case NodeBusType.Unknown:
					return $"Unknown bus type. Add {BusType} to node ({node.Id})";
				case NodeBusType.CanFd:
					found.AddRange(
						settings.TimedPdus
							.OfType<GenericPdu>().Where(it =>
								it.Name == name &&
								it.Bus.Name == busName &&
								it.Bus.BusType == TMAnalyzer.Model.SystemSettings.Bus.BusType.CanFD));
					break;
				case NodeBusType.FlexRay:
					found.AddRange(
						settings.TimedPdus
							.OfType<FlexRayPdu>().Where(it =>
								it.Name == name &&
								it.Bus.Name == busName));
					break;
				case NodeBusType.VLAN:
					found.AddRange(
						settings.TimedPdus
							.OfType<GenericPdu>().Where(it =>
								it.Name == name &&
								it.Bus.Name == busName &&
								it.Bus.BusType == TMAnalyzer.Model.SystemSettings.Bus.BusType.Vlan));
					break;
				case NodeBusType.Lin:
					found.AddRange(
						settings.TimedPdus
							.OfType<GenericPdu>().Where(it =>
								it.Name == name &&
								it.Bus.Name == busName &&
								it.Bus.BusType == TMAnalyzer.Model.SystemSettings.Bus.BusType.Lin));
					break;
				case NodeBusType.Generic:
					found.AddRange(
						settings.TimedPdus
							.OfType<GenericPdu>().Where(it =>
								it.Name == name &&
								it.Bus.Name == busName &&
								it.Bus.BusType == TMAnalyzer.Model.SystemSettings.Bus.BusType.Generic));
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			if (found.Count == 0)
				return $"No pdu found with name {name} on bus {busName}";
			if (found.Count > 1)
				return $"{found.Count} pdus with name {name} found on bus {busName}. Specify unique pdu names";
			return "";
		}

		/// <summary>
		/// Only Start and Terminate are accepted; Unknown yields a message and any other value
		/// throws.
		/// </summary>
		private static string ValidateEvent(this Node node)
		{
			var ev = GetNodeEvent(node);
			switch (ev)
			{
				case NodeEvent.Unknown:
					return $"Unknown event. Add valid {Event} to node ({node.Id})";
				case NodeEvent.Start:
				case NodeEvent.Terminate:
					return string.Empty;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// EventChain and Unknown node types fall to the default branch and become
		/// UnknownEventModel. The catch turns every exception from the helpers, including thrown
		/// ArgumentExceptions, SingleOrDefault duplicates and an unparsable event, into a null
		/// result.
		/// </summary>
		public static TMAnalyzer.Model.EventChain.EventModel ConvertToEventModel(this Node node, SystemSettings settings)
		{
			try
			{
				var nodeType = GetNodeType(node);
				switch (nodeType)
				{
					case NodeType.Runnable:
						return ConvertToRunnableEventModel(node, settings);
					case NodeType.Task:
						return ConvertToTaskEventModel(node, settings);
					case NodeType.PDU:
						return ConvertToPduEventModel(node, settings);
					case NodeType.Signal:
						return ConvertToSignalEventModel(node, settings);
					case NodeType.Checkpoint:
						return ConvertToCheckpointEventModel(node, settings);
					default:
						return ConvertToUnknownEventModel(node, settings);
				}

			}
			catch (Exception)
			{
				return null;
			}
		}

		private static TMAnalyzer.Model.EventChain.EventModel ConvertToCheckpointEventModel(this Node node, SystemSettings settings)
		{
			var name = GetName(node);
			// A missing checkpoint is passed on as null; duplicates throw and end as null from
			// ConvertToEventModel.
			var checkpoint = settings.CheckPoints.SingleOrDefault(it => it.Name == name);
			return new TMAnalyzer.Model.EventChain.CheckpointEventModel(checkpoint);
		}

		private static TMAnalyzer.Model.EventChain.EventModel ConvertToSignalEventModel(this Node node, SystemSettings settings)
		{
			var name = GetName(node);
			// Converted before the bus lookup, so an unknown event throws even when the bus
			// exists.
			var ev = node.ConvertEvent();
			var busName = GetBusName(node);
			// Only the bus is resolved here; the signal is not checked against any PDU, and an
			// unknown bus name gives an UnknownEventModel.
			var bus = settings.DataBuses.SingleOrDefault(it => it.Name == busName);
			if(bus is null)
				return new TMAnalyzer.Model.EventChain.UnknownEventModel(name, ev);
			return new TMAnalyzer.Model.EventChain.SignalEventModel(name, bus.Id, ev);
		}


		private static TMAnalyzer.Model.EventChain.UnknownEventModel ConvertToUnknownEventModel(this Node node, SystemSettings settings)
		{
			var ev = node.ConvertEvent();
			return new TMAnalyzer.Model.EventChain.UnknownEventModel(GetName(node), ev);
		}

		/// <summary>
		/// Follows the same narrowing as ValidateRunnable, but each dead end yields an
		/// UnknownEventModel instead of a message.
		/// </summary>
		private static TMAnalyzer.Model.EventChain.EventModel ConvertToRunnableEventModel(this Node node, SystemSettings settings)
		{
			var ev = node.ConvertEvent();
			var rnbName = GetName(node);
			var rnbs = settings.Runnables
				.Where(it => it.Name == rnbName)
				.ToList();

			TMAnalyzer.Model.SystemSettings.OsRunnable rnb = null;
			switch (rnbs.Count)
			{
				case 0:
					return new TMAnalyzer.Model.EventChain.UnknownEventModel(rnbName, ev);
				case 1:
					rnb = rnbs[0];
					break;
				default:
					var rnbId = GetRunnableId(node);
					rnb = rnbs.SingleOrDefault(it => it.Id == rnbId);
					break;
			}

			if (rnb is null)
				return new TMAnalyzer.Model.EventChain.UnknownEventModel(rnbName, ev);

			var tasks = settings.Tasks
				.Where(it => it.Runnables.Any(it2 => it2.ChildRunnable == rnb))
				.ToList();
			TMAnalyzer.Model.SystemSettings.OsTask task = null;
			// With zero tasks this branch is skipped, the name filter leaves an empty list, and
			// SingleOrDefault over it returns null, giving an UnknownEventModel.
			if (tasks.Count == 1)
				task = tasks[0];
			else
			{
				var taskName = GetAssignedTaskName(node);
				tasks = tasks.Where(it => it.Name == taskName).ToList();
				if (tasks.Count == 1)
					task = tasks[0];
				else
				{
					var procName = GetProcessorName(node);
					var procs = settings.Processors.Where(it => it.Name == procName).ToList();
					// With zero or several processors of that name no task is chosen, so the node
					// becomes an UnknownEventModel.
					if (procs.Count == 1)
					{
						var proc = procs[0];

						task = tasks.SingleOrDefault(it => proc.Cores.Contains(it.Core));
					}
				}
			}

			if (task is null)
				return new TMAnalyzer.Model.EventChain.UnknownEventModel(rnbName, ev);

			return new TMAnalyzer.Model.EventChain.RunnableEventModel(rnb, ev, task);
		}

		/// <summary>
		/// Zero tasks, or several tasks with no processor of that name, leave task null and throw,
		/// which ConvertToEventModel turns into null; several same-named processors instead yield
		/// an UnknownEventModel.
		/// </summary>
		private static TMAnalyzer.Model.EventChain.EventModel ConvertToTaskEventModel(this Node node, SystemSettings settings)
		{
			var ev = node.ConvertEvent();

			var name = GetName(node);
			var tasks = settings.Tasks
				.Where(it => it.Name == name)
				.ToList();
			TMAnalyzer.Model.SystemSettings.OsTask task = null;
			switch (tasks.Count)
			{
				case 1:
					task = tasks[0];
					break;
				case > 1:
				{
					var procName = GetProcessorName(node);
					var procs = settings.Processors.Where(it => it.Name == procName).ToList();
					switch (procs.Count)
					{
						case 1:
						{
							var proc = procs[0];
							// Null when no task sits on this processor's cores, which also ends in
							// the exception below.
							task = tasks.SingleOrDefault(it => proc.Cores.Contains(it.Core));
							break;
						}
						case > 1:
							return new TMAnalyzer.Model.EventChain.UnknownEventModel(name, ev);
					}

					break;
				}
			}

			if(task is null)
				throw new ArgumentException();
			return new TMAnalyzer.Model.EventChain.TaskEventModel(task, ev);
		}

		private static TMAnalyzer.Model.EventChain.EventModel ConvertToPduEventModel(this Node node, SystemSettings settings)
		{
			// The event is converted before the lookup, so an unknown event throws here.
			var ev = node.ConvertEvent();

			var name = GetName(node);
			var busName = GetBusName(node);
			var busType = GetBusType(node);
			var found = new List<AbstractProtocolDataUnit>();
			// Unlike ValidatePdu there is no Unknown case; an unknown bus type reaches the default
			// branch and throws, so conversion returns null.
			switch (busType)
			{
				case NodeBusType.CanFd:
					found.AddRange(
						settings.TimedPdus
							.OfType<GenericPdu>().Where(it =>
								it.Name == name &&
								it.Bus.Name == busName &&
								it.Bus.BusType == TMAnalyzer.Model.SystemSettings.Bus.BusType.CanFD));
					break;
				case NodeBusType.FlexRay:
					found.AddRange(
						settings.TimedPdus
							.OfType<FlexRayPdu>().Where(it =>
								it.Name == name &&
								it.Bus.Name == busName));
					break;
				case NodeBusType.VLAN:
					found.AddRange(
						settings.TimedPdus
							.OfType<GenericPdu>().Where(it =>
								it.Name == name &&
								it.Bus.Name == busName &&
								it.Bus.BusType == TMAnalyzer.Model.SystemSettings.Bus.BusType.Vlan));
					break;
				case NodeBusType.Lin:
					found.AddRange(
						settings.TimedPdus
							.OfType<GenericPdu>().Where(it =>
								it.Name == name &&
								it.Bus.Name == busName &&
								it.Bus.BusType == TMAnalyzer.Model.SystemSettings.Bus.BusType.Lin));
					break;
				case NodeBusType.Generic:
					found.AddRange(
						settings.TimedPdus
							.OfType<GenericPdu>().Where(it =>
								it.Name == name &&
								it.Bus.Name == busName &&
								it.Bus.BusType == TMAnalyzer.Model.SystemSettings.Bus.BusType.Generic));
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			AbstractProtocolDataUnit pdu = null;
			// Zero or several matches leave pdu null and produce an UnknownEventModel instead of a
			// PduEventModel.
			if (found.Count == 1)
				pdu = found[0];

			if (pdu is null)
				return new TMAnalyzer.Model.EventChain.UnknownEventModel(name, ev);

			return new TMAnalyzer.Model.EventChain.PduEventModel(pdu, ev);
		}

		/// <summary>
		/// Maps Start and Terminate to the trace event values; every other value throws, so the
		/// NotSpecified initial value is overwritten on each path that returns.
		/// </summary>
		private static TMAnalyzer.Model.Trace.EventType_Event ConvertEvent(this Node node)
		{
			var ev = GetNodeEvent(node);
			var modEv = TMAnalyzer.Model.Trace.EventType_Event.NotSpecified;
			switch (ev)
			{
				case NodeEvent.Start:
					modEv = TMAnalyzer.Model.Trace.EventType_Event.Start;
					break;
				case NodeEvent.Terminate:
					modEv = TMAnalyzer.Model.Trace.EventType_Event.Terminate;
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			return modEv;
		}
	}
}
