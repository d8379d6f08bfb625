/*
 * Holds the state that the other index code shares. This includes the node list, whose positions
 * are the graph's edge targets, and the common vector length (0 until the first build or insert
 * sets it). It also tracks the entry point (-1 when there is none) and whether vectors are held in
 * memory. It turns metric scores into distances and estimates memory use.
 */
using Robotico.Result;

namespace Lorrovex.Ann;

public sealed partial class AnnDiskAnnIndex
{
    /// <summary>
    /// One scratch array per thread is shared by all index instances.
    /// </summary>
    private static readonly ThreadLocal<float[]> EmbeddingScratch = new();

    private readonly AnnMetric _metric;
    private readonly AnnDiskAnnParameters _parameters;
    private readonly List<Node> _nodes = new();
    private int _dimensions;
    private int _entryPoint = -1;
    private bool _vectorsResident = true;

    public AnnDiskAnnIndex(AnnMetric metric, AnnDiskAnnParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        if (AnnMetricCatalog.TryValidate(metric).IsError(out _))
            throw new ArgumentOutOfRangeException(nameof(metric), metric, "Use AnnMetricCatalog.TryValidate.");
        _metric = metric;
        _parameters = parameters;
    }

    public AnnMetric Metric => _metric;

    public AnnDiskAnnParameters Parameters => _parameters;

    public int Count => _nodes.Count;

    public bool VectorsResident => _vectorsResident;

    public int Dimensions => _dimensions;

    public void Clear()
    {
        _nodes.Clear();
        _entryPoint = -1;
        // Resetting the width lets the next build or insert define it.
        _dimensions = 0;
        _vectorsResident = true;
    }

    /// <summary>Drops resident vectors; later searches need an <see cref="IAnnEmbeddingSource"/>.</summary>
    public void DropVectors()
    {
        foreach (var node in _nodes)
            node.Embedding = null;
        _vectorsResident = false;
    }

    public long EstimateMemoryBytes() => EstimateGraphBytes() + EstimateVectorBytes();

    public long EstimateGraphBytes()
    {
        long total = 0;
        foreach (var node in _nodes)
            total += 8 + node.Neighbors.Count * 4;
        return total;
    }

    public long EstimateVectorBytes()
    {
        if (!_vectorsResident || _dimensions == 0) return 0;
        // For example, 1,000 nodes × 128 dims × 4 bytes is 512,000 bytes.
        return (long)_nodes.Count * _dimensions * 4L;
    }

    /// <summary>
    /// The score is negated so that smaller means closer. A scoring failure gives +∞, which ranks
    /// the node last.
    /// </summary>
    private float Distance(ReadOnlySpan<float> query, ReadOnlySpan<float> other)
        => AnnDistance.TryScore(_metric, query, other).IsSuccess(out var score, out _) ? -score : float.PositiveInfinity;

    private int IndexOf(ulong id)
    {
        for (var i = 0; i < _nodes.Count; i++)
            if (_nodes[i].Id == id) return i;
        return -1;
    }

    /// <summary>
    /// Gives the lowest-index node not marked deleted, or -1 when every node is deleted.
    /// </summary>
    private int FirstLiveIndex()
    {
        for (var i = 0; i < _nodes.Count; i++)
            if (!_nodes[i].IsDeleted) return i;
        return -1;
    }
}
