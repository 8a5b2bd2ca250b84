/*
 * Decides whether a crafting station type is in reach at a point. Workbenches within reach of each
 * other are merged into groups. A group with a stonecutter inside any member's radius raises every
 * member workbench to the expanded radius, which can merge more groups, so the process repeats
 * until nothing changes. Each group then records the station types within its members' radii.
 * Allows accepts a point inside a node's radius when that node has the type, or when it is a
 * workbench whose group recorded it.
 */
using System; using System.Collections.Generic;
namespace GearAndStorage.Core
{
    internal sealed class StationNode { internal float X, Z; internal string Type; }

    internal sealed class StationGraph
    {
        internal readonly StationNode[] Nodes;
        /// <summary>
        /// Reach per node. It starts at basic, and only workbenches can grow to expanded.
        /// </summary>
        internal readonly float[] Radius;
        private readonly int[] parent;
        private int Root(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
        /// <summary>
        /// Returns whether two groups were merged, which feeds the loop's change flag.
        /// </summary>
        private bool Join(int a, int b) { a = Root(a); b = Root(b); if (a == b) return false; parent[b] = a; return true; }
        private static float Distance2(StationNode a, StationNode b) { var dx = a.X - b.X; var dz = a.Z - b.Z; return dx*dx+dz*dz; }

        internal StationGraph(StationNode[] nodes, float basic, float expanded)
        {
            Nodes = nodes; Radius = new float[nodes.Length]; parent = new int[nodes.Length];
            for (int i = 0; i < nodes.Length; i++) { parent[i] = i; Radius[i] = basic; }
            // Grid cells are as wide as the largest possible radius, so the 3x3 cells around a
            // workbench cover every node it can ever reach.
            float probe = Math.Max(basic, expanded);
            var grid = new Dictionary<(int,int), List<int>>();
            for (int i = 0; i < nodes.Length; i++) { var key = ((int)Math.Floor(nodes[i].X / probe), (int)Math.Floor(nodes[i].Z / probe)); if (!grid.TryGetValue(key, out var list)) grid[key] = list = new List<int>(); list.Add(i); }
            var near = new List<int>[nodes.Length];
            for (int i = 0; i < nodes.Length; i++)
            {
                near[i] = new List<int>(); if (nodes[i].Type != "piece_workbench") continue;
                int gx = (int)Math.Floor(nodes[i].X / probe), gz = (int)Math.Floor(nodes[i].Z / probe);
                // The near list also includes the workbench itself, at distance 0.
                for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++) if (grid.TryGetValue((gx+x, gz+z), out var cell)) foreach (var j in cell) if (Distance2(nodes[i], nodes[j]) <= probe * probe) near[i].Add(j);
            }
            bool changed;
            do
            {
                changed = false;
                // Two workbenches join when the larger of their radii covers the distance between
                // them.
                for (int i = 0; i < nodes.Length; i++) if (nodes[i].Type == "piece_workbench") foreach (var j in near[i]) if (j > i && nodes[j].Type == "piece_workbench" && Distance2(nodes[i], nodes[j]) <= Math.Max(Radius[i], Radius[j]) * Math.Max(Radius[i], Radius[j])) changed |= Join(i, j);
                var expandedRoots = new HashSet<int>();
                // One stonecutter is enough to mark the group, so the scan stops at the first one.
                for (int i = 0; i < nodes.Length; i++) if (nodes[i].Type == "piece_workbench") foreach (int j in near[i]) if (nodes[j].Type == "piece_stonecutter" && Distance2(nodes[i], nodes[j]) <= Radius[i]*Radius[i]) { expandedRoots.Add(Root(i)); break; }
                // Radii only grow and merges are finite, so the loop ends.
                for (int i = 0; i < nodes.Length; i++) if (nodes[i].Type == "piece_workbench" && expandedRoots.Contains(Root(i)) && Radius[i] < expanded) { Radius[i] = expanded; changed = true; }
            } while (changed);
            var types = new Dictionary<int, HashSet<string>>();
            for (int i = 0; i < nodes.Length; i++)
                if (nodes[i].Type == "piece_workbench")
                {
                    int root = Root(i); if (!types.TryGetValue(root, out var set)) types[root] = set = new HashSet<string>();
                    set.Add("piece_workbench");
                    // Types gathered by every workbench in a group are shared by each of them.
                    foreach (var j in near[i]) if (Distance2(nodes[i], nodes[j]) <= Radius[i]*Radius[i]) set.Add(nodes[j].Type);
                }
            this.types = types;
        }

        /// <summary>
        /// Keyed by group root; only workbench roots have entries.
        /// </summary>
        private readonly Dictionary<int, HashSet<string>> types;

        internal bool Allows(string type, float x, float z)
        {
            for (int i = 0; i < Nodes.Length; i++)
            {
                float dx = Nodes[i].X - x, dz = Nodes[i].Z - z;
                if (dx*dx + dz*dz > Radius[i]*Radius[i]) continue;
                // A non-workbench node grants only its own type. The types lookup happens only for
                // workbenches, whose roots always have an entry.
                if (Nodes[i].Type == type || Nodes[i].Type == "piece_workbench" && types[Root(i)].Contains(type)) return true;
            }
            return false;
        }
    }
}
