/*
 * Compresses dense vectors by product quantization. TryBuild copies the postings, splits every
 * vector into Subspaces equal slices and trains one codebook per slice with a fixed number of
 * k-means rounds. It then stores each posting as one byte per slice, naming the nearest centroid.
 * The scoring methods rebuild an approximate vector from those bytes and score it with the
 * configured metric. Until TryBuild succeeds on a non-empty list, TryEncodeAt returns an error,
 * and Clear returns the instance to that untrained state.
 */
using System.Numerics;
using Robotico.Result;

namespace Lorrovex.Ann;

public sealed class AnnProductQuantizer
{
    /// <summary>
    /// Number of assign-then-update rounds per subspace; there is no convergence test, so training
    /// always runs this many.
    /// </summary>
    private const int TrainIterations = 10;

    /// <summary>
    /// Cloned copies of the inputs, so later changes to the caller's arrays do not affect training.
    /// </summary>
    private readonly List<AnnExactCandidate> _postings = [];
    private readonly AnnMetric _metric;
    private readonly AnnPqParameters _parameters;
    private int _dimensions;
    private int _subDim;
    private int _codebookSize;
    /// <summary>
    /// Flat layout ordered by subspace, then centroid, then subDim floats; with 16 centroids of 8
    /// floats, centroid 3 of subspace 2 starts at (2*16+3)*8 = 280.
    /// </summary>
    private float[] _codebooks = [];
    /// <summary>
    /// Subspaces bytes per posting; posting i occupies positions i*Subspaces up to
    /// (i+1)*Subspaces-1.
    /// </summary>
    private byte[] _codes = [];

    public AnnProductQuantizer(AnnMetric metric, AnnPqParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        if (AnnMetricCatalog.TryValidate(metric).IsError(out _))
        {
            throw new ArgumentOutOfRangeException(nameof(metric), metric, "Use AnnMetricCatalog.TryValidate.");
        }

        _metric = metric;
        _parameters = parameters;
    }

    public AnnMetric Metric => _metric;

    public AnnPqParameters Parameters => _parameters;

    public int PostingCount => _postings.Count;

    public int CodebookSize => _codebookSize;

    public int Dimensions => _dimensions;

    public void Clear()
    {
        _postings.Clear();
        _dimensions = 0;
        _subDim = 0;
        _codebookSize = 0;
        _codebooks = [];
        _codes = [];
    }

    public Result TryBuild(IReadOnlyList<AnnExactCandidate> postings)
    {
        ArgumentNullException.ThrowIfNull(postings);
        // Clearing first means a failed build leaves nothing trained, and an empty list succeeds
        // with an untrained quantizer.
        Clear();
        if (postings.Count == 0)
        {
            return Result.Success();
        }

        // The first posting fixes the dimension, and the loop below rejects any posting of another
        // length.
        _dimensions = postings[0].Dense.Length;
        if (_dimensions == 0)
        {
            return Result.Error(AnnErrors.Dimension("PQ embedding length must be ≥ 1."));
        }

        // For example, 128 dimensions with 8 subspaces gives slices of 16, while 100 dimensions
        // with 8 subspaces is rejected.
        if (_dimensions % _parameters.Subspaces != 0)
        {
            return Result.Error(
                AnnErrors.Parameters($"PQ dimensions {_dimensions} must be divisible by Subspaces {_parameters.Subspaces}."));
        }

        _subDim = _dimensions / _parameters.Subspaces;
        foreach (var candidate in postings)
        {
            if (candidate.Dense.Length != _dimensions)
            {
                var mismatch = AnnErrors.Dimension($"PQ posting {candidate.Id} length {candidate.Dense.Length} ≠ {_dimensions}.");
                // Drops the postings already copied, so a partly built list is not kept.
                Clear();
                return Result.Error(mismatch);
            }

            _postings.Add(new AnnExactCandidate(candidate.Id, (float[])candidate.Dense.Clone()));
        }

        // Capped at the posting count so every centroid can be seeded from its own posting; 10
        // postings with a configured size of 256 give 10 centroids.
        _codebookSize = Math.Min(_parameters.CodebookSize, _postings.Count);
        _codebooks = new float[_parameters.Subspaces * _codebookSize * _subDim];
        _codes = new byte[_postings.Count * _parameters.Subspaces];

        // Every codebook must be trained before encoding, because each code reads one codebook per
        // subspace.
        for (var subspace = 0; subspace < _parameters.Subspaces; subspace++)
        {
            TrainSubspace(subspace);
        }

        for (var i = 0; i < _postings.Count; i++)
        {
            EncodePosting(i);
        }

        return Result.Success();
    }

    /// <summary>
    /// Checks only that the code slot lies inside the array; the long arithmetic keeps the product
    /// from overflowing int.
    /// </summary>
    public bool HasCode(int postingIndex)
        => _subDim > 0 && postingIndex >= 0 && (postingIndex + 1L) * _parameters.Subspaces <= _codes.Length;

    public Result TryEncodeAt(int postingIndex, ReadOnlySpan<float> dense)
    {
        if (_codebookSize == 0 || _subDim == 0)
        {
            return Result.Error(AnnErrors.Argument("PQ is not trained. Hint: TryBuild first."));
        }

        if (dense.Length != _dimensions)
        {
            return Result.Error(AnnErrors.Dimension($"PQ encode length {dense.Length} ≠ {_dimensions}."));
        }

        // Grows the code array so indexes past the built postings can be encoded; Array.Resize
        // fills the new slots with zeros.
        EnsureCodeCapacity(postingIndex + 1);
        EncodeSpan(postingIndex, dense);
        return Result.Success();
    }

    /// <summary>
    /// Counts only the codebooks and codes, not the cloned postings.
    /// </summary>
    public long EstimateMemoryBytes() => _codebooks.Length * (long)sizeof(float) + _codes.Length;

    /// <summary>
    /// Scores the query against the rebuilt vector; reconScratch must hold at least Dimensions
    /// floats.
    /// </summary>
    internal float ScoreCoded(ReadOnlySpan<float> query, int postingIndex, Span<float> reconScratch)
    {
        Reconstruct(postingIndex, reconScratch);
        return Score(_metric, query, reconScratch);
    }

    internal float ScoreResidualCoded(
        ReadOnlySpan<float> query,
        ReadOnlySpan<float> centroid,
        int postingIndex,
        Span<float> residualScratch,
        Span<float> fullScratch)
    {
        // The codes are decoded as offsets from centroid, and the centroid is added back element
        // by element before scoring.
        Reconstruct(postingIndex, residualScratch);
        for (var i = 0; i < fullScratch.Length; i++)
        {
            fullScratch[i] = centroid[i] + residualScratch[i];
        }

        return Score(_metric, query, fullScratch);
    }

    /// <summary>
    /// Converts a failed distance Result into an InvalidOperationException, so scoring returns a
    /// plain float.
    /// </summary>
    private static float Score(AnnMetric metric, ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        var scored = AnnDistance.TryScore(metric, a, b);
        return scored.IsSuccess(out var value, out var error)
            ? value
            : throw new InvalidOperationException(error!.Message);
    }

    private void TrainSubspace(int subspace)
    {
        var ks = _codebookSize;
        for (var k = 0; k < ks; k++)
        {
            // Seeds centroids from evenly spaced postings; with 10 postings and 4 centroids,
            // k*10/4 picks postings 0, 2, 5 and 7.
            var pick = k * _postings.Count / ks;
            CopySubvector(_postings[pick].Dense, subspace, CodebookCentroid(subspace, k));
        }

        // One array is reused across rounds; each round overwrites every entry.
        var assignment = new int[_postings.Count];
        for (var iter = 0; iter < TrainIterations; iter++)
        {
            AssignSubspace(subspace, assignment, ks);
            UpdateCentroids(subspace, assignment, ks);
        }
    }

    private void AssignSubspace(int subspace, int[] assignment, int ks)
    {
        for (var i = 0; i < _postings.Count; i++)
        {
            var bestK = 0;
            var bestD = float.PositiveInfinity;
            var sub = Subvector(_postings[i].Dense, subspace);
            for (var k = 0; k < ks; k++)
            {
                var d = L2Squared(sub, CodebookCentroid(subspace, k));
                // Nearest by squared L2 whatever the metric; on ties the lower centroid index is
                // kept.
                if (d < bestD || (d.Equals(bestD) && k < bestK))
                {
                    bestD = d;
                    bestK = k;
                }
            }

            assignment[i] = bestK;
        }
    }

    private void UpdateCentroids(int subspace, int[] assignment, int ks)
    {
        var sums = new float[ks * _subDim];
        var counts = new int[ks];
        for (var i = 0; i < _postings.Count; i++)
        {
            var k = assignment[i];
            counts[k]++;
            var sub = Subvector(_postings[i].Dense, subspace);
            var offset = k * _subDim;
            for (var j = 0; j < _subDim; j++)
            {
                sums[offset + j] += sub[j];
            }
        }

        for (var k = 0; k < ks; k++)
        {
            // An empty cluster keeps its previous centroid, which also avoids dividing by zero.
            if (counts[k] == 0)
            {
                continue;
            }

            var centroid = CodebookCentroid(subspace, k);
            var inv = 1f / counts[k];
            var offset = k * _subDim;
            for (var j = 0; j < _subDim; j++)
            {
                centroid[j] = sums[offset + j] * inv;
            }
        }
    }

    private void EncodePosting(int postingIndex) => EncodeSpan(postingIndex, _postings[postingIndex].Dense);

    /// <summary>
    /// The caller must pass Dimensions floats and have code capacity for postingIndex.
    /// </summary>
    internal void EncodeSpan(int postingIndex, ReadOnlySpan<float> dense)
    {
        for (var subspace = 0; subspace < _parameters.Subspaces; subspace++)
        {
            var bestK = 0;
            var bestD = float.PositiveInfinity;
            var sub = dense.Slice(subspace * _subDim, _subDim);
            for (var k = 0; k < _codebookSize; k++)
            {
                var d = L2Squared(sub, CodebookCentroid(subspace, k));
                if (d < bestD || (d.Equals(bestD) && k < bestK))
                {
                    bestD = d;
                    bestK = k;
                }
            }

            // The centroid index is stored as a single byte per subspace.
            _codes[postingIndex * _parameters.Subspaces + subspace] = (byte)bestK;
        }
    }

    internal void EnsureCodeCapacity(int postingCount)
    {
        // Counted in bytes, one per subspace per posting.
        var required = postingCount * _parameters.Subspaces;
        if (required <= _codes.Length)
        {
            return;
        }

        Array.Resize(ref _codes, required);
    }

    /// <summary>
    /// Writes the chosen centroid of each subspace into its slice, so destination needs at least
    /// Dimensions floats.
    /// </summary>
    private void Reconstruct(int postingIndex, Span<float> destination)
    {
        for (var subspace = 0; subspace < _parameters.Subspaces; subspace++)
        {
            var k = _codes[postingIndex * _parameters.Subspaces + subspace];
            CodebookCentroid(subspace, k).CopyTo(destination.Slice(subspace * _subDim, _subDim));
        }
    }

    private Span<float> CodebookCentroid(int subspace, int centroid)
        => _codebooks.AsSpan((subspace * _codebookSize + centroid) * _subDim, _subDim);

    private ReadOnlySpan<float> Subvector(float[] embedding, int subspace)
        => embedding.AsSpan(subspace * _subDim, _subDim);

    private static void CopySubvector(float[] embedding, int subspace, Span<float> destination)
    {
        // The width comes from destination, which equals the slice width when the destination is a
        // codebook centroid.
        var width = destination.Length;
        embedding.AsSpan(subspace * width, width).CopyTo(destination);
    }

    /// <summary>
    /// Loops over a's length, so b must be at least as long.
    /// </summary>
    private static float L2Squared(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        var acc = 0f;
        for (var i = 0; i < a.Length; i++)
        {
            var d = a[i] - b[i];
            acc += d * d;
        }

        return acc;
    }
}
