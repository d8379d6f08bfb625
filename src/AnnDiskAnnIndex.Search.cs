/*
 * Answers k-nearest queries by a best-first walk over the graph, starting at the entry point. A
 * priority queue orders the nodes still to expand by distance, and a visited set makes sure each
 * node is scored once. A bounded best list holds at most beamWidth results, and the walk stops
 * when the closest waiting node is farther than the worst kept result. A missing vector is loaded
 * from the caller's source into a per-thread scratch array. Build uses the same beam search to
 * collect candidates.
 */
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;

namespace Lorrovex.Ann;

public sealed partial class AnnDiskAnnIndex
{
    public Result<ImmutableArray<AnnExactHit>> TrySearch(ReadOnlySpan<float> query, int k, IAnnEmbeddingSource? embeddingSource = null, int? beamWidth = null, IReadOnlySet<ulong>? allowIds = null)
    {
        if (k < 1) return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Argument("k must be ≥ 1. Hint: pass the desired neighbor count."));
        var validate = TryValidateSearchQuery(query, embeddingSource);
        if (validate.IsError(out var error)) return Result.Error<ImmutableArray<AnnExactHit>>(error!);
        // A missing or deleted entry point gives an empty result rather than an error.
        if (_nodes.Count == 0 || _entryPoint < 0 || _nodes[_entryPoint].IsDeleted)
            return Result.Success(ImmutableArray<AnnExactHit>.Empty);
        var width = beamWidth ?? _parameters.BeamWidth;
        if (width < 1) return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Parameters($"beamWidth must be ≥ 1 (got {width})."));
        // With a filter, disallowed nodes are walked but not kept, so the beam is widened. For
        // example, k 10 and width 16 become 40.
        if (allowIds is { Count: > 0 }) width = Math.Max(width, k * 4);
        // Math.Max makes sure the beam can hold at least k results.
        var best = BeamSearch(query, Math.Max(k, width), embeddingSource, allowIds);
        return Result.Success(ToHits(best, k));
    }

    private Result TryValidateSearchQuery(ReadOnlySpan<float> query, IAnnEmbeddingSource? source)
    {
        if (query.Length == 0) return Result.Error(AnnErrors.Dimension("Query embedding length must be ≥ 1."));
        if (_dimensions > 0 && query.Length != _dimensions) return Result.Error(AnnErrors.Dimension($"Query length {query.Length} != index dimensions {_dimensions}."));
        if (!_vectorsResident && source is null) return Result.Error(AnnErrors.Argument("DiskANN vectors were dropped. Hint: pass IAnnEmbeddingSource for warm/cold search."));
        return Result.Success();
    }

    private List<(int Index, float Distance)> BeamSearch(ReadOnlySpan<float> query, int beamWidth, IAnnEmbeddingSource? source, IReadOnlySet<ulong>? allowIds = null)
    {
        var visited = new HashSet<int>();
        var best = new List<(int Index, float Distance)>();
        var frontier = new PriorityQueue<int, float>();

        // If the entry vector cannot be loaded, the search returns an empty list.
        if (!TryDistance(query, _entryPoint, source, out var entryDistance)) return best;
        visited.Add(_entryPoint);
        frontier.Enqueue(_entryPoint, entryDistance);
        // The entry node is always expanded, but it counts as a result only when the filter allows
        // its id.
        if (allowIds is null || allowIds.Contains(_nodes[_entryPoint].Id))
            best.Add((_entryPoint, entryDistance));

        while (frontier.Count > 0)
        {
            frontier.TryDequeue(out var current, out var distance);
            var bestMax = best.Count >= beamWidth ? MaxDistance(best) : float.PositiveInfinity;
            // Once the best list is full, nothing closer can come from a node farther than its
            // worst member, so the walk ends.
            if (distance > bestMax && best.Count >= beamWidth) break;
            ExpandNeighbors(query, current, source, visited, frontier, best, beamWidth, allowIds);
        }

        best.Sort(static (a, b) =>
        {
            var order = a.Distance.CompareTo(b.Distance);
            return order != 0 ? order : a.Index.CompareTo(b.Index);
        });
        return best;
    }

    private void ExpandNeighbors(ReadOnlySpan<float> query, int current, IAnnEmbeddingSource? source, HashSet<int> visited, PriorityQueue<int, float> frontier, List<(int Index, float Distance)> best, int beamWidth, IReadOnlySet<ulong>? allowIds = null)
    {
        foreach (var neighbor in _nodes[current].Neighbors)
        {
            // visited.Add marks a node before it is scored, so a node whose vector fails to load
            // is not tried again.
            if ((uint)neighbor >= (uint)_nodes.Count || _nodes[neighbor].IsDeleted || !visited.Add(neighbor)) continue;
            if (!TryDistance(query, neighbor, source, out var distance)) continue;
            frontier.Enqueue(neighbor, distance);
            // Filtered-out neighbours are still queued so the walk can pass through them to
            // allowed nodes.
            if (allowIds is null || allowIds.Contains(_nodes[neighbor].Id))
                InsertBest(best, neighbor, distance, beamWidth);
        }
    }

    private bool TryDistance(ReadOnlySpan<float> query, int nodeIndex, IAnnEmbeddingSource? source, out float distance)
    {
        distance = float.PositiveInfinity;
        if (!TryLoadEmbedding(nodeIndex, source, out var embedding) || embedding is null) return false;
        distance = Distance(query, embedding);
        return true;
    }

    private bool TryLoadEmbedding(int nodeIndex, IAnnEmbeddingSource? source, out float[]? embedding)
    {
        embedding = _nodes[nodeIndex].Embedding;
        if (embedding is not null) return true;
        if (source is null || _dimensions == 0) return false;
        // The scratch array is shared per thread and overwritten by the next load, so the caller
        // uses it at once for a single distance.
        var scratch = EmbeddingScratch.Value ?? (EmbeddingScratch.Value = new float[_dimensions]);
        // The scratch array is reallocated when the index width differs from its last use.
        if (scratch.Length != _dimensions)
        {
            scratch = new float[_dimensions];
            EmbeddingScratch.Value = scratch;
        }
        embedding = scratch;
        return source.TryCopyDense(_nodes[nodeIndex].Id, embedding).IsSuccess();
    }

    /// <summary>
    /// Keeps at most beamWidth entries by removing the first largest one. For example, with width
    /// 2, best (a 0.3, b 0.5) plus (c 0.4) drops b.
    /// </summary>
    private static void InsertBest(List<(int Index, float Distance)> best, int index, float distance, int beamWidth)
    {
        best.Add((index, distance));
        if (best.Count <= beamWidth) return;
        var worst = 0;
        for (var i = 1; i < best.Count; i++)
            if (best[i].Distance > best[worst].Distance) worst = i;
        best.RemoveAt(worst);
    }

    private static float MaxDistance(List<(int Index, float Distance)> best)
    {
        var max = float.NegativeInfinity;
        foreach (var (_, distance) in best)
            if (distance > max) max = distance;
        return max;
    }

    private ImmutableArray<AnnExactHit> ToHits(List<(int Index, float Distance)> candidates, int k)
    {
        var take = Math.Min(k, candidates.Count);
        var builder = ImmutableArray.CreateBuilder<AnnExactHit>(take);
        for (var i = 0; i < take; i++)
        {
            var (index, distance) = candidates[i];
            // The score is the negated distance, which gives back the metric's own score.
            builder.Add(new AnnExactHit(_nodes[index].Id, -distance));
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// Embedding is null when the vector is not held in memory or the node is deleted. Neighbors
    /// holds positions in _nodes, so those positions must stay stable.
    /// </summary>
    private sealed class Node
    {
        internal Node(ulong id, float[]? embedding)
        {
            Id = id;
            Embedding = embedding;
            Neighbors = new List<int>();
        }
        internal ulong Id { get; }
        internal float[]? Embedding { get; set; }
        internal List<int> Neighbors { get; }
        internal bool IsDeleted { get; set; }
    }
}
