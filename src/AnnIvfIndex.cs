/*
 * Approximate nearest-neighbor index that groups dense embeddings into clusters around centroids
 * and searches only the clusters nearest the query. TryBuild copies the postings, checks that they
 * share one length, then runs TrainLists, a fixed-round assign-and-average pass over them.
 * TryInsert and TryRemove later change cluster membership without retraining. _postings and _live
 * are parallel lists addressed by posting index, and each ListState holds such indices, so an
 * index stays stable until Clear or TryBuild. Searches rank the centroids, probe the best Nprobe
 * lists and score their members either exactly or through an optional product quantizer.
 */
using System.Collections.Immutable;
using Robotico.Result;

namespace Lorrovex.Ann;

public sealed class AnnIvfIndex
{
    /// <summary>
    /// Number of assign-then-average rounds in TrainLists; there is no convergence test, so every
    /// build runs all of them.
    /// </summary>
    private const int TrainIterations = 12;
    private readonly AnnMetric _metric;
    private readonly AnnIvfParameters _parameters;
    /// <summary>
    /// Removed postings stay here and only their _live flag drops, so posting indices held by lists
    /// and passed to a quantizer keep pointing at the same entries.
    /// </summary>
    private readonly List<AnnExactCandidate> _postings = [];
    private readonly List<bool> _live = [];
    private readonly List<ListState> _lists = [];

    /// <summary>
    /// Unlike the Try methods, the constructor throws: ArgumentNullException for null parameters
    /// and ArgumentOutOfRangeException for a metric that AnnMetricCatalog rejects.
    /// </summary>
    public AnnIvfIndex(AnnMetric metric, AnnIvfParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        var valid = AnnMetricCatalog.TryValidate(metric);
        if (valid.IsError(out _))
            throw new ArgumentOutOfRangeException(nameof(metric), metric, "Use AnnMetricCatalog.TryValidate.");

        _metric = metric;
        _parameters = parameters;
    }

    public AnnMetric Metric => _metric;
    public AnnIvfParameters Parameters => _parameters;
    public int PostingCount => _postings.Count;
    public int ListCount => _lists.Count;

    public void Clear()
    {
        _postings.Clear();
        _live.Clear();
        _lists.Clear();
    }

    /// <summary>
    /// Replaces all content. An empty input clears the index and leaves it with no lists, after
    /// which TryInsert fails. A length mismatch anywhere clears the index again, so a failed build
    /// leaves no partial state. Only the first posting is checked for zero length; every other
    /// posting must match it.
    /// </summary>
    public Result TryBuild(IReadOnlyList<AnnExactCandidate> postings)
    {
        ArgumentNullException.ThrowIfNull(postings);
        Clear();
        if (postings.Count == 0)
            return Result.Success();

        var dimensions = postings[0].Dimensions;
        if (dimensions == 0)
            return Result.Error(AnnErrors.Dimension("IVF embedding length must be ≥ 1."));

        foreach (var posting in postings)
        {
            if (posting.Dimensions != dimensions)
            {
                Clear();
                return Result.Error(AnnErrors.Dimension($"IVF posting {posting.Id} length {posting.Dimensions} ≠ {dimensions}."));
            }
            _postings.Add(posting);
            _live.Add(true);
        }

        TrainLists(dimensions);
        return Result.Success();
    }

    public Result TryInsert(ulong id, float[] dense)
    {
        ArgumentNullException.ThrowIfNull(dense);
        // Clones the array so that later changes by the caller do not alter the stored embedding.
        return TryInsert(new AnnExactCandidate(id, (float[])dense.Clone()));
    }

    public Result TryInsert(AnnExactCandidate posting)
    {
        // No lists means the index was never built, was built from nothing, or was cleared, so the
        // posting has no list to join.
        if (_lists.Count == 0)
            return Result.Error(AnnErrors.Argument("IVF is empty. Hint: TryBuild before TryInsert."));
        if (posting.Dimensions != _lists[0].Centroid.Length)
            return Result.Error(AnnErrors.Dimension($"IVF insert length {posting.Dimensions} ≠ {_lists[0].Centroid.Length}."));

        // Reusing an id, whether live or removed, overwrites the first slot with that id, revives
        // it and files it under the list that now scores best for the new embedding.
        var existing = IndexOf(posting.Id);
        if (existing >= 0)
        {
            Unlist(existing);
            _postings[existing] = posting;
            _live[existing] = true;
            _lists[AssignList(posting.DenseSpan)].Members.Add(existing);
            return Result.Success();
        }

        var index = _postings.Count;
        _postings.Add(posting);
        _live.Add(true);
        // A new posting joins the nearest existing list; centroids stay unchanged until the next
        // TryBuild.
        _lists[AssignList(posting.DenseSpan)].Members.Add(index);
        return Result.Success();
    }

    /// <summary>
    /// Returns false for an unknown or already removed id. The slot is kept, so PostingCount still
    /// counts removed postings.
    /// </summary>
    public bool TryRemove(ulong id)
    {
        var index = IndexOf(id);
        if (index < 0 || !_live[index]) return false;
        Unlist(index);
        _live[index] = false;
        return true;
    }

    public bool TryGetPostingIndex(ulong id, out int index)
    {
        index = IndexOf(id);
        return index >= 0 && _live[index];
    }

    /// <summary>
    /// Scans every list and returns that list's own centroid array rather than a copy. Returns
    /// false with an empty array when the index is in no list, as for a removed posting.
    /// </summary>
    public bool TryGetCentroid(int postingIndex, out float[] centroid)
    {
        foreach (var list in _lists)
        {
            if (list.Members.Contains(postingIndex))
            {
                centroid = list.Centroid;
                return true;
            }
        }

        centroid = [];
        return false;
    }

    /// <summary>
    /// Linear scan over every slot, removed ones included, that returns the first match; insert,
    /// remove and lookup all pay this cost.
    /// </summary>
    private int IndexOf(ulong id)
    {
        for (var index = 0; index < _postings.Count; index++)
        {
            if (_postings[index].Id == id)
                return index;
        }

        return -1;
    }

    /// <summary>
    /// Removes the index from every list, because the list that owns a posting is not recorded.
    /// </summary>
    private void Unlist(int postingIndex)
    {
        foreach (var list in _lists)
            list.Members.Remove(postingIndex);
    }

    /// <summary>
    /// Residual embeddings x - c_list for PQ residual training.
    /// </summary>
    public Result<ImmutableArray<AnnExactCandidate>> TryBuildResidualPostings()
    {
        if (_postings.Count == 0)
            return Result.Success(ImmutableArray<AnnExactCandidate>.Empty);

        // Inverts list membership into a map from posting index to list index. A value of -1 marks
        // a posting that is in no list, and for a live posting this is reported as an internal
        // error.
        var assignment = new int[_postings.Count];
        Array.Fill(assignment, -1);
        for (var listIndex = 0; listIndex < _lists.Count; listIndex++)
        {
            foreach (var member in _lists[listIndex].Members)
                assignment[member] = listIndex;
        }

        var builder = ImmutableArray.CreateBuilder<AnnExactCandidate>(_postings.Count);
        for (var i = 0; i < _postings.Count; i++)
        {
            if (!_live[i]) continue;
            var listIndex = assignment[i];
            if (listIndex < 0)
                return Result.Error<ImmutableArray<AnnExactCandidate>>(AnnErrors.Internal($"IVF posting {_postings[i].Id} missing list assignment."));

            var vector = _postings[i].DenseSpan;
            var centroid = _lists[listIndex].Centroid;
            // Example: vector [3, 1] in a list with centroid [2, 2] gives residual [1, -1], and
            // the output keeps the posting's id.
            var residual = new float[vector.Length];
            for (var d = 0; d < vector.Length; d++)
                residual[d] = vector[d] - centroid[d];

            builder.Add(new AnnExactCandidate(_postings[i].Id, residual));
        }

        return Result.Success(builder.ToImmutable());
    }

    public Result<ImmutableArray<AnnExactHit>> TrySearch(
        ReadOnlySpan<float> query,
        int k,
        AnnProductQuantizer? pq = null,
        bool residualPq = false,
        IReadOnlySet<ulong>? allowIds = null)
    {
        // The checks run in this order. An empty index returns no hits before the query length is
        // compared, and that length is compared against slot 0 even if that posting was removed.
        if (k < 1)
            return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Argument("k must be ≥ 1. Hint: pass the desired neighbor count."));
        if (query.Length == 0)
            return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Dimension("Query embedding length must be ≥ 1."));
        if (_postings.Count == 0)
            return Result.Success(ImmutableArray<AnnExactHit>.Empty);
        if (query.Length != _postings[0].Dimensions)
            return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Dimension($"Query length {query.Length} ≠ index dimensions {_postings[0].Dimensions}."));
        if (residualPq && pq is null)
            return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Argument("residualPq requires a product quantizer. Hint: pass AnnProductQuantizer."));

        return Result.Success(SearchCore(query, k, pq, residualPq, allowIds));
    }

    /// <summary>
    /// Counts 8 bytes per posting slot, removed slots included, plus the posting's floats unless it
    /// is a slab window, then each centroid's floats and 4 bytes per list member. Example: 100
    /// unwindowed 4-dimension postings in 10 lists give 100×24 + 10×16 + 100×4 = 2960.
    /// </summary>
    public long EstimateMemoryBytes()
    {
        long total = 0;
        foreach (var posting in _postings)
        {
            total += 8;
            if (!posting.IsSlabWindow)
                total += (long)posting.Dimensions * sizeof(float);
        }

        foreach (var list in _lists)
        {
            total += list.Centroid.Length * sizeof(float);
            total += list.Members.Count * sizeof(int);
        }

        return total;
    }

    private ImmutableArray<AnnExactHit> SearchCore(
        ReadOnlySpan<float> query,
        int k,
        AnnProductQuantizer? pq,
        bool residualPq,
        IReadOnlySet<ulong>? allowIds)
    {
        // Centroids are sorted by descending score, with the lower list index first on ties, and
        // only the first probe lists are scanned; for example, Nprobe 4 with 3 trained lists
        // probes all 3.
        var probe = Math.Min(_parameters.Nprobe, _lists.Count);
        var order = new List<(int ListIndex, float Score)>(_lists.Count);
        for (var i = 0; i < _lists.Count; i++)
            order.Add((i, Score(_metric, query, _lists[i].Centroid)));

        order.Sort((left, right) =>
        {
            var byScore = right.Score.CompareTo(left.Score);
            return byScore != 0 ? byScore : left.ListIndex.CompareTo(right.ListIndex);
        });

        var dimensions = _postings[0].Dimensions;
        var scored = new List<(ulong Id, float Score)>();
        // Scratch buffers are allocated once per search and reused for every member; fullRecon
        // exists only for the residual path.
        var reconBuffer = pq is null ? null : new float[dimensions];
        var fullRecon = pq is not null && residualPq ? new float[dimensions] : null;

        for (var p = 0; p < probe; p++)
        {
            var listIndex = order[p].ListIndex;
            var centroid = _lists[listIndex].Centroid;
            foreach (var member in _lists[listIndex].Members)
            {
                // allowIds filters by id after the lists are chosen, so a narrow filter can return
                // fewer than k hits even when allowed ids sit in unprobed lists.
                if ((uint)member >= (uint)_postings.Count || !_live[member]) continue;

                var candidate = _postings[member];
                if (allowIds is not null && !allowIds.Contains(candidate.Id))
                    continue;

                // reconBuffer is null when pq is null; ScoreMember reads recon only on the
                // quantizer paths, which require pq.
                var score = ScoreMember(query, member, candidate.DenseSpan, centroid, pq, residualPq, reconBuffer!, fullRecon);
                scored.Add((candidate.Id, score));
            }
        }

        return SelectTopK(scored, k);
    }

    private float ScoreMember(
        ReadOnlySpan<float> query,
        int member,
        ReadOnlySpan<float> embedding,
        float[] centroid,
        AnnProductQuantizer? pq,
        bool residualPq,
        float[] recon,
        float[]? fullRecon)
    {
        // Quantizer codes are looked up by posting index. A member without a code falls back to
        // exact scoring against its stored embedding. The residual path passes the centroid of the
        // list being probed.
        if (pq is not null && pq.HasCode(member) && residualPq)
            return pq.ScoreResidualCoded(query, centroid, member, recon, fullRecon!);

        if (pq is not null && pq.HasCode(member))
            return pq.ScoreCoded(query, member, recon);

        return Score(_metric, query, embedding);
    }

    /// <summary>
    /// Sorts in place by descending score, then by ascending id, so equal scores come out in a
    /// repeatable order. Returns at most k hits, and fewer when fewer members were scored.
    /// </summary>
    private static ImmutableArray<AnnExactHit> SelectTopK(List<(ulong Id, float Score)> scored, int k)
    {
        scored.Sort((left, right) =>
        {
            var byScore = right.Score.CompareTo(left.Score);
            return byScore != 0 ? byScore : left.Id.CompareTo(right.Id);
        });

        var take = Math.Min(k, scored.Count);
        var results = ImmutableArray.CreateBuilder<AnnExactHit>(take);
        for (var i = 0; i < take; i++)
        {
            var (id, score) = scored[i];
            results.Add(new AnnExactHit(id, score));
        }

        return results.ToImmutable();
    }

    private void TrainLists(int dimensions)
    {
        // Makes at most one list per posting and seeds them from evenly spaced postings; for
        // example, 10 postings and 4 lists seed from indices 0, 2, 5 and 7.
        var nlist = Math.Min(_parameters.Nlist, _postings.Count);
        for (var l = 0; l < nlist; l++)
        {
            var seed = l * _postings.Count / nlist;
            _lists.Add(new ListState(_postings[seed].CopyDense()));
        }

        for (var iter = 0; iter < TrainIterations; iter++)
        {
            // Each round rebuilds membership from scratch against the previous round's centroids.
            foreach (var list in _lists)
                list.Members.Clear();

            for (var i = 0; i < _postings.Count; i++)
            {
                var listIndex = AssignList(_postings[i].DenseSpan);
                _lists[listIndex].Members.Add(i);
            }

            foreach (var list in _lists)
            {
                // A list that attracted no postings keeps its old centroid, which avoids dividing
                // by zero, so a list can stay empty after training.
                if (list.Members.Count == 0) continue;

                // The centroid is zeroed first so that it holds only this round's sum before that
                // sum is scaled by the reciprocal of the member count.
                Array.Clear(list.Centroid);
                foreach (var member in list.Members)
                {
                    var vector = _postings[member].DenseSpan;
                    for (var d = 0; d < dimensions; d++)
                        list.Centroid[d] += vector[d];
                }

                var mean = 1f / list.Members.Count;
                for (var d = 0; d < dimensions; d++)
                    list.Centroid[d] *= mean;
            }
        }
    }

    /// <summary>
    /// Returns the highest-scoring list, and ties keep the earliest list. Returns 0 when no score
    /// exceeds negative infinity, for example when every score is NaN.
    /// </summary>
    private int AssignList(ReadOnlySpan<float> embedding)
    {
        var bestIndex = 0;
        var bestScore = float.NegativeInfinity;
        for (var l = 0; l < _lists.Count; l++)
        {
            var score = Score(_metric, embedding, _lists[l].Centroid);
            if (score > bestScore || (score.Equals(bestScore) && l < bestIndex))
            {
                bestScore = score;
                bestIndex = l;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// Turns a failed AnnDistance result into an InvalidOperationException that carries the error's
    /// message.
    /// </summary>
    private static float Score(AnnMetric metric, ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        var result = AnnDistance.TryScore(metric, a, b);
        if (!result.IsSuccess(out var score, out var error))
            throw new InvalidOperationException(error!.Message);
        return score;
    }

    /// <summary>
    /// Centroid is overwritten in place during training. Members holds indices into _postings, and
    /// an index sits in at most one list because every add is preceded by Unlist or a full clear.
    /// </summary>
    private sealed class ListState
    {
        internal ListState(float[] centroid) => Centroid = centroid;
        internal float[] Centroid { get; }
        internal List<int> Members { get; } = [];
    }
}
