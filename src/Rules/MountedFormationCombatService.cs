/*
 * Decides whether riders form a cavalry charge and how much penetration it gets. Position-based
 * overloads group riders by breadth-first search over cells that touch on the x/z grid, taking
 * either the largest group or the one holding an anchor cell. Count-based overloads use the
 * smaller of two supplied counts instead. Every path ends in one size-to-penetration rule, and the
 * extra bonus is that penetration minus the base. The class holds no state, so calls can come in
 * any order.
 */
using System;
using System.Collections.Generic;
using Verse;

namespace Riding.Rules
{
    public static class MountedFormationCombatService
    {
        /// <summary>
        /// Returned whenever no qualifying cluster exists, and subtracted to get the extra bonus.
        /// </summary>
        private const int BasePenetration = 3;
        /// <summary>
        /// Compared with &gt;=, so a cluster of exactly four riders qualifies.
        /// </summary>
        private const int MinimumClusterSize = 4;
        private const int MaximumPenetration = 10;

        public static bool ShouldApplyCavalryCharge(IReadOnlyList<IntVec3> riderPositions)
        {
            return CountLargestConnectedCluster(riderPositions) >= MinimumClusterSize;
        }

        /// <summary>
        /// Only the cluster containing the anchor cell counts; an anchor no rider stands on gives
        /// false.
        /// </summary>
        public static bool ShouldApplyCavalryCharge(IReadOnlyList<IntVec3> riderPositions, IntVec3 anchorPosition)
        {
            return CountConnectedClusterFromAnchor(riderPositions, anchorPosition) >= MinimumClusterSize;
        }

        public static int ResolveChargePenetration(IReadOnlyList<IntVec3> riderPositions)
        {
            int clusterSize = CountLargestConnectedCluster(riderPositions);
            return ResolvePenetrationFromClusterSize(clusterSize);
        }

        public static int ResolveChargePenetration(IReadOnlyList<IntVec3> riderPositions, IntVec3 anchorPosition)
        {
            int clusterSize = CountConnectedClusterFromAnchor(riderPositions, anchorPosition);
            return ResolvePenetrationFromClusterSize(clusterSize);
        }

        /// <summary>
        /// Bonus above the base, floored at zero: a largest cluster of 6 gives penetration 6 and
        /// bonus 3, while three or fewer riders give 0.
        /// </summary>
        public static int ResolveExtraPenetrationBonus(IReadOnlyList<IntVec3> riderPositions)
        {
            int penetration = ResolveChargePenetration(riderPositions);
            return Math.Max(0, penetration - BasePenetration);
        }

        public static int ResolveExtraPenetrationBonus(IReadOnlyList<IntVec3> riderPositions, IntVec3 anchorPosition)
        {
            int penetration = ResolveChargePenetration(riderPositions, anchorPosition);
            return Math.Max(0, penetration - BasePenetration);
        }

        /// <summary>
        /// Both counts must reach four on their own, so counts 6 and 3 give false.
        /// </summary>
        public static bool ShouldApplyCavalryCharge(int mountedPawnCount, int nearbyMountedCount)
        {
            return mountedPawnCount >= MinimumClusterSize && nearbyMountedCount >= MinimumClusterSize;
        }

        /// <summary>
        /// The smaller count stands in for cluster size, so counts 6 and 5 give penetration 5, and
        /// any pair failing the check above gives the base 3.
        /// </summary>
        public static int ResolveChargePenetration(int mountedPawnCount, int nearbyMountedCount)
        {
            int clusterSize = Math.Min(mountedPawnCount, nearbyMountedCount);
            return ResolvePenetrationFromClusterSize(clusterSize);
        }

        public static MountedFormationCombatSnapshot ResolveSnapshot(int mountedPawnCount, int nearbyMountedCount)
        {
            return new MountedFormationCombatSnapshot(
                mountedPawnCount,
                nearbyMountedCount,
                ShouldApplyCavalryCharge(mountedPawnCount, nearbyMountedCount),
                ResolveChargePenetration(mountedPawnCount, nearbyMountedCount));
        }

        /// <summary>
        /// Below four riders the base 3 comes back; otherwise 3 + (size - 3) reduces to the size
        /// itself, capped at 10, so 4 riders give 4 and 12 riders give 10.
        /// </summary>
        private static int ResolvePenetrationFromClusterSize(int clusterSize)
        {
            if (clusterSize < MinimumClusterSize)
            {
                return BasePenetration;
            }

            return Math.Min(MaximumPenetration, BasePenetration + (clusterSize - BasePenetration));
        }

        /// <summary>
        /// Starts a breadth-first search from each rider not yet reached and keeps the biggest
        /// group size; riders only need a chain of neighbours, not to touch each other. Null or
        /// empty input gives 0.
        /// </summary>
        private static int CountLargestConnectedCluster(IReadOnlyList<IntVec3> riderPositions)
        {
            if (riderPositions == null || riderPositions.Count == 0)
            {
                return 0;
            }

            var visited = new bool[riderPositions.Count];
            int largest = 0;

            for (int i = 0; i < riderPositions.Count; i++)
            {
                if (visited[i])
                {
                    continue;
                }

                int size = 0;
                var queue = new Queue<int>();
                queue.Enqueue(i);
                // Marking at enqueue time keeps a rider from being queued twice by two neighbours,
                // and the outer loop then skips it so no rider is counted in two clusters.
                visited[i] = true;

                while (queue.Count > 0)
                {
                    int currentIndex = queue.Dequeue();
                    size++;

                    for (int otherIndex = 0; otherIndex < riderPositions.Count; otherIndex++)
                    {
                        if (visited[otherIndex] || otherIndex == currentIndex)
                        {
                            continue;
                        }

                        if (!IsAdjacent(riderPositions[currentIndex], riderPositions[otherIndex]))
                        {
                            continue;
                        }

                        visited[otherIndex] = true;
                        queue.Enqueue(otherIndex);
                    }
                }

                // Example: riders at x/z (0,0), (1,1), (2,2) and (5,5) form one chain of three and
                // one single, so largest ends at 3.
                if (size > largest)
                {
                    largest = size;
                }
            }

            return largest;
        }

        /// <summary>
        /// Runs the same search once, from the first rider on the anchor cell, and returns just
        /// that cluster's size; it returns 0 when the list is null or empty or no rider stands on
        /// that cell.
        /// </summary>
        private static int CountConnectedClusterFromAnchor(IReadOnlyList<IntVec3> riderPositions, IntVec3 anchorPosition)
        {
            if (riderPositions == null || riderPositions.Count == 0)
            {
                return 0;
            }

            int anchorIndex = -1;
            for (int i = 0; i < riderPositions.Count; i++)
            {
                if (riderPositions[i] == anchorPosition)
                {
                    anchorIndex = i;
                    break;
                }
            }

            if (anchorIndex < 0)
            {
                return 0;
            }

            var visited = new bool[riderPositions.Count];
            var queue = new Queue<int>();
            queue.Enqueue(anchorIndex);
            visited[anchorIndex] = true;

            int size = 0;
            while (queue.Count > 0)
            {
                int currentIndex = queue.Dequeue();
                size++;

                for (int otherIndex = 0; otherIndex < riderPositions.Count; otherIndex++)
                {
                    if (visited[otherIndex] || otherIndex == currentIndex)
                    {
                        continue;
                    }

                    if (!IsAdjacent(riderPositions[currentIndex], riderPositions[otherIndex]))
                    {
                        continue;
                    }

                    visited[otherIndex] = true;
                    queue.Enqueue(otherIndex);
                }
            }

            return size;
        }

        /// <summary>
        /// Touching on the x/z plane including diagonals, with y ignored; two riders on the same
        /// cell also count as adjacent.
        /// </summary>
        private static bool IsAdjacent(IntVec3 a, IntVec3 b)
        {
            IntVec3 delta = b - a;
            return Math.Abs(delta.x) <= 1 && Math.Abs(delta.z) <= 1;
        }
    }
}
