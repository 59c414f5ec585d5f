/*
 * An approximate dry-land map around a clue source, which FindCandidate asks whether a ruin can be
 * walked to without crossing water.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CylaTra.AxeClues
{
    /// <summary>
    /// Lays square cells over origin ± range on x and z, counts a cell as land when its centre is
    /// at or above WaterLevel, and floods once from the origin's cell through neighbouring land
    /// cells. The origin's own cell counts as reached even when it is water (a stone on the shore).
    /// Example: a lake that cuts all the way across between a stone and a ruin leaves the ruin's
    /// cell unreached, while a ruin around the lake's end is reached.
    /// </summary>
    internal sealed class LandReachability
    {
        /// <summary>
        /// Cell side in units: a lake or an inlet about this wide between two shores is seen, and
        /// the largest range (1800) gives 225 by 225 cells, which flood at a click.
        /// </summary>
        const float CellSize = 16f;
        readonly Vector3 corner;
        readonly int cells;
        readonly bool[] seen, reached;

        /// <summary>
        /// With no WorldGenerator no water can be found, so the map is left empty and every point
        /// is reached.
        /// </summary>
        internal LandReachability(Vector3 origin, float range)
        {
            if (WorldGenerator.instance == null) return;
            corner = new Vector3(origin.x - range, 0, origin.z - range);
            cells = Mathf.CeilToInt(2 * range / CellSize);
            seen = new bool[cells * cells];
            reached = new bool[cells * cells];
            Queue<int> open = new Queue<int>();
            int start = Cell(origin);
            seen[start] = reached[start] = true; open.Enqueue(start);
            while (open.Count > 0)
            {
                int cell = open.Dequeue(), x = cell % cells, z = cell / cells;
                Visit(x + 1, z, open); Visit(x - 1, z, open); Visit(x, z + 1, open); Visit(x, z - 1, open);
            }
        }

        /// <summary>
        /// Samples a neighbour's centre once; a land cell is reached and floods on in its turn.
        /// </summary>
        void Visit(int x, int z, Queue<int> open)
        {
            if (x < 0 || z < 0 || x >= cells || z >= cells || seen[z * cells + x]) return;
            seen[z * cells + x] = true;
            if (WorldGenerator.instance.GetHeight(corner.x + (x + .5f) * CellSize, corner.z + (z + .5f) * CellSize) < AxeCluesPlugin.WaterLevel) return;
            reached[z * cells + x] = true; open.Enqueue(z * cells + x);
        }

        /// <summary>
        /// Example: with origin (0, 0, 0) and range 100, the cell of (8, 0, 8) is (6, 6), index 84;
        /// (150, 0, 0) lies outside the grid, -1.
        /// </summary>
        int Cell(Vector3 point)
        {
            int x = Mathf.FloorToInt((point.x - corner.x) / CellSize), z = Mathf.FloorToInt((point.z - corner.z) / CellSize);
            return x < 0 || z < 0 || x >= cells || z >= cells ? -1 : z * cells + x;
        }

        /// <summary>
        /// True when the point's cell was reached; a point outside the grid is not reached.
        /// </summary>
        internal bool Reaches(Vector3 point)
        {
            if (reached == null) return true;
            int cell = Cell(point);
            return cell >= 0 && reached[cell];
        }
    }
}
