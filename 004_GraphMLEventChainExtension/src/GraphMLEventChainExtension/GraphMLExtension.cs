/*
 * Extension methods on event-chain GraphML graphs; most of them forward to matching methods on the
 * wrapped Graph. The real work is in two graph rewrites. ResolveReferencedGraph replaces each
 * EventChain Start/Terminate pair with a copy of the graph of the same name, taken from a supplied
 * list. ReplaceNodes and its copy helpers rewire the connections and restrictions around that
 * copy, or the pair becomes two plain nodes when no graph matches. ToChains splits a graph into
 * one linear GraphML per connection path, then adds back every restriction whose two ends lie on
 * that path.
 */
using graphml;
using TMAnalyzer.Model.EventChain;
using TMAnalyzer.Model.SystemSettings;

namespace GraphMLEventChainExtension
{
	public static class GraphMLExtension
	{

		#region Graph

		/// <summary>
		/// Registers the graph, node and edge key sets on the document, in that order.
		/// </summary>
		public static void InitKeys(this GraphML graphml)
		{
			graphml.AddRangeKey(GraphExtension.Keys);
			graphml.AddRangeKey(NodeExtension.Keys);
			graphml.AddRangeKey(EdgeExtension.Keys);
		}

		public static GraphType GetGraphType(this GraphML graphml)
		{
			return graphml.Graph.GetGraphType();
		}

		public static void SetGraphType(this GraphML graphml, GraphType graphType)
		{
			graphml.Graph.SetGraphType(graphType);
		}

		public static string GetName(this GraphML graphml)
		{
			return graphml.Graph.GetName();
		}

		public static void SetName(this GraphML graphml, string name)
		{
			graphml.Graph.SetName(name);
		}

		/// <summary>
		/// A reference is a Start node whose only connection successor is the Terminate node with
		/// the same name; any other shape throws InvalidOperationException. SingleOrDefault also
		/// throws if graphmls holds more than one graph with that name. The outer while repeats
		/// because a spliced graph can bring in its own Start nodes, which the ToList snapshot of
		/// the current pass does not include.
		/// </summary>
		public static void ResolveReferencedGraph(this GraphML graphml, List<GraphML> graphmls)
		{
			// keep going until we resolved everything
			while (graphml.Nodes().Where(it => it.GetNodeType() == NodeType.EventChain && it.GetNodeEvent() == NodeEvent.Start).Any())
			{
				// walk over all nodes
				foreach (var node in graphml.Nodes().Where(it => it.GetNodeType() == NodeType.EventChain && it.GetNodeEvent() == NodeEvent.Start).ToList())
				{
					var successors = graphml.GetConnectionSuccessors(node).ToList();
					if (successors.Count != 1)
					{
						throw new InvalidOperationException($"EventChain node '{node.GetName()}' must have exactly one successor, found {successors.Count}.");
					}
					var successor = successors[0];
					if (successor.GetNodeEvent() != NodeEvent.Terminate || successor.GetNodeType() != NodeType.EventChain || successor.GetName() != node.GetName())
					{
						throw new InvalidOperationException($"EventChain node '{node.GetName()}': successor must be a matching Terminate node.");
					}
					var other = graphmls.SingleOrDefault(it => it.GetName() == node.GetName());
					if (other == null)   // treat this as a simple task. start and terminate are tasks then
					{
						// Clearing Data removes every stored value, so the name and event are read
						// first and written back. Setting the type to Unknown takes the pair out
						// of the while condition, so the loop can end.
						var name = node.GetName();
						var eventType = node.GetNodeEvent();
						node.Data.Clear();
						node.SetName(name);
						node.SetNodeType(NodeType.Unknown);
						node.SetNodeEvent(eventType);
						name = successor.GetName();
						eventType = successor.GetNodeEvent();
						successor.Data.Clear();
						successor.SetName(name);
						successor.SetNodeType(NodeType.Unknown);
						successor.SetNodeEvent(eventType);
					}
					else
					{
						// Example: A → Start(X) → Terminate(X) → B, with graph X holding p → q,
						// becomes A → p' → q' → B, where p' and q' are fresh copies.
						graphml.ReplaceNodes(node, successor, other);
					}
				}
			}
		}

		/// <summary>
		/// from is the Start node and to is the Terminate node. All edge lists are captured before
		/// RemoveNode, because removal drops the edges that touch these nodes.
		/// </summary>
		private static void ReplaceNodes(this GraphML graphml, Node from, Node to, GraphML otherGraph)
		{
			// put existing and incoming restrictions into new variable and remove from graph
			var existingIncomingConnection = graphml.Edges().Where(it => it.Source == to.Id && it.GetEdgeType() == EdgeType.Connection).ToList();
			// existingIncomingConnection holds the connections leaving the Terminate node (towards
			// successors); existingOutgoingConnection holds those entering the Start node (from
			// predecessors).
			var existingOutgoingConnection = graphml.Edges().Where(it => it.Target == from.Id && it.GetEdgeType() == EdgeType.Connection).ToList();

			// Restrictions are collected for both nodes in both directions, so each can be
			// re-attached to the first or last nodes of the inserted graph.
			var existingOutgoingRestrictions = graphml.Edges().Where(it => it.Source == from.Id && it.GetEdgeType() == EdgeType.Restriction).ToList();
			var existingIncomingRestrictions = graphml.Edges().Where(it => it.Target == from.Id && it.GetEdgeType() == EdgeType.Restriction).ToList();
			var existingOutgoingToRestrictions = graphml.Edges().Where(it => it.Source == to.Id && it.GetEdgeType() == EdgeType.Restriction).ToList();
			var existingIncomingToRestrictions = graphml.Edges().Where(it => it.Target == to.Id && it.GetEdgeType() == EdgeType.Restriction).ToList();

			// remove the nodes from the graph, the connections are removed automatically
			graphml.RemoveNode(from);
			graphml.RemoveNode(to);

			// add the nodes from graph into graph and keep track of mapping: key is in other graph, value in new graph
			var otherGraphToGraph = graphml.CopyNodes(otherGraph);

			// Endpoints are translated through the map, so CopyNodes must run before this.
			graphml.CopyEdges(otherGraph, otherGraphToGraph);   // all connections inside graph

			// These are nodes of otherGraph, so they serve as keys into otherGraphToGraph and are
			// not the inserted copies.
			var firstNodes = otherGraph.GetFirstNodes().ToList();
			var lastNodes = otherGraph.GetLastNodes().ToList();

			// copy all restrictions, but replace the stimulus and response with the respective nodes
			graphml.CopyOutRestrictions(to, firstNodes, otherGraphToGraph, existingOutgoingRestrictions);
			// Restrictions leaving the Start node now leave every first node, and those leaving
			// the Terminate node leave every last node. A restriction between the two removed
			// nodes is skipped.
			graphml.CopyOutRestrictions(from, lastNodes, otherGraphToGraph, existingOutgoingToRestrictions);

			// Incoming restrictions mirror this: those into Start now point at every first node,
			// and those into Terminate point at every last node.
			graphml.CopyInRestrictions(to, firstNodes, otherGraphToGraph, existingIncomingRestrictions);
			graphml.CopyInRestrictions(from, lastNodes, otherGraphToGraph, existingIncomingToRestrictions);

			// add connection from last nodes of the other graph to successor
			graphml.ConcateOutGoingConnections(existingIncomingConnection, lastNodes, otherGraphToGraph);
			// add connection from predecessor to first nodes of the other graph
			graphml.ConcateIngoingConnections(existingOutgoingConnection, firstNodes, otherGraphToGraph);
		}

		/// <summary>
		/// Skips restrictions coming from node and fans each remaining one out to every node in the
		/// list; callers pass either first or last nodes here.
		/// </summary>
		private static void CopyInRestrictions(this GraphML graphml, Node node, List<Node> lastNodes, Dictionary<Node, Node> otherGraphToGraph, List<Edge> restrictions)
		{
			foreach (var restriction in restrictions)
			{
				// self references are not copies
				if (restriction.Source != node.Id)
				{
					graphml.CopyInRestrictions(lastNodes, otherGraphToGraph, restriction);

				}

			}
		}


		/// <summary>
		/// Mirror of the incoming case: skips restrictions that point at node and fans the rest out
		/// from every node in the list.
		/// </summary>
		private static void CopyOutRestrictions(this GraphML graphml, Node node, List<Node> fromNodes, Dictionary<Node, Node> otherGraphToGraph, List<Edge> restrictions)
		{
			foreach (var restriction in restrictions)
			{
				// self references are not copies
				if (restriction.Target != node.Id)
				{
					graphml.CopyOutRestrictions(fromNodes, otherGraphToGraph, restriction);

				}

			}
		}

		/// <summary>
		/// The original source is looked up in graphml again; the new target is the inserted copy
		/// of each listed node. Each new edge takes its data from the original restriction.
		/// </summary>
		private static void CopyInRestrictions(this GraphML graphml, List<Node> lastNodes, Dictionary<Node, Node> otherGraphToGraph, Edge edge)
		{
			foreach (var lastNode in lastNodes)
			{
				var source = graphml.GetNode(edge.Source);
				var target = otherGraphToGraph[lastNode];
				graphml.AddNewEdge(source, target).CopyDataFrom(edge);
			}
		}

		/// <summary>
		/// N restrictions and M listed nodes give N×M new edges, each starting at an inserted copy
		/// and ending at the original target.
		/// </summary>
		private static void CopyOutRestrictions(this GraphML graphml, List<Node> fromNodes, Dictionary<Node, Node> otherGraphToGraph, Edge edge)
		{
			foreach (var fromNode in fromNodes)
			{
				var source = otherGraphToGraph[fromNode];
				var target = graphml.GetNode(edge.Target);
				graphml.AddNewEdge(source, target).CopyDataFrom(edge);
			}
		}

		/// <summary>
		/// Every pair of predecessor edge and first node gets a new edge. Example: 2 predecessors
		/// and 3 first nodes give 6 connections, each carrying the original edge's data.
		/// </summary>
		private static void ConcateIngoingConnections(this GraphML graphml, List<Edge> ingoingEdges, List<Node> firstNodes, Dictionary<Node, Node> otherGraphToGraph)
		{
			foreach (var edge in ingoingEdges)
			{
				foreach (var firstNode in firstNodes)
				{
					var other = otherGraphToGraph[firstNode];
					graphml.AddNewEdge(graphml.GetNode(edge.Source), other).CopyDataFrom(edge);
				}
			}
		}

		/// <summary>
		/// Same fan-out as the ingoing case, from each inserted last node to the original edge's
		/// target.
		/// </summary>
		private static void ConcateOutGoingConnections(this GraphML graphml, List<Edge> outgoingEdges, List<Node> lastNodes, Dictionary<Node, Node> otherGraphToGraph)
		{
			foreach (var edge in outgoingEdges)
			{
				foreach (var lastNode in lastNodes)
				{
					var other = otherGraphToGraph[lastNode];
					graphml.AddNewEdge(other, graphml.GetNode(edge.Target)).CopyDataFrom(edge);
				}
			}
		}

		/// <summary>
		/// The map is keyed by otherGraph's Node objects, so endpoint ids are first resolved in
		/// otherGraph and then translated.
		/// </summary>
		private static void CopyEdges(this GraphML graphml, GraphML otherGraph, Dictionary<Node, Node> otherGraphToGraph)
		{
			foreach (var edge in otherGraph.Edges())
			{
				var source = otherGraph.GetNode(edge.Source);
				var target = otherGraph.GetNode(edge.Target);
				graphml.AddNewEdge(otherGraphToGraph[source], otherGraphToGraph[target]).CopyDataFrom(edge);
			}
		}

		/// <summary>
		/// Creates a fresh node in graphml for each node of otherGraph and copies its data. The
		/// returned original-to-copy map is what all later copy steps rely on.
		/// </summary>
		private static Dictionary<Node, Node> CopyNodes(this GraphML graphml, GraphML otherGraph)
		{
			var ret = new Dictionary<Node, Node>();
			foreach (var node in otherGraph.Nodes())
			{
				var other = graphml.AddNewNode();
				other.CopyDataFrom(node);
				ret[node] = other;
			}
			return ret;
		}

		public static bool IsChain(this GraphML graphml)
		{
			return graphml.Graph.IsChain();
		}

		/// <summary>
		/// Depth-first enumeration of connection paths. Example: A→B, A→C and B→D give the chains
		/// A,C and A,B,D.
		/// </summary>
		public static List<GraphML> ToChains(this GraphML graphml)
		{
			var ret = new List<GraphML>();
			// create stack for each start node (a start node is a node without any incoming edge)
			var stack = new Stack<(Node, GraphML)>();
			// Connections whose target is not in the graph are ignored, so they neither block a
			// start node nor extend a path.
			var connections = graphml.Edges().Where(it => it.GetEdgeType() == EdgeType.Connection && graphml.ContainsNode(it.Target)).ToList();

			// Every node without an incoming kept connection starts a path; if all nodes have one,
			// the result is empty.
			foreach (var start in graphml.Nodes().Where(node => connections.All(edge => edge.Target != node.Id)))
			{
				var g = new GraphML();
				g.SetGraphType(graphml.GetGraphType());
				g.AddRangeKey(graphml.Keys.Select(it => new Key(it)));
				g.AddNode(new Node(start));
				stack.Push((start, g));
			}

			while (stack.Count > 0)
			{
				// Stack is LIFO. If Edges() lists A→B before A→C, C is popped first, so A,C
				// becomes chain 0 and A,B,D chain 1.
				var (node, g) = stack.Pop();

				var outgoing = connections
					.Where(it => it.Source == node.Id)
					.ToList();

				// The path ends here; the outgoing loop below then adds nothing for this node.
				if (outgoing.Count == 0)    // no more outgoing connections, add path to result
				{
					ret.Add(g);
				}

				foreach (var edge in outgoing)
				{
					// Each branch gets its own copy, so nodes added later on one path never appear
					// in a sibling path.
					var clone = new GraphML(g);
					clone.SetGraphType(graphml.GetGraphType());

					var target = graphml.GetNode(edge.Target);
					clone.AddNode(new Node(target));
					clone.AddEdge(new Edge(edge));

					// clone new graph
					stack.Push((graphml.GetNode(edge.Target), clone));  // next iteration will be successor

				}
			}
			// set new names for chains
			for (int i = 0; i < ret.Count; i++)
			{
				// Names follow completion order, e.g. "G (0)", "G (1)" for a graph named G.
				ret[i].SetName($"{graphml.GetName()} ({i})");
			}
			// Restrictions
			foreach (var edge in graphml.Edges().Where(it => it.GetEdgeType() == EdgeType.Restriction))
			{
				foreach (var other in ret)
				{
					// A restriction is copied into every chain that holds both of its endpoints,
					// and is left out of chains that miss either end.
					if (other.ContainsNode(edge.Source) && other.ContainsNode(edge.Target))
					{
						other.AddEdge(new Edge(edge));
					}
				}
			}
			return ret;
		}

		public static IEnumerable<Node> GetLastNodes(this GraphML graphml)
		{
			return graphml.Graph.GetLastNodes();
		}

		public static IEnumerable<Node> GetFirstNodes(this GraphML graphml)
		{
			return graphml.Graph.GetFirstNodes();
		}

		public static IEnumerable<Node> GetConnectionPredecessors(this GraphML graphml, Node node)
		{
			return graphml.Graph.GetConnectionPredecessors(node);
		}
		public static IEnumerable<Node> GetConnectionSuccessors(this GraphML graphml, Node node)
		{
			return graphml.Graph.GetConnectionSuccessors(node);
		}

		public static List<string> Validate(this GraphML graphml, SystemSettings settings, IEnumerable<GraphML> graphMLs)
		{
			return graphml.Graph.Validate(settings, graphMLs);
		}

		public static EventChainModel ConvertToEventChainModel(this GraphML graphml, SystemSettings settings)
		{
			return graphml.Graph.ConvertToEventChainModel(settings);
		}

		public static IEnumerable<Edge> GetConnections(this GraphML graphml, Node from, Node to)
		{
			return graphml.Graph.GetConnections(from, to);
		}
		public static void SetStimulusRestrictionRelation(this GraphML graphml, RestrictionRelation relation)
		{
			graphml.Graph.SetStimulusRestrictionRelation(relation);
		}
		public static RestrictionRelation GetStimulusRestrictionRelation(this GraphML graphml)
		{
			return graphml.Graph.GetStimulusRestrictionRelation();
		}
		public static void SetStimulusRestrictionValue(this GraphML graphml, double value)
		{
			graphml.Graph.SetStimulusRestrictionValue(value);
		}
		public static double GetStimulusRestrictionValue(this GraphML graphml)
		{
			return graphml.Graph.GetStimulusRestrictionValue();
		}

		public static void SetResponseRestrictionRelation(this GraphML graphml, RestrictionRelation relation)
		{
			graphml.Graph.SetResponseRestrictionRelation(relation);
		}
		public static RestrictionRelation GetResponseRestrictionRelation(this GraphML graphml)
		{
			return graphml.Graph.GetResponseRestrictionRelation();
		}
		public static void SetResponseRestrictionValue(this GraphML graphml, double value)
		{
			graphml.Graph.SetResponseRestrictionValue(value);
		}
		public static double GetResponseRestrictionValue(this GraphML graphml)
		{
			return graphml.Graph.GetResponseRestrictionValue();
		}


		public static void SetResponseRequirement(this GraphML graphml, string value)
		{
			graphml.Graph.SetResponseRequirement(value);
		}

		public static string GetResponseRequirement(this GraphML graphml)
		{
			return graphml.Graph.GetResponseRequirement();
		}

		public static void SetResponseDescription(this GraphML graphml, string value)
		{
			graphml.Graph.SetResponseDescription(value);
		}
		public static string GetResponseDescription(this GraphML graphml)
		{
			return graphml.Graph.GetResponseDescription();
		}

		public static void SetStimulusRequirement(this GraphML graphml, string value)
		{
			graphml.Graph.SetStimulusRequirement(value);
		}
		public static string GetStimulusRequirement(this GraphML graphml)
		{
			return graphml.Graph.GetStimulusRequirement();
		}

		public static void SetStimulusDescription(this GraphML graphml, string value)
		{
			graphml.Graph.SetStimulusDescription(value);
		}

		public static string GetStimulusDescription(this GraphML graphml)
		{
			return graphml.Graph.GetStimulusDescription();
		}

		#endregion
	}
}
