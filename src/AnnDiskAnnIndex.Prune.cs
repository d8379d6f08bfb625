/*
 * Chooses and trims neighbour lists while nodes are linked. Graphs of up to 512 nodes get their
 * candidates from a full scan. Larger graphs use a beam search plus an evenly strided sample of
 * nodes. RobustPrune keeps up to MaxDegree candidates, skips any that an already kept neighbour
 * covers within the Alpha factor, and refills from the nearest leftovers when too few survive.
 * AddReverseEdge adds the back link and re-prunes that neighbour's list when it grows past
 * MaxDegree.
 */
using System.Buffers;

namespace Lorrovex.Ann;

public sealed partial class AnnDiskAnnIndex
{
    private List<(int Index, float Distance)> CollectBuildCandidates(int nodeIndex, ReadOnlySpan<float> embedding, IAnnEmbeddingSource? source)
    {
        // The full scan keeps only the BeamWidth × 2 nearest candidates.
        if (_nodes.Count <= 512)
            return BruteForceCandidates(nodeIndex, embedding, _parameters.BeamWidth * 2, source);

        var pool = BeamSearch(embedding, _parameters.BeamWidth, source);
        // For example, 10,000 nodes with BeamWidth 50 give a step of 100, so about 100 nodes are
        // sampled. Repeats of beam results and the node itself are removed later by RobustPrune.
        var step = Math.Max(1, _nodes.Count / (_parameters.BeamWidth * 2));
        var buffer = ArrayPool<float>.Shared.Rent(_dimensions);
        try
        {
            for (var index = 0; index < _nodes.Count; index += step)
            {
                if (index == nodeIndex || _nodes[index].IsDeleted) continue;
                // Nodes whose vector cannot be loaded are skipped rather than failing the link.
                if (!TryCopyNode(index, source, buffer.AsSpan(0, _dimensions))) continue;
                pool.Add((index, Distance(embedding, buffer.AsSpan(0, _dimensions))));
            }
        }
        finally { ArrayPool<float>.Shared.Return(buffer); }
        return pool;
    }

    private List<(int Index, float Distance)> BruteForceCandidates(int nodeIndex, ReadOnlySpan<float> embedding, int limit, IAnnEmbeddingSource? source)
    {
        var all = new List<(int Index, float Distance)>(_nodes.Count);
        var buffer = ArrayPool<float>.Shared.Rent(_dimensions);
        try
        {
            for (var index = 0; index < _nodes.Count; index++)
            {
                if (index == nodeIndex || _nodes[index].IsDeleted) continue;
                if (!TryCopyNode(index, source, buffer.AsSpan(0, _dimensions))) continue;
                all.Add((index, Distance(embedding, buffer.AsSpan(0, _dimensions))));
            }
        }
        finally { ArrayPool<float>.Shared.Return(buffer); }
        // Ties on distance are broken by index, so the same input always yields the same order.
        all.Sort(static (a, b) =>
        {
            var order = a.Distance.CompareTo(b.Distance);
            return order != 0 ? order : a.Index.CompareTo(b.Index);
        });
        if (all.Count > limit) all.RemoveRange(limit, all.Count - limit);
        return all;
    }

    private void AddReverseEdge(int from, int to, IAnnEmbeddingSource? source)
    {
        var neighbors = _nodes[from].Neighbors;
        if (!neighbors.Contains(to)) neighbors.Add(to);
        // Re-pruning happens only once the list exceeds MaxDegree.
        if (neighbors.Count <= _parameters.MaxDegree) return;
        if (!TryScoreNeighbors(from, neighbors, source, out var scored))
        {
            // Without the origin vector no distances can be scored, so the last entry (the edge
            // just appended) is dropped instead.
            neighbors.RemoveAt(neighbors.Count - 1);
            return;
        }
        var pruned = RobustPrune(from, scored, source);
        neighbors.Clear();
        neighbors.AddRange(pruned);
    }

    private bool TryScoreNeighbors(int from, List<int> neighbors, IAnnEmbeddingSource? source, out List<(int Index, float Distance)> scored)
    {
        scored = new List<(int Index, float Distance)>(neighbors.Count);
        var originBuffer = ArrayPool<float>.Shared.Rent(_dimensions);
        var neighborBuffer = ArrayPool<float>.Shared.Rent(_dimensions);
        try
        {
            if (!TryCopyNode(from, source, originBuffer.AsSpan(0, _dimensions))) return false;
            foreach (var neighbor in neighbors)
            {
                // A neighbour whose vector cannot be loaded is left out of scored, and so it
                // disappears from the re-pruned list.
                if (!TryCopyNode(neighbor, source, neighborBuffer.AsSpan(0, _dimensions))) continue;
                scored.Add((neighbor, Distance(originBuffer.AsSpan(0, _dimensions), neighborBuffer.AsSpan(0, _dimensions))));
            }
            return true;
        }
        finally
        {
            ArrayPool<float>.Shared.Return(originBuffer);
            ArrayPool<float>.Shared.Return(neighborBuffer);
        }
    }

    private List<int> RobustPrune(int self, List<(int Index, float Distance)> candidates, IAnnEmbeddingSource? source)
    {
        // Removes self, keeps the smallest distance for each repeated index, then orders by
        // distance and breaks ties by index.
        var sorted = candidates
            .Where(c => c.Index != self)
            .GroupBy(c => c.Index)
            .Select(g => g.MinBy(c => c.Distance))
            .OrderBy(c => c.Distance)
            .ThenBy(c => c.Index)
            .ToList();

        var selected = new List<int>(_parameters.MaxDegree);
        foreach (var (index, distance) in sorted)
        {
            if (selected.Count >= _parameters.MaxDegree) break;
            if (IsOccluded(index, distance, selected, source)) continue;
            selected.Add(index);
        }

        // Refill pass. For example, with MaxDegree 4 and 6 sorted candidates of which only 2 pass
        // the occlusion test, the nearest unselected ones are added until 4 are kept.
        if (selected.Count < Math.Min(_parameters.MaxDegree, sorted.Count))
        {
            foreach (var (index, _) in sorted)
            {
                if (selected.Count >= _parameters.MaxDegree) break;
                if (!selected.Contains(index)) selected.Add(index);
            }
        }
        return selected;
    }

    private bool IsOccluded(int candidate, float distToCandidate, List<int> selected, IAnnEmbeddingSource? source)
    {
        if (selected.Count == 0) return false;
        var candBuf = ArrayPool<float>.Shared.Rent(_dimensions);
        var otherBuf = ArrayPool<float>.Shared.Rent(_dimensions);
        try { return IsOccludedCore(candidate, distToCandidate, selected, source, candBuf, otherBuf); }
        finally
        {
            ArrayPool<float>.Shared.Return(candBuf);
            ArrayPool<float>.Shared.Return(otherBuf);
        }
    }

    private bool IsOccludedCore(int candidate, float distToCandidate, List<int> selected, IAnnEmbeddingSource? source, float[] cand, float[] other)
    {
        // If the candidate vector cannot be loaded, the candidate counts as not occluded.
        if (!TryCopyNode(candidate, source, cand.AsSpan(0, _dimensions))) return false;
        foreach (var sel in selected)
        {
            if (!TryCopyNode(sel, source, other.AsSpan(0, _dimensions))) continue;
            var between = Distance(other.AsSpan(0, _dimensions), cand.AsSpan(0, _dimensions));
            // A candidate is covered when its distance is at least Alpha times its distance to a
            // kept neighbour. For example, Alpha 1.2, distance 0.9 and between 0.7 gives 0.9 ≥
            // 0.84, so it is skipped.
            if (distToCandidate >= _parameters.Alpha * between) return true;
        }
        return false;
    }
}
