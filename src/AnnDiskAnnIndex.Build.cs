/*
 * Builds the graph from a list of postings. It first checks that every posting has the same
 * nonzero length, then adds one node per posting: either with its own vector copy, or with no
 * vector when an embedding source will supply it later. It then links the nodes in list order.
 * Each link gathers nearby candidates, prunes them to a neighbour list, and adds a reverse edge
 * from each chosen neighbour back to the node. The first posting becomes the entry point, and the
 * first error ends the build and is returned.
 */
using System.Buffers;
using Robotico.Result;

namespace Lorrovex.Ann;

public sealed partial class AnnDiskAnnIndex
{
    public Result TryBuild(IReadOnlyList<AnnExactCandidate> postings)
        => TryBuild(postings, null);

    /// <summary>Builds with α-robust pruned edges. When <paramref name="source"/> is set, vectors stay cold (disk) and are loaded transiently.</summary>
    public Result TryBuild(IReadOnlyList<AnnExactCandidate> postings, IAnnEmbeddingSource? source)
    {
        ArgumentNullException.ThrowIfNull(postings);
        // The reset runs before the empty check, so an empty list still wipes any earlier graph
        // and succeeds with an empty index.
        Clear();
        if (postings.Count == 0) return Result.Success();

        var seed = source is null ? SeedNodesResident(postings) : SeedNodesExternal(postings);
        if (seed.IsError(out var seedError)) return Result.Error(seedError!);

        // All nodes are seeded before any linking starts, so the full-scan candidate path for node
        // i can see every other node, not only those linked earlier.
        for (var i = 0; i < _nodes.Count; i++)
        {
            var linked = LinkNode(i, source);
            if (linked.IsError(out var linkErr)) return Result.Error(linkErr!);
        }

        return Result.Success();
    }

    private Result SeedNodesResident(IReadOnlyList<AnnExactCandidate> postings)
    {
        var header = SeedHeaders(postings);
        if (header.IsError(out var hErr)) return Result.Error(hErr!);
        foreach (var candidate in postings)
            _nodes.Add(new Node(candidate.Id, candidate.CopyDense()));
        // The entry point is always the first posting, whatever its position in vector space.
        _entryPoint = 0;
        _vectorsResident = true;
        return Result.Success();
    }

    private Result SeedNodesExternal(IReadOnlyList<AnnExactCandidate> postings)
    {
        var header = SeedHeaders(postings);
        if (header.IsError(out var hErr)) return Result.Error(hErr!);
        foreach (var candidate in postings)
            _nodes.Add(new Node(candidate.Id, null));
        _entryPoint = 0;
        _vectorsResident = false;
        return Result.Success();
    }

    private Result SeedHeaders(IReadOnlyList<AnnExactCandidate> postings)
    {
        // The first posting sets the index width. For example, lengths 4, 4, 3 fail on the third
        // posting.
        _dimensions = postings[0].Dimensions;
        if (_dimensions == 0) return Result.Error(AnnErrors.Dimension("DiskANN embedding length must be ≥ 1."));
        foreach (var candidate in postings)
        {
            if (candidate.Dimensions != _dimensions)
                return Result.Error(AnnErrors.Dimension($"DiskANN posting {candidate.Id} length {candidate.Dimensions} ≠ {_dimensions}."));
        }
        return Result.Success();
    }

    private Result LinkNode(int nodeIndex, IAnnEmbeddingSource? source = null)
    {
        if (!TryRentSelf(nodeIndex, source, out var self, out var rented))
            return Result.Error(AnnErrors.Internal("DiskANN link requires a resident vector or IAnnEmbeddingSource."));

        try
        {
            var candidates = CollectBuildCandidates(nodeIndex, self.AsSpan(0, _dimensions), source);
            var selected = RobustPrune(nodeIndex, candidates, source);
            // The list is replaced rather than appended to, so relinking an existing node
            // overwrites its old outgoing edges. Edges from other nodes that point at it are kept.
            _nodes[nodeIndex].Neighbors.Clear();
            _nodes[nodeIndex].Neighbors.AddRange(selected);
            foreach (var neighbor in selected)
                AddReverseEdge(neighbor, nodeIndex, source);
            return Result.Success();
        }
        finally
        {
            // Only a pooled array goes back to the pool. A resident array belongs to the node and
            // must not be returned.
            if (rented) ArrayPool<float>.Shared.Return(self!);
        }
    }

    /// <summary>
    /// A resident vector is handed out as-is. Otherwise a pooled array of at least _dimensions
    /// floats is filled from the source, so callers must slice it to _dimensions. If the source
    /// fails, the array is returned to the pool at once and the method reports false with an empty
    /// array.
    /// </summary>
    private bool TryRentSelf(int nodeIndex, IAnnEmbeddingSource? source, out float[]? self, out bool rented)
    {
        rented = false;
        var resident = _nodes[nodeIndex].Embedding;
        if (resident is not null)
        {
            self = resident;
            return true;
        }
        self = [];
        if (source is null || _dimensions == 0) return false;
        self = ArrayPool<float>.Shared.Rent(_dimensions);
        rented = true;
        if (source.TryCopyDense(_nodes[nodeIndex].Id, self.AsSpan(0, _dimensions)).IsSuccess()) return true;
        ArrayPool<float>.Shared.Return(self);
        rented = false;
        self = [];
        return false;
    }

    /// <summary>
    /// The resident array is used only when its length matches the destination. Otherwise the
    /// source is asked, and the result is false when neither can supply the vector, for example for
    /// a deleted node with no source.
    /// </summary>
    private bool TryCopyNode(int nodeIndex, IAnnEmbeddingSource? source, Span<float> destination)
    {
        var resident = _nodes[nodeIndex].Embedding;
        if (resident is not null && resident.Length == destination.Length)
        {
            resident.AsSpan().CopyTo(destination);
            return true;
        }
        return source is not null && source.TryCopyDense(_nodes[nodeIndex].Id, destination).IsSuccess();
    }
}
