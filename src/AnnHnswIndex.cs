/*
 * Builds and searches a layered neighbor graph over float rows held in an owned array, a host
 * array, or a native mapped block. A bulk build sorts postings by id and inserts a seed one node
 * at a time. It then adds the rest in waves: parallel searches against the graph as it stood, a
 * sequential append of outgoing edges, and parallel reverse linking under striped locks. Readers
 * treat only slots below the published count as live. After a build or import, level-0 edges and
 * row offsets are flattened for queries, which rent per-thread scratch, may score int8 codes
 * first, and then rescore exactly.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading;
using Robotico.Result;
using Robotico.Result.Errors;

namespace Lorrovex.Ann;

/// <summary>
/// Hierarchical navigable small-world approximate nearest-neighbor index.
/// </summary>
public sealed partial class AnnHnswIndex
{
    private readonly AnnMetric _metric;
    private readonly AnnHnswParameters _parameters;
    /// <summary>
    /// Node slots in append order; only the first _nodeCount are used. Growth swaps in a larger
    /// array with Volatile.Write, so a search that already loaded the old array keeps reading it.
    /// </summary>
    private Node[] _nodes = [];
    /// <summary>
    /// Maps each external id to its slot. Count reads this map, and FindAliveNodeIndex drops
    /// entries whose slot is dead or now holds another id.
    /// </summary>
    private readonly Dictionary<ulong, int> _idToIndex = [];
    /// <summary>
    /// Scratch for single-threaded work: sequential seed inserts, TryInsert and the overloads that
    /// take no scratch argument.
    /// </summary>
    private readonly SearchScratch _scratch = new();
    /// <summary>
    /// Pool of query scratch objects, refilled by PrepareQueryScratches. The thread-local slot
    /// below caches one per thread, so most rentals skip the bag.
    /// </summary>
    private readonly ConcurrentBag<SearchScratch> _queryScratches = [];
    private readonly ThreadLocal<SearchScratch?> _queryScratchSlot = new(() => null);
    /// <summary>
    /// Serializes node appends in PublishOutgoing, unless a single publisher is active, and the
    /// entry-point raise in AttachPublishedReverse.
    /// </summary>
    private readonly Lock _publish = new();
    /// <summary>
    /// Locks guarding neighbor edge lists during reverse linking. A slot maps to a stripe by index
    /// modulo the stripe count, so unrelated slots can share one.
    /// </summary>
    private readonly Lock[] _neighborStripes = CreateNeighborStripes();
    /// <summary>
    /// Below this posting count nodes are prepared sequentially. It is also the default seed size,
    /// the minimum stripe count and the minimum neighbor-snapshot length.
    /// </summary>
    internal const int ParallelBuildFloor = 64;
    /// <summary>
    /// Seed size used instead when M is at least 32 and EfConstruction at least 400.
    /// </summary>
    internal const int QualitySequentialFloor = 16_384;
    /// <summary>
    /// Quantization applies only to cosine rows with at least this many dimensions and an
    /// array-backed store.
    /// </summary>
    internal const int QuantizedBuildMinDimensions = 128;
    internal const int QuantizedQueryMinDimensions = 128;
    /// <summary>
    /// IVF settings: at most 1024 lists and 8 probed lists. Training needs a seed of at least 1024
    /// rows and runs 8 k-means rounds.
    /// </summary>
    internal const int IvfNlist = 1024;
    internal const int IvfNprobe = 8;
    internal const int IvfMinSeed = IvfNlist;
    internal const int IvfTrainIters = 8;
    internal const int HybridKeepClosestDiv = 4;
    /// <summary>
    /// Slots whose level is at least 2 get a level-0 reverse capacity of M times 8 instead of 2M;
    /// see ReverseCapacity.
    /// </summary>
    internal const int HubMinLevel = 2;
    internal const int HubLevel0ReverseMul = 8;
    /// <summary>
    /// Upper bound for sampled and imported levels; LevelSelected holds one list per level up to
    /// it.
    /// </summary>
    private const int MaxGraphLevel = 16;
    private int _nodeCount;
    private float[] _embeddings = [];
    /// <summary>
    /// Nonzero when rows come from native memory; then _embeddings is empty and rows are read
    /// through MappedRow.
    /// </summary>
    private nint _mappedBase;
    private int _mappedFloatCount;
    /// <summary>
    /// Int8 codes laid out at the same offsets as the float rows, so a node's code starts at its
    /// EmbeddingOffset.
    /// </summary>
    private sbyte[] _quantized = [];
    /// <summary>
    /// Number of slots covered by codes; while it is zero, queries score in float.
    /// </summary>
    private int _quantCount;
    /// <summary>
    /// Slot where every search starts at the top level; -1 means no node has been published.
    /// </summary>
    private int _entryPoint = -1;
    private int _embeddingStride;
    private int _maxLevel;
    /// <summary>
    /// IVF state built from the seed: list count, centroid rows spaced by stride, and slot indices
    /// per list. A list count of zero turns candidate injection off.
    /// </summary>
    private int _ivfNlist;
    private float[] _ivfCentroids = [];
    private List<int>[] _ivfLists = [];
    /// <summary>
    /// Flattened level-0 edges: node i's neighbors are _queryL0 from _queryL0Off[i] up to
    /// _queryL0Off[i + 1]. Empty arrays make searches read edges from the nodes instead.
    /// </summary>
    private int[] _queryL0Off = [];
    private int[] _queryL0 = [];
    /// <summary>
    /// Per-slot row offsets and quantization scales copied out of the nodes for the SQ8 scoring
    /// path.
    /// </summary>
    private int[] _queryOff = [];
    private float[] _queryScale = [];
    private int _dimensions;
    /// <summary>
    /// Slots below this count are visible to IsAlive. It advances only after a node's outgoing
    /// edges are written.
    /// </summary>
    private int _publishedCount;
    /// <summary>
    /// True once a host array or mapped block is attached; Clear keeps the binding and its stride.
    /// </summary>
    private bool _externalEmbeddings;
    /// <summary>
    /// Set during a bulk build so PublishOutgoing skips the publish lock; only one thread appends
    /// at a time there.
    /// </summary>
    private bool _singlePublisher;
    /// <summary>
    /// Set while the sequential seed runs, so reverse appends skip the stripe locks.
    /// </summary>
    private bool _exclusiveReverse;

    /// <summary>
    /// Rejects a null parameter object and any metric the catalog does not accept. The index starts
    /// empty with no dimension fixed.
    /// </summary>
    public AnnHnswIndex(AnnMetric metric, AnnHnswParameters parameters)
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
    public AnnHnswParameters Parameters => _parameters;
    public int Count => _idToIndex.Count;

    /// <summary>
    /// Resets the graph, id map, codes, IVF lists, flattened arrays and pooled query scratch. The
    /// node array keeps its length with used slots zeroed, and an attached store stays bound with
    /// its stride.
    /// </summary>
    public void Clear()
    {
        if (_nodeCount > 0)
        {
            Array.Clear(_nodes, 0, _nodeCount);
        }

        _nodeCount = 0;
        _idToIndex.Clear();
        _entryPoint = -1;
        _maxLevel = 0;
        _quantCount = 0;
        _publishedCount = 0;
        _quantized = [];
        _ivfCentroids = [];
        _ivfLists = [];
        _ivfNlist = 0;
        _singlePublisher = false;
        _exclusiveReverse = false;
        _queryScratches.Clear();
        InvalidateQueryCsr();
        if (!_externalEmbeddings)
        {
            _dimensions = 0;
            _embeddingStride = 0;
            _embeddings = [];
        }
    }

    public bool UsesExternalEmbeddings => _externalEmbeddings;

    public bool UsesMappedEmbeddings => _mappedBase != 0;

    /// <summary>
    /// Binds a permanent host float slab. The HNSW index does not copy or resize the slab.
    /// </summary>
    public void AttachExternalEmbeddings(float[] slab, int stride)
    {
        // Fixes both dimension and stride to the given stride and drops any mapped binding.
        // Offsets passed later must index into this array.
        ArgumentNullException.ThrowIfNull(slab);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stride);
        _externalEmbeddings = true;
        ClearMappedEmbeddings();
        Volatile.Write(ref _embeddings, slab);
        _embeddingStride = stride;
        _dimensions = stride;
    }

    /// <summary>
    /// Binds a read-only native float slab as the embedding store.
    /// The slab must stay mapped for the lifetime of every query that uses this index.
    /// </summary>
    public void AttachMappedEmbeddings(nint floats, int floatCount, int stride)
    {
        // Clearing _embeddings routes every row read through the pointer. ShouldPrepareQuant and
        // ShouldPrepareQueryQuant both require no mapped base, so a mapped store is scored in
        // float.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stride);
        ArgumentOutOfRangeException.ThrowIfNegative(floatCount);
        if (floats == 0)
        {
            throw new ArgumentNullException(nameof(floats));
        }

        _externalEmbeddings = true;
        _mappedBase = floats;
        _mappedFloatCount = floatCount;
        Volatile.Write(ref _embeddings, []);
        _embeddingStride = stride;
        _dimensions = stride;
    }

    public void ReplaceExternalEmbeddings(float[] slab)
    {
        // Swaps in a new host array and drops any mapped binding. Stride and existing node offsets
        // are kept and are not rechecked against the new array.
        ArgumentNullException.ThrowIfNull(slab);
        if (!_externalEmbeddings)
        {
            throw new InvalidOperationException("HNSW does not own an external embedding slab.");
        }

        ClearMappedEmbeddings();
        Volatile.Write(ref _embeddings, slab);
    }

    private void ClearMappedEmbeddings()
    {
        _mappedBase = 0;
        _mappedFloatCount = 0;
    }

    public Result TryInsertAtOffset(ulong id, int embeddingOffset)
    {
        // Only valid with an attached store, because the node keeps the caller's offset instead of
        // a copied row.
        if (!_externalEmbeddings)
        {
            return Result.Error(AnnErrors.Argument("TryInsertAtOffset requires AttachExternalEmbeddings. Hint: intern vectors in the host slab."));
        }

        // The offset must leave room for a full row. Example: stride 4 and a 12-float slab accept
        // offsets 0 through 8; offset 9 fails because 9 + 4 > 12.
        int embeddingCount = _mappedBase != 0 ? _mappedFloatCount : _embeddings.Length;
        if (embeddingOffset < 0 || embeddingOffset + _embeddingStride > embeddingCount)
        {
            return Result.Error(AnnErrors.Dimension($"External embedding offset {embeddingOffset} is outside the attached slab."));
        }

        // Removing any node with the same id first makes the call an upsert; the old slot stays
        // behind as a deleted entry.
        TryRemove(id);
        return InsertPrepared(CreateNode(id, embeddingOffset));
    }

    public long EstimateMemoryBytes()
    {
        // Counts the owned float array at 4 bytes per float, then 8 bytes per live slot plus 4 per
        // stored edge. Attached stores count as zero. Math.Min keeps the loop inside the array
        // that was read.
        long total = _externalEmbeddings ? 0L : (long)Volatile.Read(ref _embeddings).Length * sizeof(float);
        Node[] nodes = Volatile.Read(ref _nodes);
        int count = Math.Min(_nodeCount, nodes.Length);
        for (int i = 0; i < count; i++)
        {
            Node node = nodes[i];
            if (node.IsDeleted)
            {
                continue;
            }

            total += 8 + node.LiveNeighborBytes();
        }

        return total;
    }

    public Result TryBuild(IReadOnlyList<AnnExactCandidate> postings) => TryBuildWithProgress(postings, null);

    public Result TryInsert(ulong id, float[] dense)
    {
        // Rejects empty rows, rows of the wrong length once a dimension is fixed, and
        // attached-store mode. The row is copied into the owned array and normalized for cosine
        // before linking.
        ArgumentNullException.ThrowIfNull(dense);
        if (dense.Length == 0)
        {
            return Result.Error(AnnErrors.Dimension("HNSW embedding length must be ≥ 1."));
        }

        if (_dimensions > 0 && dense.Length != _dimensions)
        {
            return Result.Error(AnnErrors.Dimension($"HNSW embedding length {dense.Length} != index dimensions {_dimensions}."));
        }

        if (_externalEmbeddings)
        {
            return Result.Error(AnnErrors.Argument("TryInsert cannot store vectors in an attached slab. Hint: intern the vector in the host slab and use TryInsertAtOffset."));
        }

        // Same upsert rule as TryInsertAtOffset: an existing id is removed before the new node is
        // linked.
        TryRemove(id);
        return InsertPrepared(CreateNode(id, StoreNormalized(dense)));
    }

    public bool TryRemove(ulong id) => MaintainOps.TryRemove(this, id);

    public Result TryBuildWithProgress(IReadOnlyList<AnnExactCandidate> postings, Action<long, long>? progress)
    {
        // Replaces any existing graph. An empty list reports progress (0, 0) and leaves the index
        // empty.
        ArgumentNullException.ThrowIfNull(postings);
        Clear();
        if (postings.Count == 0)
        {
            progress?.Invoke(0, 0);
            return Result.Success();
        }

        IReadOnlyList<AnnExactCandidate> ordered = OrderById(postings);
        EnsureNodeCapacity(ordered.Count);
        _idToIndex.EnsureCapacity(ordered.Count);
        // The first posting fixes the dimension. With an attached store only stride and dimension
        // are set; otherwise the owned array is reserved for all rows.
        int reserveDim = ordered[0].Dimensions;
        if (reserveDim > 0 && _externalEmbeddings)
        {
            _dimensions = reserveDim;
            _embeddingStride = reserveDim;
        }
        else if (reserveDim > 0)
        {
            EnsureEmbeddingCapacity(ordered.Count, reserveDim);
        }

        progress?.Invoke(0, ordered.Count);

        // The build runs under SustainedLowLatency. The prior GC mode and the single-publisher
        // flag are restored in finally, even when the build throws.
        _singlePublisher = true;
        GCLatencyMode priorGc = GCSettings.LatencyMode;
        try
        {
            GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
            return BuildPrepared(ordered, progress);
        }
        finally
        {
            GCSettings.LatencyMode = priorGc;
            _singlePublisher = false;
        }
    }

    private Result BuildPrepared(IReadOnlyList<AnnExactCandidate> ordered, Action<long, long>? progress)
    {
        // Steps run in this order: rows are copied and nodes created, a seed is inserted one by
        // one, and the rest go in parallel waves. Only a successful build rebuilds the id map,
        // codes, flattened edges and query scratch.
        if (!PrepareNodes(ordered).IsSuccess(out Node[] prepared, out IError error))
        {
            return Result.Error(error);
        }

        // Example: 1000 postings with M 16 give a seed of 64, leaving 936 nodes for the waves.
        // With 50 postings the seed covers all of them and no wave runs.
        int seed = Math.Min(ResolveSequentialSeed(), ordered.Count);
        Result seedSequential = SeedPrepared(prepared, seed, ordered.Count, progress);
        if (seedSequential.IsError(out var seqError))
        {
            return Result.Error(seqError);
        }

        Result result = seed == ordered.Count
            ? Result.Success()
            : BuildParallel(prepared, seed, ordered.Count, progress);
        if (result.IsSuccess())
        {
            // Seed and wave inserts do not touch _idToIndex, so the map is rebuilt here from the
            // final slots.
            PublishIdMap();
            MaybeQuantizePublished();
            PublishQueryCsr();
            PrepareQueryScratches();
        }

        return result;
    }

    private Result InsertPrepared(Node node)
    {
        MaintainOps.Insert(this, node, _scratch);
        return Result.Success();
    }

    private static IReadOnlyList<AnnExactCandidate> OrderById(IReadOnlyList<AnnExactCandidate> postings)
    {
        // Returns the input unchanged when it is already ascending by id. Otherwise it sorts a
        // copy, leaving the caller's list untouched.
        if (postings.Count < 2 || IsIdOrdered(postings))
        {
            return postings;
        }

        AnnExactCandidate[] ordered = new AnnExactCandidate[postings.Count];
        for (int i = 0; i < postings.Count; i++)
        {
            ordered[i] = postings[i];
        }

        Array.Sort(ordered, static (a, b) => a.Id.CompareTo(b.Id));
        return ordered;
    }

    private static bool IsIdOrdered(IReadOnlyList<AnnExactCandidate> postings)
    {
        // Single pass; equal neighboring ids count as ordered.
        for (int i = 1; i < postings.Count; i++)
        {
            if (postings[i].Id < postings[i - 1].Id)
            {
                return false;
            }
        }

        return true;
    }

    private Result<Node[]> PrepareNodes(IReadOnlyList<AnnExactCandidate> postings)
    {
        // The first posting's length becomes the dimension every other posting must match. A zero
        // length fails before any row is copied.
        int dim = postings[0].Dimensions;
        if (dim == 0)
        {
            return Result.Error<Node[]>(AnnErrors.Dimension("HNSW embedding length must be ≥ 1."));
        }
        if (ShouldPrepareQuant(dim))
        {
            // An external slab's offsets may lie past postings.Count rows, so the quantized slab
            // covers the whole host slab here and never grows inside the parallel loop below.
            EnsureQuantCapacity(_externalEmbeddings ? Math.Max(postings.Count, _embeddings.Length / dim + 1) : postings.Count, dim);
        }

        Node[] prepared = new Node[postings.Count];
        IError? fault = null;
        // Small inputs are prepared on the calling thread and larger ones in parallel; each index
        // writes only its own slot and row.
        if (postings.Count < ParallelBuildFloor)
        {
            return PrepareNodesSequential(postings, dim, prepared);
        }
        Parallel.For(0,
            postings.Count,
            (i, state) =>
            {
                // The first failing posting stores its error with CompareExchange, so later
                // failures cannot overwrite it. Other iterations stop once any fault is seen.
                if (Volatile.Read(ref fault) is not null)
                {
                    state.Stop();
                    return;
                }

                if (!TryCreatePrepared(postings[i], i, dim, out Node node, out IError? error))
                {
                    Interlocked.CompareExchange(ref fault, error, null);
                    state.Stop();
                    return;
                }

                prepared[i] = node;
            });

        if (fault is not null)
        {
            return Result.Error<Node[]>(fault);
        }

        // The dimension is committed only after every posting passed.
        _dimensions = dim;
        return Result.Success(prepared);
    }

    private Result<Node[]> PrepareNodesSequential(IReadOnlyList<AnnExactCandidate> postings, int dim, Node[] prepared)
    {
        // Stops at the first bad posting and returns its error; rows copied before it stay in the
        // array.
        for (int i = 0; i < postings.Count; i++)
        {
            if (!TryCreatePrepared(postings[i], i, dim, out Node node, out IError? error))
            {
                return Result.Error<Node[]>(error!);
            }

            prepared[i] = node;
        }

        _dimensions = dim;
        return Result.Success(prepared);
    }

    private bool TryCreatePrepared(AnnExactCandidate posting, int index, int dim, out Node node, out IError? error)
    {
        node = default;
        if (posting.Dimensions == 0)
        {
            error = AnnErrors.Dimension("HNSW embedding length must be ≥ 1.");
            return false;
        }

        if (posting.Dimensions != dim)
        {
            error = AnnErrors.Dimension($"HNSW embedding length {posting.Dimensions} != index dimensions {dim}.");
            return false;
        }

        error = null;
        // With an owned store, row i goes to offset i * dim, is copied and, for cosine, normalized
        // in place. With an attached store the posting's own StorageOffset is used, and the row is
        // neither copied nor normalized.
        int offset = _externalEmbeddings ? posting.StorageOffset : index * dim;
        if (!_externalEmbeddings)
        {
            posting.DenseSpan.CopyTo(_embeddings.AsSpan(offset, dim));
            if (_metric == AnnMetric.Cosine)
            {
                AnnDistance.NormalizeL2InPlace(_embeddings.AsSpan(offset, dim));
            }
        }

        // CreateNode samples the level from the id and encodes the row's int8 code when
        // quantization applies.
        node = CreateNode(posting.Id, offset);
        return true;
    }

    internal int ResolveSequentialSeed()
    {
        // Example: M 16 or EfConstruction 200 give 64; M 32 with EfConstruction 400 gives 16384.
        if (_parameters.M < 32 || _parameters.EfConstruction < 400)
        {
            return ParallelBuildFloor;
        }

        return QualitySequentialFloor;
    }

    private Result SeedPrepared(Node[] prepared, int seed, int total, Action<long, long>? progress)
    {
        // Seed inserts run on one thread, so reverse appends may skip the stripe locks while this
        // flag is set. The finally block clears it even on exception.
        _exclusiveReverse = true;
        try
        {
            for (int i = 0; i < seed; i++)
            {
                MaintainOps.InsertBuilt(this, prepared[i], _scratch);
                // Progress fires after every 256th seed insert. It fires on the final posting only
                // when the seed covers them all.
                if (progress is not null && ((i + 1) % 256 == 0 || i + 1 == total))
                {
                    progress(i + 1, total);
                }
            }
        }
        finally
        {
            _exclusiveReverse = false;
        }

        return Result.Success();
    }

    private Result BuildParallel(Node[] prepared, int seed, int total, Action<long, long>? progress)
    {
        // A wave holds one node per processor, and each wave position reuses its scratch across
        // waves.
        int batch = Math.Max(1, Environment.ProcessorCount);
        SearchScratch[] current = CreateWave(batch, total);
        var options = new ParallelOptions { MaxDegreeOfParallelism = batch };
        var progressGate = new Lock();
        int completed = seed;
        int start = seed;
        // Each wave has three phases. First, searches run against the graph published before the
        // wave, so nodes of one wave never select each other. Next, outgoing edges are appended
        // one node at a time in posting order. Last, reverse edges are attached in parallel under
        // stripe locks.
        while (start < total)
        {
            int count = Math.Min(batch, total - start);
            Parallel.For(0, count, options, t =>
            {
                // Build searches skip deletion checks, since the build starts from a cleared index
                // and only appends.
                SearchIntoScratch(prepared[start + t], current[t], assumeLive: true);
            });

            for (int t = 0; t < count; t++)
            {
                // BuiltIndex carries the slot chosen in the publish phase to the reverse phase of
                // the same node.
                current[t].BuiltIndex = MaintainOps.PublishOutgoing(
                    this,
                    prepared[start + t],
                    current[t].LevelSelected);
            }

            Parallel.For(0, count, options, t =>
            {
                MaintainOps.AttachPublishedReverse(
                    this,
                    prepared[start + t],
                    current[t].BuiltIndex,
                    current[t].LevelSelected,
                    current[t]);
            });

            completed += count;
            // completed grows by a whole wave, so TickProgress reports only when the running count
            // lands on a multiple of 256 or on the total.
            TickProgress(completed, total, progress, progressGate);
            start += count;
        }

        return Result.Success();
    }

    private SearchScratch[] CreateWave(int batch, int nodeCount)
    {
        // Each scratch gets visit stamps sized for every node of the build, so searches inside the
        // waves need not grow them.
        var scratches = new SearchScratch[batch];
        for (int t = 0; t < batch; t++)
        {
            scratches[t] = CreateBuildScratch(nodeCount);
        }
        return scratches;
    }

    private SearchScratch CreateBuildScratch(int nodeCount)
    {
        var scratch = new SearchScratch();
        scratch.EnsureVisit(nodeCount);
        return scratch;
    }

    private void PublishIdMap()
    {
        // Rebuilds the map from live slots in slot order. If two slots share an id, the later slot
        // wins the map entry while both stay in the graph.
        _idToIndex.Clear();
        _idToIndex.EnsureCapacity(_nodeCount);
        Node[] nodes = _nodes;
        int count = _nodeCount;
        for (int i = 0; i < count; i++)
        {
            if (!nodes[i].IsDeleted)
            {
                _idToIndex[nodes[i].Id] = i;
            }
        }
    }

    private static void TickProgress(int n, int total, Action<long, long>? progress, Lock progressGate)
    {
        // The gate serializes callback invocations made from different threads.
        if (progress is null || (n % 256 != 0 && n != total))
        {
            return;
        }

        using (progressGate.EnterScope())
        {
            progress(n, total);
        }
    }

    private void SearchIntoScratch(Node node, SearchScratch scratch, bool assumeLive)
    {
        // Build-time search for a node not yet in the graph; it fills scratch.LevelSelected with
        // chosen neighbors per level. It returns without selecting anything when there is no entry
        // point or the entry slot is deleted.
        int entry = Volatile.Read(ref _entryPoint);
        if (entry < 0)
        {
            return;
        }

        Node[] nodes = Volatile.Read(ref _nodes);
        if ((uint)entry >= (uint)nodes.Length || nodes[entry].IsDeleted)
        {
            return;
        }

        // Lists from the previous node that used this scratch are cleared, so levels the walk does
        // not reach stay empty.
        for (int level = 0; level < scratch.LevelSelected.Length; level++)
        {
            scratch.LevelSelected[level].Clear();
        }

        BindScratchGraph(scratch);
        // Quantized build search needs the code slab to hold at least one row; the node's own code
        // then serves as the query.
        bool buildQuant = ShouldPrepareQuant(_embeddingStride) && _quantized.Length >= _embeddingStride;
        ReadOnlySpan<float> stored = EmbeddingOf(node);
        if (buildQuant)
        {
            BindBuildQuant(scratch, node);
        }

        // Frozen selects the unchecked neighbor reads and the flattened arrays. Both flags are
        // reset in finally, so a reused scratch starts clean.
        scratch.Frozen = true;
        scratch.AssumeLive = assumeLive;
        scratch.UseQuant = false;
        try
        {
            WalkPreparedLevels(node, stored, entry, buildQuant, scratch);
        }
        finally
        {
            scratch.Frozen = false;
            scratch.AssumeLive = false;
        }
    }

    private void WalkPreparedLevels(Node node, ReadOnlySpan<float> stored, int entry, bool quant, SearchScratch scratch)
    {
        // Example: top level 3 and a node at level 1 run greedy steps on levels 3 and 2.
        // FillLevelSelected then searches levels 1 and 0, starting from the greedy result.
        int current = entry;
        int maxLevel = Volatile.Read(ref _maxLevel);
        for (int level = maxLevel; level > node.Level; level--)
        {
            current = GreedySearchLayer(stored, current, level, scratch);
        }

        FillLevelSelected(node, stored, current, maxLevel, quant, scratch);
    }

    private void FillLevelSelected(Node node, ReadOnlySpan<float> stored, int current, int maxLevel, bool quant, SearchScratch scratch)
    {
        // Levels above the current top are skipped, so a taller node gets no outgoing edges there.
        // Each level's best hit seeds the next lower level.
        for (int level = Math.Min(node.Level, maxLevel); level >= 0; level--)
        {
            current = SelectLevelNeighbors(stored, current, level, quant, scratch);
        }
    }

    private int SelectLevelNeighbors(ReadOnlySpan<float> stored, int current, int level, bool quant, SearchScratch scratch)
    {
        // Quantized distances only rank the frontier. RescoreF32 replaces them with float
        // distances before selection, and UseQuant is turned off again first.
        scratch.UseQuant = quant;
        List<(int Index, float Distance)> nearest = SearchLayer(stored, current, _parameters.EfConstruction, level, scratch);
        if (quant)
        {
            scratch.UseQuant = false;
            RescoreF32(stored, nearest);
        }

        // Level 0 allows 2M neighbors, upper levels M.
        int mMax = level == 0 ? _parameters.M * 2 : _parameters.M;
        SelectNeighbors(nearest, mMax, stored, level, _parameters.ExtendCandidates, false, scratch, scratch.LevelSelected[level]);
        // The closest hit at this level becomes the entry for the level below. With extension the
        // drained list stays farthest-first, so the closest is looked up rather than taken first.
        return nearest.Count > 0 ? nearest.MinBy(candidate => candidate.Distance).Index : current;
    }

    private bool ShouldTrainBuildIvf(int seed)
    {
        // IVF training needs the quality parameters and at least 1024 seed rows.
        if (_parameters.M < 32 || _parameters.EfConstruction < 400)
        {
            return false;
        }

        return seed >= IvfMinSeed;
    }

    private void TrainBuildIvf(int seed)
    {
        int stride = _embeddingStride;
        // Example: a seed of 4096 rows gives 256 lists; 16384 or more gives the 1024 cap. Initial
        // centroids are copies of evenly spaced seed rows at position c * seed / nlist.
        int nlist = Math.Min(IvfNlist, Math.Max(1, seed / 16));
        float[] centroids = new float[nlist * stride];
        float[] slab = _embeddings;
        for (int c = 0; c < nlist; c++)
        {
            int srcIdx = c * seed / nlist;
            slab.AsSpan(srcIdx * stride, stride).CopyTo(centroids.AsSpan(c * stride, stride));
        }

        int[] listCounts = new int[nlist];
        float[] listSums = new float[nlist * stride];
        for (int iteration = 0; iteration < IvfTrainIters; iteration++)
        {
            Array.Clear(listCounts);
            Array.Clear(listSums);
            // Each round assigns every seed row to its nearest centroid and accumulates per-list
            // sums. Rows are read by position i * stride rather than through node offsets.
            for (int i = 0; i < seed; i++)
            {
                ReadOnlySpan<float> vec = slab.AsSpan(i * stride, stride);
                int best = ClosestIvfList(vec, centroids, nlist, stride);
                listCounts[best]++;
                Span<float> sum = listSums.AsSpan(best * stride, stride);
                for (int f = 0; f < stride; f++)
                {
                    sum[f] += vec[f];
                }
            }

            for (int l = 0; l < nlist; l++)
            {
                // A list that received no rows keeps its previous centroid.
                if (listCounts[l] == 0)
                {
                    continue;
                }

                float inv = 1f / listCounts[l];
                Span<float> dst = centroids.AsSpan(l * stride, stride);
                ReadOnlySpan<float> sum = listSums.AsSpan(l * stride, stride);
                for (int f = 0; f < stride; f++)
                {
                    dst[f] = sum[f] * inv;
                }

                // Cosine centroids are renormalized so distances to them stay comparable with unit
                // rows.
                if (_metric == AnnMetric.Cosine)
                {
                    AnnDistance.NormalizeL2InPlace(dst);
                }
            }
        }

        // Lists start empty; AssignSeedToIvf or AssignBuildIvf fill them with slot indices.
        List<int>[] lists = new List<int>[nlist];
        for (int i = 0; i < nlist; i++)
        {
            lists[i] = [];
        }

        _ivfCentroids = centroids;
        _ivfLists = lists;
        _ivfNlist = nlist;
    }

    private void AssignSeedToIvf(int seed)
    {
        // Assigns slots 0 through seed - 1 in order.
        for (int i = 0; i < seed; i++)
        {
            AssignBuildIvf(i);
        }
    }

    private void AssignBuildIvf(int nodeIndex)
    {
        // Does nothing before training or for an index past the node array.
        int nlist = _ivfNlist;
        if (nlist == 0 || (uint)nodeIndex >= (uint)_nodes.Length)
        {
            return;
        }

        int best = ClosestIvfList(EmbeddingOf(_nodes[nodeIndex]), _ivfCentroids, nlist, _embeddingStride);
        _ivfLists[best].Add(nodeIndex);
    }

    private void InjectIvfCandidates(ReadOnlySpan<float> stored, List<(int Index, float Distance)> nearest, SearchScratch scratch)
    {
        // Adds members of up to 8 nearest lists to the candidates, skipping dead slots and ones
        // already present. Additions are scored with the scratch's current mode, int8 or float.
        int nlist = _ivfNlist;
        if (nlist == 0)
        {
            return;
        }

        int probe = Math.Min(IvfNprobe, nlist);
        Span<int> best = stackalloc int[probe];
        Span<float> bestDist = stackalloc float[probe];
        int count = CollectClosestIvfLists(stored, nlist, probe, best, bestDist);

        // The set starts with the existing candidates, so each slot appears at most once after
        // injection.
        var seen = new HashSet<int>(nearest.Count + ParallelBuildFloor);
        for (int j = 0; j < nearest.Count; j++)
        {
            seen.Add(nearest[j].Index);
        }

        for (int p = 0; p < count; p++)
        {
            List<int> list = _ivfLists[best[p]];
            for (int j = 0; j < list.Count; j++)
            {
                int idx = list[j];
                if (IsAlive(idx, scratch) && seen.Add(idx))
                {
                    nearest.Add((idx, Score(stored, scratch, idx)));
                }
            }
        }
    }

    private int CollectClosestIvfLists(ReadOnlySpan<float> stored, int nlist, int nprobe, Span<int> best, Span<float> bestDist)
    {
        // Keeps the nprobe closest lists sorted ascending by insertion. Example with nprobe 3 and
        // distances 5, 2, 7, 1: [5], [2, 5], [2, 5, 7], then 1 beats 7 and shifts in to give [1,
        // 2, 5]. Returns how many entries were filled, at most nprobe.
        int count = 0;
        int stride = _embeddingStride;
        float[] centroids = _ivfCentroids;
        for (int l = 0; l < nlist; l++)
        {
            float d = Distance(stored, centroids.AsSpan(l * stride, stride));
            if (count < nprobe)
            {
                int j = count;
                while (j > 0 && d < bestDist[j - 1])
                {
                    best[j] = best[j - 1];
                    bestDist[j] = bestDist[j - 1];
                    j--;
                }

                best[j] = l;
                bestDist[j] = d;
                count++;
            }
            else if (d < bestDist[count - 1])
            {
                int j = count - 1;
                while (j > 0 && d < bestDist[j - 1])
                {
                    best[j] = best[j - 1];
                    bestDist[j] = bestDist[j - 1];
                    j--;
                }

                best[j] = l;
                bestDist[j] = d;
            }
        }

        return count;
    }

    private int ClosestIvfList(ReadOnlySpan<float> stored, float[] centroids, int nlist, int stride)
    {
        // Linear scan from list 0; on equal distance the lower list index wins. Requires nlist of
        // at least 1.
        int best = 0;
        float bestDist = Distance(stored, centroids.AsSpan(0, stride));
        for (int l = 1; l < nlist; l++)
        {
            float d = Distance(stored, centroids.AsSpan(l * stride, stride));
            if (d < bestDist)
            {
                bestDist = d;
                best = l;
            }
        }

        return best;
    }

    internal int BuildIvfListCount => _ivfNlist;

    /// <summary>
    /// Total slots held across all lists; a slot assigned twice counts twice.
    /// </summary>
    internal int BuildIvfAssignedCount
    {
        get
        {
            int total = 0;
            for (int list = 0; list < _ivfLists.Length; list++)
            {
                total += _ivfLists[list].Count;
            }

            return total;
        }
    }

    private int SampleLevelFromId(ulong id)
    {
        // ml = 1 / ln(max(2, M)). u lies in (0, 1] and comes from the mixed low 32 bits of the id
        // XOR M. level = floor(-ln u * ml), clamped to 0..16. Example with M 16: u 0.01 gives
        // 4.605 * 0.361, level 1; u 0.001 gives level 2. The same id and M always give the same
        // level, and ids differing only in their high 32 bits share it.
        double ml = 1.0 / Math.Log(Math.Max(2, _parameters.M));
        double u = (Mix((uint)id ^ (uint)_parameters.M) + 1d) / (uint.MaxValue + 1d);
        return Math.Clamp((int)Math.Floor(-Math.Log(u) * ml), 0, MaxGraphLevel);
    }


    /// <summary>
    /// Integer bit mixer built from xor-shifts and odd multiplications; unchecked lets the
    /// multiplications wrap.
    /// </summary>
    private static uint Mix(uint value)
    {
        unchecked
        {
            value ^= value >> 16;
            value *= 0x7feb352d;
            value ^= value >> 15;
            value *= 0x846ca68b;
            value ^= value >> 16;
            return value;
        }
    }

    public Result<ImmutableArray<AnnExactHit>> TrySearch(
        ReadOnlySpan<float> query,
        int k,
        int? efSearch = null,
        IReadOnlySet<ulong>? allowIds = null)
    {
        // Checks k, query length and efSearch first. An empty index then returns no hits without
        // checking the query's dimension.
        if (k < 1)
        {
            return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Argument("k must be ≥ 1. Hint: pass the desired neighbor count."));
        }

        if (query.Length == 0)
        {
            return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Dimension("Query embedding length must be ≥ 1."));
        }

        int probe = efSearch ?? _parameters.EfSearch;
        if (probe < 1)
        {
            return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Parameters($"efSearch must be ≥ 1 (got {probe})."));
        }

        if (_nodeCount == 0 || _entryPoint < 0)
        {
            return Result.Success(ImmutableArray<AnnExactHit>.Empty);
        }

        if (_dimensions > 0 && query.Length != _dimensions)
        {
            return Result.Error<ImmutableArray<AnnExactHit>>(
                AnnErrors.Dimension($"Query length {query.Length} != index dimensions {_dimensions}."));
        }

        // A non-empty allow list raises the beam to at least 4k. Example: k 20 with EfSearch 50
        // searches with 80. An empty allow set is still applied as a filter and yields no hits.
        if (allowIds is { Count: > 0 })
        {
            probe = Math.Max(probe, k * 4);
        }

        // The beam never falls below k.
        ImmutableArray<AnnExactHit> hits = SearchCoreNormalized(query, k, Math.Max(k, probe), allowIds);
        return Result.Success(hits);
    }

    private ImmutableArray<AnnExactHit> SearchCoreNormalized(
        ReadOnlySpan<float> query,
        int k,
        int ef,
        IReadOnlySet<ulong>? allowIds = null)
    {
        // Cosine queries are normalized into a copy, matching the normalization applied to owned
        // rows, because cosine is scored as a negated inner product. Other metrics pass the query
        // through.
        if (_metric != AnnMetric.Cosine)
        {
            return SearchCore(query, k, ef, allowIds);
        }

        // Up to 2048 floats (8 KB) go on the stack; longer queries use a heap array.
        Span<float> normalized = query.Length <= 2048
            ? stackalloc float[query.Length]
            : new float[query.Length];
        query.CopyTo(normalized);
        AnnDistance.NormalizeL2InPlace(normalized);
        return SearchCore(normalized, k, ef, allowIds);
    }

    private void EnsureNodeCapacity(int n)
    {
        // Grows to exactly n, copies only used slots, and publishes the new array with
        // Volatile.Write.
        if (_nodes.Length >= n)
        {
            return;
        }

        Node[] next = new Node[n];
        if (_nodeCount > 0)
        {
            Array.Copy(_nodes, next, _nodeCount);
        }

        Volatile.Write(ref _nodes, next);
    }

    private int AppendNode(Node node)
    {
        // Doubles the array, to at least 16, when full. _nodeCount advances here, but the new slot
        // is not visible to IsAlive until Publish copies it into _publishedCount.
        int index = _nodeCount;
        Node[] nodes = _nodes;
        if (index >= nodes.Length)
        {
            Node[] grown = new Node[Math.Max(16, nodes.Length * 2)];
            nodes.CopyTo(grown, 0);
            Volatile.Write(ref _nodes, grown);
            nodes = grown;
        }

        nodes[index] = node;
        _nodeCount = index + 1;
        return index;
    }

    private Node CreateNode(ulong id, int embeddingOffset) => CreateNodeAtLevel(id, embeddingOffset, SampleLevelFromId(id));

    /// <summary>
    /// Edge capacities are 2M for level 0 and M above, each plus 8 slack inside the Node
    /// constructor. The row's code and scale are computed now.
    /// </summary>
    private Node CreateNodeAtLevel(ulong id, int embeddingOffset, int level) =>
        new(id, embeddingOffset, level, _parameters.M, _parameters.M * 2, EncodePreparedRow(embeddingOffset));

    private int StoreNormalized(ReadOnlySpan<float> dense)
    {
        // Owned rows are placed by append position: the next slot's row starts at _nodeCount *
        // dim, so removed slots never give back space.
        int dim = dense.Length;
        int offset = _nodeCount * dim;
        EnsureEmbeddingCapacity(_nodeCount + 1, dim);
        dense.CopyTo(_embeddings.AsSpan(offset, dim));
        if (_metric == AnnMetric.Cosine)
        {
            AnnDistance.NormalizeL2InPlace(_embeddings.AsSpan(offset, dim));
        }

        return offset;
    }

    private void EnsureEmbeddingCapacity(int nodeCapacity, int dim)
    {
        // Sets stride and dimension even for attached stores, where no allocation happens. Growth
        // takes the largest of the need, 16 rows, and twice the current length. Example: dim 128
        // with an empty array and one row needed gives 2048 floats.
        _embeddingStride = dim;
        _dimensions = dim;
        long needed = (long)nodeCapacity * dim;
        if (_externalEmbeddings)
        {
            return;
        }

        if (needed <= _embeddings.Length)
        {
            return;
        }

        // The new array is uninitialized; only the copied prefix and rows written later hold data.
        float[] next = GC.AllocateUninitializedArray<float>(
            (int)Math.Max(needed, Math.Max(dim * 16L, _embeddings.Length * 2L)),
            pinned: false);
        if (_embeddings.Length > 0)
        {
            _embeddings.AsSpan().CopyTo(next);
        }

        Volatile.Write(ref _embeddings, next);
    }

    /// <summary>
    /// Reads from the mapped block or from the owned or attached array, depending on the current
    /// binding.
    /// </summary>
    private ReadOnlySpan<float> EmbeddingOf(Node node) =>
        EmbeddingRow(node.EmbeddingOffset, _embeddingStride);

    /// <summary>
    /// Example: with 128 stripes, slots 5 and 133 share a lock.
    /// </summary>
    private Lock NeighborStripe(int nodeIndex) =>
        _neighborStripes[(int)((uint)nodeIndex % (uint)_neighborStripes.Length)];

    private static Lock[] CreateNeighborStripes()
    {
        // At least 64 stripes, otherwise 8 per processor; 16 processors give 128.
        int count = Math.Max(ParallelBuildFloor, Environment.ProcessorCount * 8);
        var locks = new Lock[count];
        for (int i = 0; i < count; i++)
        {
            locks[i] = new Lock();
        }

        return locks;
    }

    public Result<AnnHnswGraphStats> TryDescribeGraph()
    {
        // Counts live slots and their level-0 degree, counting only edges to live slots; isolated
        // means no such edge. The entry degree stays 0 when the entry slot is dead or absent.
        int aliveNodes = 0;
        int isolatedCount = 0;
        long sumLevel0Degree = 0;
        int entryPointDegree = 0;

        for (int i = 0; i < _nodeCount; i++)
        {
            if (!IsAlive(i))
            {
                continue;
            }

            aliveNodes++;
            int degree = AliveDegreeLevel0(i);
            sumLevel0Degree += degree;
            if (degree == 0)
            {
                isolatedCount++;
            }

            if (i == _entryPoint)
            {
                entryPointDegree = degree;
            }
        }

        double avgLevel0Degree = aliveNodes == 0 ? 0 : (double)sumLevel0Degree / aliveNodes;
        return Result.Success(new AnnHnswGraphStats(
            aliveNodes,
            isolatedCount,
            avgLevel0Degree,
            _maxLevel,
            entryPointDegree));
    }

    public Result<AnnHnswLevelStats[]> TryDescribeLevels()
    {
        // For each level from 0 to the top, gathers the same figures over live slots that reach
        // that level.
        int maxLevel = Math.Max(0, _maxLevel);
        AnnHnswLevelStats[] stats = new AnnHnswLevelStats[maxLevel + 1];
        for (int level = 0; level <= maxLevel; level++)
        {
            int aliveNodes = 0;
            int isolatedCount = 0;
            long sumDegree = 0;
            for (int i = 0; i < _nodeCount; i++)
            {
                if (!IsAlive(i) || !_nodes[i].HasLevel(level))
                {
                    continue;
                }

                aliveNodes++;
                int degree = AliveDegreeAt(i, level);
                sumDegree += degree;
                if (degree == 0)
                {
                    isolatedCount++;
                }
            }

            double avgDegree = aliveNodes == 0 ? 0 : (double)sumDegree / aliveNodes;
            stats[level] = new AnnHnswLevelStats(level, aliveNodes, isolatedCount, avgDegree);
        }

        return Result.Success(stats);
    }

    private int AliveDegreeLevel0(int nodeIndex) => AliveDegreeAt(nodeIndex, 0);

    /// <summary>
    /// Counts stored edges at the level whose target is live; a slot without that level has degree
    /// 0.
    /// </summary>
    private int AliveDegreeAt(int nodeIndex, int level)
    {
        if (!_nodes[nodeIndex].HasLevel(level))
        {
            return 0;
        }

        int degree = 0;
        ReadOnlySpan<int> neighbors = _nodes[nodeIndex].SpanAt(level);
        for (int i = 0; i < neighbors.Length; i++)
        {
            int neighbor = neighbors[i];
            if (IsAlive(neighbor))
            {
                degree++;
            }
        }

        return degree;
    }
    public Result<byte[]> TryExportGraph()
    {
        using MemoryStream ms = new();
        Span<byte> scratch = stackalloc byte[16];

        // Layout, little endian: an 8-byte magic, then node count, dimensions, stride, entry point
        // and top level as int32, 28 bytes in all. Each slot follows as id (8), offset (4), level
        // (4), deleted flag (1), pack word count (4) and the raw pack words.
        ms.Write(GraphMagic);
        BinaryPrimitives.WriteInt32LittleEndian(scratch[..4], _nodeCount);
        ms.Write(scratch[..4]);
        BinaryPrimitives.WriteInt32LittleEndian(scratch[..4], _dimensions);
        ms.Write(scratch[..4]);
        BinaryPrimitives.WriteInt32LittleEndian(scratch[..4], _embeddingStride);
        ms.Write(scratch[..4]);
        BinaryPrimitives.WriteInt32LittleEndian(scratch[..4], _entryPoint);
        ms.Write(scratch[..4]);
        BinaryPrimitives.WriteInt32LittleEndian(scratch[..4], _maxLevel);
        ms.Write(scratch[..4]);

        Node[] nodes = _nodes;
        // Deleted slots are written too, so neighbor indices keep pointing at the same slots after
        // import. Float rows are not written; import checks offsets against whatever store is
        // present at that time.
        for (int i = 0; i < _nodeCount; i++)
        {
            Node node = nodes[i];
            BinaryPrimitives.WriteUInt64LittleEndian(scratch[..8], node.Id);
            ms.Write(scratch[..8]);
            BinaryPrimitives.WriteInt32LittleEndian(scratch[..4], node.EmbeddingOffset);
            ms.Write(scratch[..4]);
            BinaryPrimitives.WriteInt32LittleEndian(scratch[..4], node.Level);
            ms.Write(scratch[..4]);
            ms.WriteByte(node.IsDeleted ? (byte)1 : (byte)0);
            int[] edges = node.Pack?.Data ?? [];
            BinaryPrimitives.WriteInt32LittleEndian(scratch[..4], edges.Length);
            ms.Write(scratch[..4]);
            foreach (int word in edges)
            {
                BinaryPrimitives.WriteInt32LittleEndian(scratch[..4], word);
                ms.Write(scratch[..4]);
            }
        }

        return Result.Success(ms.ToArray());
    }

    public Result TryImportGraph(ReadOnlySpan<byte> blob)
    {
        // Reads the header, then each node in order, then checks every edge target; any failure
        // clears the whole index.
        if (!TryReadGraphHeader(blob, out int offset).IsSuccess(out int nodeCount, out IError headerError))
        {
            return Result.Error(headerError);
        }

        // Existing slots are not cleared first; they are overwritten from slot 0, and the id map
        // is rebuilt from the imported live nodes.
        EnsureNodeCapacity(nodeCount);
        _idToIndex.Clear();
        _nodeCount = 0;

        for (int i = 0; i < nodeCount; i++)
        {
            Result read = TryReadGraphNode(blob, ref offset, i);
            if (read.IsError(out var error))
            {
                Clear();
                return Result.Error(error);
            }
        }

        if (!HasOnlyImportedNeighbors(nodeCount))
        {
            Clear();
            return Result.Error(AnnErrors.Argument("HNSW graph neighbor index is outside the node range."));
        }

        // Every imported slot becomes visible at once, and flattened arrays and pooled scratch are
        // rebuilt for queries.
        _publishedCount = _nodeCount;
        PublishQueryCsr();
        PrepareQueryScratches();
        return Result.Success();
    }

    private Result<int> TryReadGraphHeader(ReadOnlySpan<byte> blob, out int offset)
    {
        // 28 bytes is the magic plus five int32 fields. Header values are stored into the index
        // only after all checks pass.
        offset = GraphMagic.Length;
        if (blob.Length < 28 || !blob[..GraphMagic.Length].SequenceEqual(GraphMagic))
        {
            return Result.Error<int>(AnnErrors.Argument("HNSW graph magic mismatch. Hint: rebuild the index."));
        }

        int nodeCount = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
        offset += 4;
        int dimensions = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
        offset += 4;
        int stride = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
        offset += 4;
        int entryPoint = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
        offset += 4;
        int maxLevel = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
        offset += 4;
        // Accepts 0 to 100,000,000 slots. The dimension must equal the stride, and a non-empty
        // graph needs a positive stride.
        if (nodeCount is < 0 or > 100_000_000)
        {
            return Result.Error<int>(AnnErrors.Argument($"HNSW graph nodeCount {nodeCount} is invalid."));
        }

        if (stride < 0 || dimensions != stride || (nodeCount > 0 && stride == 0))
        {
            return Result.Error<int>(AnnErrors.Dimension($"HNSW graph dimensions {dimensions} and stride {stride} are invalid."));
        }

        // The entry point may be -1 (empty) or a slot below the count; the top level must lie in
        // 0..16.
        if (entryPoint < -1 || entryPoint >= nodeCount || maxLevel is < 0 or > MaxGraphLevel)
        {
            return Result.Error<int>(AnnErrors.Argument($"HNSW graph entry point {entryPoint} at level {maxLevel} is invalid."));
        }

        _dimensions = dimensions;
        _embeddingStride = stride;
        _entryPoint = entryPoint;
        _maxLevel = maxLevel;
        return Result.Success(nodeCount);
    }

    private static bool IsWellFormedPack(int[] packData, int level)
    {
        // Empty packs are accepted. Otherwise the layout is two capacities, one count per level,
        // cap0 level-0 slots, and cap1 slots per upper level. Example: level 2 with cap0 40 and
        // cap1 24 needs 2 + 3 + 40 + 48 = 93 words, and each count must not exceed its level's
        // capacity.
        if (packData.Length == 0)
        {
            return true;
        }

        if (packData.Length < Node.PackHeader + level + 1)
        {
            return false;
        }

        int cap0 = packData[0];
        int cap1 = packData[1];
        // The length is computed in long, so large capacities cannot wrap past the check.
        if (cap0 < 0 || cap1 < 0 || packData.Length != Node.PackHeader + (level + 1L) + cap0 + (long)level * cap1)
        {
            return false;
        }

        for (int l = 0; l <= level; l++)
        {
            int count = packData[Node.PackHeader + l];
            if (count < 0 || count > (l == 0 ? cap0 : cap1))
            {
                return false;
            }
        }

        return true;
    }

    private bool HasOnlyImportedNeighbors(int nodeCount)
    {
        Node[] nodes = _nodes;
        for (int i = 0; i < nodeCount; i++)
        {
            int top = nodes[i].Level;
            for (int level = 0; level <= top; level++)
            {
                ReadOnlySpan<int> neighbors = nodes[i].SpanAt(level);
                for (int j = 0; j < neighbors.Length; j++)
                {
                    // The unsigned comparison also rejects negative indices.
                    if ((uint)neighbors[j] >= (uint)nodeCount)
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    private Result TryReadGraphNode(ReadOnlySpan<byte> blob, ref int offset, int index)
    {
        // Id + offset + level + deleted + pack length.
        if (offset + 8 + 4 + 4 + 1 + 4 > blob.Length)
        {
            return Result.Error(AnnErrors.Argument("HNSW graph truncated at node header."));
        }

        ulong id = BinaryPrimitives.ReadUInt64LittleEndian(blob.Slice(offset, 8));
        offset += 8;
        int embeddingOffset = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
        offset += 4;
        int level = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
        offset += 4;
        bool deleted = blob[offset] != 0;
        offset += 1;
        int packWords = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
        offset += 4;
        if (level is < 0 or > MaxGraphLevel)
        {
            return Result.Error(AnnErrors.Argument($"HNSW graph node {index} level {level} is invalid."));
        }

        // The row at the stored offset must fit the current store; long arithmetic keeps offset +
        // stride from wrapping.
        int embeddingCount = _mappedBase != 0 ? _mappedFloatCount : Volatile.Read(ref _embeddings).Length;
        if (embeddingOffset < 0 || (long)embeddingOffset + _embeddingStride > embeddingCount)
        {
            return Result.Error(AnnErrors.Dimension($"HNSW graph node {index} embedding offset {embeddingOffset} is outside the embedding store."));
        }

        // The pack length is checked against the remaining bytes before the pack is allocated.
        if (packWords < 0 || offset + (long)packWords * 4 > blob.Length)
        {
            return Result.Error(AnnErrors.Argument("HNSW graph truncated at neighbor pack."));
        }

        var packData = new int[packWords];
        for (int i = 0; i < packWords; i++)
        {
            packData[i] = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
            offset += 4;
        }

        if (!IsWellFormedPack(packData, level))
        {
            return Result.Error(AnnErrors.Argument($"HNSW graph node {index} neighbor pack is malformed."));
        }

        InstallImportedNode(index, id, embeddingOffset, level, deleted, packData);
        return Result.Success();
    }

    private void InstallImportedNode(int index, ulong id, int embeddingOffset, int level, bool deleted, int[] packData)
    {
        // Creates a fresh node for the level, then swaps in the imported pack and copies its
        // capacities into the pack fields so they match Data[0] and Data[1].
        Node node = CreateNodeAtLevel(id, embeddingOffset, level);
        if (node.Pack is not null && packData.Length > 0)
        {
            node.Pack.Data = packData;
            node.Pack.Layer0Cap = packData[0];
            node.Pack.UpperCap = packData.Length > 1 ? packData[1] : node.Pack.UpperCap;
        }

        node.IsDeleted = deleted;
        _nodes[index] = node;
        // Deleted slots keep their place but get no id entry.
        if (!deleted)
        {
            _idToIndex[id] = index;
        }

        _nodeCount = index + 1;
    }

    private void MaybeQuantizePublished()
    {
        // Runs after a build. It encodes every live row when the code slab is too short, then sets
        // _quantCount so queries start using int8 scoring.
        if (!ShouldPrepareQueryQuant(_embeddingStride))
        {
            return;
        }

        if (_quantized.Length < (long)_nodeCount * _embeddingStride)
        {
            QuantizeSlab(_nodeCount);
        }

        Volatile.Write(ref _quantCount, _nodeCount);
    }

    internal int QuantizedCount => Volatile.Read(ref _quantCount);

    /// <summary>
    /// Both checks currently share the 128-dimension threshold, and each excludes mapped stores and
    /// non-cosine metrics.
    /// </summary>
    internal bool ShouldPrepareQuant(int dim) => _mappedBase == 0 && _metric == AnnMetric.Cosine && dim >= QuantizedBuildMinDimensions;

    internal bool ShouldPrepareQueryQuant(int dim) =>
        _mappedBase == 0 && _metric == AnnMetric.Cosine && dim >= QuantizedQueryMinDimensions;

    private float EncodePreparedRow(int offset)
    {
        // Returns scale 1 when quantization does not apply, the stride is unset, or the offset
        // lies outside the owned array. Otherwise it grows the code slab to cover the row and
        // encodes it. Example: offset 256 with dim 128 ensures room for 3 rows.
        int dim = _embeddingStride;
        if (!ShouldPrepareQuant(dim) || dim == 0 || (uint)offset >= (uint)_embeddings.Length)
        {
            return 1f;
        }

        EnsureQuantCapacity(offset / dim + 1, dim);
        EncodeSq8(_embeddings.AsSpan(offset, dim), _quantized.AsSpan(offset, dim), out float scale);
        return scale;
    }

    private void BindBuildQuant(SearchScratch scratch, Node node)
    {
        // The node's own code becomes the query code, so build-time scoring compares code against
        // code. Skipped when the node's row lies past the code slab.
        int dim = _embeddingStride;
        sbyte[] quantized = Volatile.Read(ref _quantized);
        if (dim == 0 || (uint)(node.EmbeddingOffset + dim) > (uint)quantized.Length)
        {
            return;
        }

        if (scratch.QueryQuant.Length < dim)
        {
            scratch.QueryQuant = new sbyte[dim];
        }

        quantized.AsSpan(node.EmbeddingOffset, dim).CopyTo(scratch.QueryQuant.AsSpan(0, dim));
        scratch.QueryScale = node.QuantScale;
        scratch.Quantized = quantized;
    }

    private void QuantizeSlab(int count)
    {
        int dim = _embeddingStride;
        // Encodes slots 0 to count - 1 in parallel; each slot writes only its own code row and
        // scale.
        if (count <= 0 || dim == 0)
        {
            _quantCount = 0;
            return;
        }

        EnsureQuantCapacity(count, dim);
        Node[] nodes = _nodes;
        float[] embeddings = _embeddings;
        sbyte[] quantized = _quantized;
        Parallel.For(0, count, i => EncodePublishedRow(i, dim, nodes, embeddings, quantized));
    }

    private static void EncodePublishedRow(
        int i,
        int dim,
        Node[] nodes,
        float[] embeddings,
        sbyte[] quantized)
    {
        // Deleted slots keep whatever their code rows held. The scale is written through the array
        // element because Node is a struct.
        if ((uint)i >= (uint)nodes.Length || nodes[i].IsDeleted)
        {
            return;
        }

        int offset = nodes[i].EmbeddingOffset;
        EncodeSq8(embeddings.AsSpan(offset, dim), quantized.AsSpan(offset, dim), out float scale);
        nodes[i].QuantScale = scale;
    }

    internal void RefreshQuantRow(int nodeIndex)
    {
        // Only extends the code count to cover a newly linked slot once codes are active; the row
        // itself was encoded when the node was created.
        if (Volatile.Read(ref _quantCount) == 0)
        {
            return;
        }

        if (nodeIndex < _quantCount)
        {
            return;
        }

        Volatile.Write(ref _quantCount, nodeIndex + 1);
    }

    private void EnsureQuantCapacity(int nodeCapacity, int dim)
    {
        // Same growth rule as the float array: the largest of the need, 16 rows, or double. New
        // space is uninitialized.
        long needed = (long)nodeCapacity * dim;
        if (_quantized.Length >= needed)
        {
            return;
        }

        sbyte[] next = GC.AllocateUninitializedArray<sbyte>(
            (int)Math.Max(needed, Math.Max(dim * 16L, _quantized.Length * 2L)),
            pinned: false);
        if (_quantized.Length > 0)
        {
            _quantized.AsSpan().CopyTo(next);
        }

        Volatile.Write(ref _quantized, next);
    }

    internal static void EncodeSq8(ReadOnlySpan<float> source, Span<sbyte> dest, out float scale)
    {
        // AVX handles rows of 8 or more floats; shorter rows, or machines without AVX, use the
        // scalar loop.
        if (Avx.IsSupported && source.Length >= 8)
        {
            EncodeSq8Avx(source, dest, out scale);
            return;
        }

        EncodeSq8Scalar(source, dest, out scale);
    }

    internal static void EncodeSq8Scalar(ReadOnlySpan<float> source, Span<sbyte> dest, out float scale)
    {
        // Symmetric per-row scale: scale = max |x| / 127, and codes = round(x / scale) clamped to
        // -127..127. Rows with max below 1e-12 use scale 1 and encode to zeros. Example: [0.5,
        // -0.2, 0.1] gives scale about 0.003937 and codes 127, -51, 25.
        float max = 0f;
        for (int i = 0; i < source.Length; i++)
        {
            float magnitude = Math.Abs(source[i]);
            if (magnitude > max)
            {
                max = magnitude;
            }
        }

        scale = max < 1e-12f ? 1f : max / 127f;
        float inv = 1f / scale;
        for (int i = 0; i < source.Length; i++)
        {
            int q = (int)Math.Clamp(Math.Round(source[i] * inv), -127, 127);
            dest[i] = (sbyte)q;
        }
    }

    /// <summary>
    /// The integer dot of the two codes times both scales approximates the inner product. It is
    /// negated so smaller means closer, matching float scores.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float QuantDistance(SearchScratch scratch, int nodeIndex)
    {
        ResolveSq8Row(scratch, nodeIndex, out int offset, out float scale);
        int stride = scratch.Stride;
        int dot = AnnDistance.DotSbytesUnchecked(scratch.QueryQuant, scratch.Quantized, offset, stride);
        return -(scratch.QueryScale * scale * dot);
    }

    private void BindQueryQuant(SearchScratch scratch, ReadOnlySpan<float> query)
    {
        // Quantizes the query only when codes have been published for this dimension; otherwise
        // the search stays in float.
        scratch.UseQuant = ShouldQuantizeQuery(query.Length);
        if (!scratch.UseQuant)
        {
            return;
        }

        int dim = query.Length;
        if (scratch.QueryQuant.Length < dim)
        {
            scratch.QueryQuant = new sbyte[dim];
        }

        EncodeSq8(query, scratch.QueryQuant.AsSpan(0, dim), out scratch.QueryScale);
        scratch.Quantized = Volatile.Read(ref _quantized);
    }

    private bool ShouldQuantizeQuery(int dim) =>
        ShouldPrepareQueryQuant(dim) && Volatile.Read(ref _quantCount) > 0;

    private void RescoreF32(ReadOnlySpan<float> query, List<(int Index, float Distance)> candidates)
    {
        // Build-only rescoring that reads the owned array directly. It runs only where quantized
        // build search applies, which excludes mapped stores.
        Node[] nodes = Volatile.Read(ref _nodes);
        float[] embeddings = Volatile.Read(ref _embeddings);
        int stride = _embeddingStride;
        for (int i = 0; i < candidates.Count; i++)
        {
            int nodeIndex = candidates[i].Index;
            candidates[i] = (nodeIndex, Distance(query, embeddings.AsSpan(nodes[nodeIndex].EmbeddingOffset, stride)));
        }
    }

    private static void EncodeSq8Avx(ReadOnlySpan<float> source, Span<sbyte> dest, out float scale)
    {
        // Same scale rule as the scalar encoder. RoundToNearestInteger rounds halves to even like
        // Math.Round, and the tail is finished one float at a time.
        float max = MaxAbsAvx(source);
        scale = max < 1e-12f ? 1f : max / 127f;
        float invScale = 1f / scale;
        Vector256<float> inv = Vector256.Create(invScale);
        ref float srcRef = ref MemoryMarshal.GetReference(source);
        int i = 0;
        int n = source.Length;
        for (; i <= n - 8; i += 8)
        {
            Vector256<float> scaled = Avx.Multiply(Vector256.LoadUnsafe(ref srcRef, (nuint)i), inv);
            Vector256<int> qi = Avx.ConvertToVector256Int32(Avx.RoundToNearestInteger(scaled));
            StoreClampedSbytes(dest, i, qi);
        }

        for (; i < n; i++)
        {
            dest[i] = (sbyte)Math.Clamp((int)Math.Round(source[i] * invScale), -127, 127);
        }
    }

    private static float MaxAbsAvx(ReadOnlySpan<float> source)
    {
        // Keeps eight running lane maxima of |x|, folds them, then scans the tail.
        ref float srcRef = ref MemoryMarshal.GetReference(source);
        Vector256<float> maxVec = Vector256<float>.Zero;
        int i = 0;
        int n = source.Length;
        for (; i <= n - 8; i += 8)
        {
            maxVec = Avx.Max(maxVec, Vector256.Abs(Vector256.LoadUnsafe(ref srcRef, (nuint)i)));
        }

        float max = 0f;
        for (int j = 0; j < Vector256<float>.Count; j++)
        {
            max = Math.Max(max, maxVec.GetElement(j));
        }

        for (; i < n; i++)
        {
            max = Math.Max(max, Math.Abs(source[i]));
        }

        return max;
    }

    private static void QuantizeAvx(ReadOnlySpan<float> source, Span<sbyte> dest, float inv)
    {
        ref float srcRef = ref MemoryMarshal.GetReference(source);
        Vector256<float> vInv = Vector256.Create(inv);
        int i = 0;
        int n = source.Length;
        for (; i <= n - 8; i += 8)
        {
            Vector256<float> scaled = Avx.Multiply(Vector256.LoadUnsafe(ref srcRef, (nuint)i), vInv);
            Vector256<int> qi = Avx.ConvertToVector256Int32(Avx.RoundToNearestInteger(scaled));
            StoreClampedSbytes(dest, i, qi);
        }

        for (; i < n; i++)
        {
            dest[i] = (sbyte)Math.Clamp((int)Math.Round(source[i] * inv), -127, 127);
        }
    }

    private static void StoreClampedSbytes(Span<sbyte> dest, int i, Vector256<int> qi)
    {
        // Clamps to -127..127 where AVX2 exists. It then packs 8 ints to shorts and to sbytes with
        // saturation, and writes the low 8 bytes at dest[i], so dest needs 8 bytes from i.
        Vector256<int> clamped = Avx2.IsSupported
            ? Avx2.Min(Avx2.Max(qi, Vector256.Create(-127)), Vector256.Create(127))
            : qi;
        Vector128<sbyte> packed = Sse2.PackSignedSaturate(
            Sse2.PackSignedSaturate(clamped.GetLower(), clamped.GetUpper()),
            Vector128<short>.Zero);
        Unsafe.WriteUnaligned(
            ref Unsafe.As<sbyte, byte>(ref dest[i]),
            packed.AsUInt64().ToScalar());
    }

    private void PublishQueryCsr()
    {
        // Builds the flattened level-0 arrays from the first _nodeCount slots. Example: counts 2,
        // 0 and 3 give offsets [0, 2, 2, 5]. A removed slot has its levels cleared, so it
        // contributes no edges.
        int n = _nodeCount;
        if (n <= 0)
        {
            InvalidateQueryCsr();
            return;
        }

        Node[] nodes = _nodes;
        int edgeCount = CountLevel0Edges(nodes, n);
        int[] off = new int[n + 1];
        int[] edges = new int[edgeCount];
        int cursor = 0;
        for (int i = 0; i < n; i++)
        {
            off[i] = cursor;
            ReadOnlySpan<int> row = nodes[i].SpanAt(0);
            row.CopyTo(edges.AsSpan(cursor));
            cursor += row.Length;
        }

        off[n] = cursor;
        Volatile.Write(ref _queryL0, edges);
        Volatile.Write(ref _queryL0Off, off);
        PublishQuerySoa(nodes, n);
    }

    private void PublishQuerySoa(Node[] nodes, int n)
    {
        // Copies each slot's offset and code scale into plain arrays, so SQ8 scoring reads them
        // without touching Node values.
        int[] off = new int[n];
        float[] scale = new float[n];
        for (int i = 0; i < n; i++)
        {
            off[i] = nodes[i].EmbeddingOffset;
            scale[i] = nodes[i].QuantScale;
        }

        Volatile.Write(ref _queryOff, off);
        Volatile.Write(ref _queryScale, scale);
    }

    private static int CountLevel0Edges(Node[] nodes, int n)
    {
        int total = 0;
        for (int i = 0; i < n; i++)
        {
            total += nodes[i].CountAt(0);
        }

        return total;
    }

    private void InvalidateQueryCsr()
    {
        // Empty arrays make FrozenNeighbors and ResolveSq8Row fall back to the nodes; the writes
        // are skipped when the arrays are already empty.
        if (_queryL0Off.Length == 0 && _queryOff.Length == 0)
        {
            return;
        }

        Volatile.Write(ref _queryL0Off, []);
        Volatile.Write(ref _queryL0, []);
        Volatile.Write(ref _queryOff, []);
        Volatile.Write(ref _queryScale, []);
    }

    internal int QueryCsrEdgeCount => Volatile.Read(ref _queryL0).Length;
    internal int QuerySoaCount => Volatile.Read(ref _queryOff).Length;

    /// <summary>
    /// Uses the flattened arrays at level 0 when they cover the slot. Otherwise it reads the node's
    /// pack, without consistency checks when the scratch is frozen.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ReadOnlySpan<int> FrozenNeighbors(SearchScratch scratch, int nodeIndex, int level)
    {
        if (level == 0 && (uint)(nodeIndex + 1) < (uint)scratch.QueryL0Off.Length)
        {
            int start = scratch.QueryL0Off[nodeIndex];
            return scratch.QueryL0.AsSpan(start, scratch.QueryL0Off[nodeIndex + 1] - start);
        }

        return scratch.Nodes[nodeIndex].NeighborsAt(level, scratch.Frozen);
    }

    private SearchScratch RentQueryScratch()
    {
        // Takes the thread's cached scratch first, then one from the pool, then a new one.
        SearchScratch? slot = _queryScratchSlot.Value;
        if (slot is not null)
        {
            _queryScratchSlot.Value = null;
            return slot;
        }

        return _queryScratches.TryTake(out SearchScratch? scratch) ? scratch : CreateQueryScratch();
    }

    private void ReturnQueryScratch(SearchScratch scratch)
    {
        // Flags are reset before reuse. The thread slot is refilled first, and any extra scratch
        // goes back to the pool.
        scratch.Frozen = false;
        scratch.AssumeLive = false;
        if (_queryScratchSlot.Value is null)
        {
            _queryScratchSlot.Value = scratch;
        }
        else
        {
            _queryScratches.Add(scratch);
        }
    }

    private SearchScratch CreateQueryScratch()
    {
        var scratch = new SearchScratch();
        // Visit stamps start sized for the current slots, at least 16; BeginVisit grows them later
        // if needed.
        scratch.EnsureVisit(Math.Max(_nodeCount, 16));
        return scratch;
    }

    private void PrepareQueryScratches()
    {
        // One pooled scratch per processor is prepared after a build or import.
        int lanes = Math.Max(1, Environment.ProcessorCount);
        for (int i = 0; i < lanes; i++)
        {
            _queryScratches.Add(CreateQueryScratch());
        }
    }

    private ImmutableArray<AnnExactHit> SearchCore(
        ReadOnlySpan<float> query,
        int k,
        int ef,
        IReadOnlySet<ulong>? allowIds)
    {
        SearchScratch scratch = RentQueryScratch();
        scratch.Frozen = true;
        // When the id map holds as many entries as there are published slots, the search treats
        // every published slot as live and skips deletion checks.
        scratch.AssumeLive = _idToIndex.Count == Volatile.Read(ref _publishedCount);
        scratch.AllowIds = allowIds;
        try
        {
            return SearchCoreRented(query, k, ef, scratch);
        }
        finally
        {
            scratch.AllowIds = null;
            scratch.AssumeLive = false;
            ReturnQueryScratch(scratch);
        }
    }

    private ImmutableArray<AnnExactHit> SearchCoreRented(ReadOnlySpan<float> query, int k, int ef, SearchScratch scratch)
    {
        // Greedy descent from the top level to level 1, then a beam search of width ef at level 0,
        // exact rescoring of the beam, and finally the k best.
        BindQueryQuant(scratch, query);
        int entry = _entryPoint;
        for (int level = _maxLevel; level > 0; level--)
        {
            entry = GreedySearchLayer(query, entry, level, scratch);
        }

        List<(int Index, float Distance)> candidates = SearchLayer(query, entry, ef, 0, scratch);
        RescoreExact(query, candidates, scratch);
        return TakeHits(candidates, k, scratch);
    }

    private ImmutableArray<AnnExactHit> TakeHits(List<(int Index, float Distance)> candidates, int k, SearchScratch scratch)
    {
        // Sorts by distance with ids as the tie-break, so equal scores come back in ascending id
        // order. Disallowed ids are skipped, and each hit's score is the negated distance.
        Node[] nodes = Volatile.Read(ref _nodes);
        candidates.Sort(
            (left, right) =>
            {
                int byDistance = left.Distance.CompareTo(right.Distance);
                return byDistance != 0 ? byDistance : nodes[left.Index].Id.CompareTo(nodes[right.Index].Id);
            });

        int take = Math.Min(k, candidates.Count);
        AnnExactHit[] hits = new AnnExactHit[take];
        int count = 0;
        for (int i = 0; i < candidates.Count && count < take; i++)
        {
            (int index, float distance) = candidates[i];
            ulong id = nodes[index].Id;
            if (scratch.AllowIds is not null && !scratch.AllowIds.Contains(id))
            {
                continue;
            }

            hits[count++] = new(id, -distance);
        }

        // A full array is wrapped without copying; a short one is copied to its used length.
        return count == hits.Length
            ? ImmutableCollectionsMarshal.AsImmutableArray(hits)
            : ImmutableArray.Create(hits.AsSpan(0, count));
    }

    private int GreedySearchLayer(ReadOnlySpan<float> query, int entry, int level) =>
        GreedySearchLayer(query, entry, level, _scratch);

    /// <summary>
    /// Hill-climbs from the entry, moving to the closest strictly better neighbor until none
    /// improves, then returns that slot.
    /// </summary>
    private int GreedySearchLayer(ReadOnlySpan<float> query, int entry, int level, SearchScratch scratch)
    {
        BindScratchGraph(scratch);
        int current = entry;
        float currentDistance = Score(query, scratch, entry);
        while (true)
        {
            (int next, float nextDistance) = ClosestNeighbor(query, current, level, scratch, currentDistance);
            if (next == current)
            {
                return current;
            }

            current = next;
            currentDistance = nextDistance;
        }
    }

    private (int Index, float Distance) ClosestNeighbor(
        ReadOnlySpan<float> query,
        int current,
        int level,
        SearchScratch scratch,
        float best)
    {
        // Starts from the current distance, so equal distances never move the walk. Dead neighbors
        // are skipped unless the scratch assumes every slot is live.
        ReadOnlySpan<int> neighbors = FrozenNeighbors(scratch, current, level);
        int bestIndex = current;
        float bestDist = best;
        for (int j = 0; j < neighbors.Length; j++)
        {
            int neighbor = neighbors[j];
            if (!scratch.AssumeLive && !IsAlive(neighbor, scratch))
            {
                continue;
            }

            float d = Score(query, scratch, neighbor);
            if (d < bestDist)
            {
                bestDist = d;
                bestIndex = neighbor;
            }
        }

        return (bestIndex, bestDist);
    }

    private List<(int Index, float Distance)> SearchLayer(ReadOnlySpan<float> query, int entry, int ef, int level) =>
        SearchLayer(query, entry, ef, level, _scratch);

    private List<(int Index, float Distance)> SearchLayer(
        ReadOnlySpan<float> query,
        int entry,
        int ef,
        int level,
        SearchScratch scratch)
    {
        // Uses two heaps: candidates ordered closest-first, and the result set W ordered
        // farthest-first and held at ef. The entry is always expanded, but joins W only if
        // allowed.
        BindScratchGraph(scratch);
        BeginVisit(scratch, Math.Max(_nodeCount, scratch.Published));
        ResetSearchHeaps(scratch, ef);

        TryMarkVisited(scratch, entry);
        float entryDist = Score(query, scratch, entry);
        MinPush(scratch, entry, entryDist);
        int wCount = 0;
        float farthest = entryDist;
        if (scratch.AllowIds is null || IsAllowed(scratch, entry))
        {
            MaxPush(scratch, entry, entryDist);
            wCount = 1;
        }

        // Stops once the closest open candidate is farther than W's worst and W is full.
        // Candidates that fail the allow filter are still expanded as stepping stones.
        while (scratch.CandCount > 0)
        {
            if (scratch.CandKey[0] > farthest && wCount >= ef)
            {
                break;
            }

            int candidateNode = scratch.CandNode[0];
            MinPop(scratch);
            ExpandSearchNode(query, candidateNode, level, ef, scratch, ref wCount, ref farthest);
        }

        // The returned list is the scratch's reusable drain buffer in farthest-first order; the
        // next search on the same scratch overwrites it.
        return DrainWMaxHeap(scratch, wCount);
    }

    private static void BeginVisit(SearchScratch scratch, int nodeCount)
    {
        // Stamps grow to cover the visit range, then a byte generation marks this search. After
        // 255 searches the byte wraps to 0; all stamps are cleared and the generation restarts at
        // 1, so old marks cannot match.
        if (scratch.VisitStamp.Length < nodeCount)
        {
            Array.Resize(ref scratch.VisitStamp, Math.Max(nodeCount, Math.Max(16, scratch.VisitStamp.Length * 2)));
        }

        scratch.VisitGeneration++;
        if (scratch.VisitGeneration == 0)
        {
            Array.Clear(scratch.VisitStamp);
            scratch.VisitGeneration = 1;
        }
    }

    private static bool TryMarkVisited(SearchScratch scratch, int nodeIndex)
    {
        // Out-of-range slots are reported as not newly visited.
        if ((uint)nodeIndex >= (uint)scratch.VisitStamp.Length)
        {
            return false;
        }

        if (scratch.VisitStamp[nodeIndex] == scratch.VisitGeneration)
        {
            return false;
        }

        scratch.VisitStamp[nodeIndex] = scratch.VisitGeneration;
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool TryMarkVisitedUnchecked(SearchScratch scratch, int nodeIndex)
    {
        if (scratch.VisitStamp[nodeIndex] == scratch.VisitGeneration)
        {
            return false;
        }

        scratch.VisitStamp[nodeIndex] = scratch.VisitGeneration;
        return true;
    }


    private void ExpandSearchNode(
        ReadOnlySpan<float> query,
        int nodeIndex,
        int level,
        int ef,
        SearchScratch scratch,
        ref int wCount,
        ref float farthest)
    {
        Node[] nodes = scratch.Nodes;
        if ((uint)nodeIndex >= (uint)nodes.Length)
        {
            return;
        }

        ReadOnlySpan<int> neighbors = FrozenNeighbors(scratch, nodeIndex, level);
        // L2 scores one neighbor at a time. Every other metric takes the paired paths: int8 when
        // the scratch is quantized, float inner product otherwise.
        if (_metric == AnnMetric.L2)
        {
            ExpandSearchNodeScalar(query, neighbors, ef, scratch, ref wCount, ref farthest);
            return;
        }

        if (scratch.UseQuant)
        {
            ExpandSearchNodeSq8x2(neighbors, ef, scratch, ref wCount, ref farthest);
        }
        else
        {
            ExpandSearchNodeIp2(query, neighbors, ef, scratch, ref wCount, ref farthest);
        }
    }

    private void ExpandSearchNodeScalar(
        ReadOnlySpan<float> query,
        ReadOnlySpan<int> neighbors,
        int ef,
        SearchScratch scratch,
        ref int wCount,
        ref float farthest)
    {
        Node[] nodes = scratch.Nodes;
        int stride = scratch.Stride;
        for (int j = 0; j < neighbors.Length; j++)
        {
            // Prefetches the next two neighbors' rows while the current one is scored.
            PrefetchIfNeeded(scratch, nodes, neighbors, j, stride);
            int neighbor = neighbors[j];
            if (!TryTakeNeighbor(scratch, neighbor))
            {
                continue;
            }

            OfferCandidate(scratch, neighbor, Score(query, scratch, neighbor), ef, ref wCount, ref farthest);
        }
    }

    private void ExpandSearchNodeIp2(
        ReadOnlySpan<float> query,
        ReadOnlySpan<int> neighbors,
        int ef,
        SearchScratch scratch,
        ref int wCount,
        ref float farthest)
    {
        Node[] nodes = scratch.Nodes;
        int stride = scratch.Stride;
        int pendingNeighbor = -1;
        for (int j = 0; j < neighbors.Length; j++)
        {
            PrefetchIfNeeded(scratch, nodes, neighbors, j, stride);
            int neighbor = neighbors[j];
            if (!TryTakeNeighbor(scratch, neighbor))
            {
                continue;
            }

            // An accepted neighbor is held until a second arrives, so both are scored in one
            // two-row call; an odd one left at the end is scored alone.
            if (pendingNeighbor < 0)
            {
                pendingNeighbor = neighbor;
                continue;
            }

            OfferIpPair(query, pendingNeighbor, neighbor, ef, scratch, ref wCount, ref farthest);
            pendingNeighbor = -1;
        }

        if (pendingNeighbor >= 0)
        {
            OfferCandidate(
                scratch,
                pendingNeighbor,
                Score(query, scratch, pendingNeighbor),
                ef,
                ref wCount,
                ref farthest);
        }
    }

    private void ExpandSearchNodeSq8x2(
        ReadOnlySpan<int> neighbors,
        int ef,
        SearchScratch scratch,
        ref int wCount,
        ref float farthest)
    {
        Node[] nodes = scratch.Nodes;
        int stride = scratch.Stride;
        int pendingNeighbor = -1;
        for (int j = 0; j < neighbors.Length; j++)
        {
            PrefetchIfNeeded(scratch, nodes, neighbors, j, stride);
            int neighbor = neighbors[j];
            if (!TryTakeNeighbor(scratch, neighbor))
            {
                continue;
            }

            if (pendingNeighbor < 0)
            {
                pendingNeighbor = neighbor;
                continue;
            }

            OfferSq8Pair(pendingNeighbor, neighbor, ef, scratch, ref wCount, ref farthest);
            pendingNeighbor = -1;
        }

        if (pendingNeighbor >= 0)
        {
            OfferCandidate(
                scratch,
                pendingNeighbor,
                QuantDistance(scratch, pendingNeighbor),
                ef,
                ref wCount,
                ref farthest);
        }
    }

    /// <summary>
    /// Scores two slots against the query code in one call, then offers each with its own scale.
    /// </summary>
    private static void OfferSq8Pair(
        int first,
        int second,
        int ef,
        SearchScratch scratch,
        ref int wCount,
        ref float farthest)
    {
        int dim = scratch.Stride;
        ResolveSq8Row(scratch, first, out int firstOffset, out float firstScale);
        ResolveSq8Row(scratch, second, out int secondOffset, out float secondScale);
        AnnDistance.DotSbytes2Unchecked(
            scratch.QueryQuant.AsSpan(0, dim),
            scratch.Quantized.AsSpan(firstOffset, dim),
            scratch.Quantized.AsSpan(secondOffset, dim),
            out int firstDot,
            out int secondDot);
        float queryScale = scratch.QueryScale;
        OfferCandidate(scratch, first, -(queryScale * firstScale * firstDot), ef, ref wCount, ref farthest);
        OfferCandidate(scratch, second, -(queryScale * secondScale * secondDot), ef, ref wCount, ref farthest);
    }

    /// <summary>
    /// Uses the copied offset and scale arrays when they cover the slot, and falls back to the node
    /// for slots appended later.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void ResolveSq8Row(SearchScratch scratch, int node, out int offset, out float scale)
    {
        int[] off = scratch.QueryOff;
        if ((uint)node < (uint)off.Length)
        {
            offset = off[node];
            scale = scratch.QuantScale[node];
            return;
        }

        ref Node n = ref scratch.Nodes[node];
        offset = n.EmbeddingOffset;
        scale = n.QuantScale;
    }

    /// <summary>
    /// Offset lookup with the same fallback, used for prefetching.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Sq8Offset(SearchScratch scratch, Node[] nodes, int node)
    {
        int[] off = scratch.QueryOff;
        return (uint)node < (uint)off.Length ? off[node] : nodes[node].EmbeddingOffset;
    }

    private static void OfferIpPair(
        ReadOnlySpan<float> query,
        int first,
        int second,
        int ef,
        SearchScratch scratch,
        ref int wCount,
        ref float farthest)
    {
        AnnDistance.InnerProduct2Unchecked(
            query,
            ScratchRow(scratch, first),
            ScratchRow(scratch, second),
            out float firstDot,
            out float secondDot);
        OfferCandidate(scratch, first, -firstDot, ef, ref wCount, ref farthest);
        OfferCandidate(scratch, second, -secondDot, ef, ref wCount, ref farthest);
    }

    /// <summary>
    /// Float row of a slot, taken from whichever store the scratch bound.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ReadOnlySpan<float> ScratchRow(SearchScratch scratch, int nodeIndex)
    {
        int offset = scratch.Nodes[nodeIndex].EmbeddingOffset;
        return scratch.MappedBase != 0
            ? MappedRow(scratch.MappedBase, offset, scratch.Stride)
            : scratch.Embeddings.AsSpan(offset, scratch.Stride);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void PrefetchIfNeeded(
        SearchScratch scratch,
        Node[] nodes,
        ReadOnlySpan<int> neighbors,
        int i,
        int stride)
    {
        PrefetchAt(scratch, nodes, neighbors, i + 1, stride);
        PrefetchAt(scratch, nodes, neighbors, i + 2, stride);
    }

    /// <summary>
    /// Out-of-range positions or slots are ignored. Mapped prefetch receives the published row
    /// extent as its limit.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void PrefetchAt(
        SearchScratch scratch,
        Node[] nodes,
        ReadOnlySpan<int> neighbors,
        int i,
        int stride)
    {
        if ((uint)i >= (uint)neighbors.Length)
        {
            return;
        }

        int neighbor = neighbors[i];
        if ((uint)neighbor >= (uint)nodes.Length)
        {
            return;
        }

        int offset = Sq8Offset(scratch, nodes, neighbor);
        if (scratch.UseQuant)
        {
            AnnPrefetch.Quantized(scratch.Quantized, offset, stride);
            return;
        }

        if (scratch.Frozen && scratch.MappedBase != 0)
        {
            AnnPrefetch.EmbeddingMapped(scratch.MappedBase, offset, stride, scratch.Published * stride);
        }
        else
        {
            AnnPrefetch.Embedding(scratch.Embeddings, offset, stride);
        }
    }

    /// <summary>
    /// True when there is no filter; otherwise the slot must exist and its id must be in the set.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsAllowed(SearchScratch scratch, int nodeIndex)
    {
        if (scratch.AllowIds is null)
        {
            return true;
        }

        Node[] nodes = scratch.Nodes;
        return (uint)nodeIndex < (uint)nodes.Length && scratch.AllowIds.Contains(nodes[nodeIndex].Id);
    }

    /// <summary>
    /// Example with ef 2: W holds 1.0 and 3.0, so farthest is 3.0. Offering 2.0 pushes it and W
    /// grows to 3; then 3.0 is popped and farthest becomes 2.0. Once W is full, a distance not
    /// below farthest is dropped.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void OfferCandidate(
        SearchScratch scratch,
        int neighbor,
        float dist,
        int ef,
        ref int wCount,
        ref float farthest)
    {
        if (dist >= farthest && wCount >= ef)
        {
            return;
        }

        // Every accepted neighbor joins the candidate heap, but only allowed ones enter W and move
        // farthest.
        MinPush(scratch, neighbor, dist);
        if (scratch.AllowIds is not null && !IsAllowed(scratch, neighbor))
        {
            return;
        }

        MaxPush(scratch, neighbor, dist);
        wCount++;
        if (dist > farthest)
        {
            farthest = dist;
        }

        if (wCount <= ef)
        {
            return;
        }

        MaxPop(scratch);
        wCount--;
        if (scratch.WHeapCount > 0)
        {
            farthest = scratch.WKey[0];
        }
    }

    /// <summary>
    /// Rejects out-of-range slots and, unless liveness is assumed, dead ones. It then claims the
    /// slot so it is scored once per search.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool TryTakeNeighbor(SearchScratch scratch, int neighbor) =>
        (uint)neighbor < (uint)scratch.VisitStamp.Length
        && (scratch.AssumeLive || IsAlive(neighbor, scratch))
        && TryMarkVisitedUnchecked(scratch, neighbor);

    /// <summary>
    /// Pops W until empty, so the list ends up in descending distance.
    /// </summary>
    private static List<(int Index, float Distance)> DrainWMaxHeap(SearchScratch scratch, int capacityHint)
    {
        List<(int, float)> drain = scratch.Drain;
        drain.Clear();
        if (drain.Capacity < capacityHint)
        {
            drain.Capacity = capacityHint;
        }

        while (scratch.WHeapCount > 0)
        {
            drain.Add((scratch.WNode[0], scratch.WKey[0]));
            MaxPop(scratch);
        }

        return drain;
    }

    private List<int> SelectNeighbors(
        List<(int Index, float Distance)> nearest,
        int mMax,
        ReadOnlySpan<float> baseEmbedding,
        int level,
        bool allowExtend,
        bool newestOnly = false) =>
        SelectNeighbors(nearest, mMax, baseEmbedding, level, allowExtend, newestOnly, _scratch);

    private List<int> SelectNeighbors(
        List<(int Index, float Distance)> nearest,
        int mMax,
        ReadOnlySpan<float> baseEmbedding,
        int level,
        bool allowExtend,
        bool newestOnly,
        SearchScratch scratch) =>
        SelectNeighbors(nearest, mMax, baseEmbedding, level, allowExtend, newestOnly, scratch, scratch.Selected);

    private List<int> SelectNeighbors(
        List<(int Index, float Distance)> nearest,
        int mMax,
        ReadOnlySpan<float> baseEmbedding,
        int level,
        bool allowExtend,
        bool newestOnly,
        SearchScratch scratch,
        List<int> dest)
    {
        // Extension swaps in the scratch's extended list, which is then sorted ascending here;
        // without extension the caller's list is sorted in place.
        if (allowExtend)
        {
            nearest = ExtendCandidateSet(nearest, baseEmbedding, level, ExtendedCandidateCap, newestOnly, scratch);
        }

        nearest.Sort((left, right) => left.Distance.CompareTo(right.Distance));
        BindScratchGraph(scratch);
        List<int> selected = dest;
        selected.Clear();
        // Without keep-pruned, when fewer live candidates than mMax exist they are all taken and
        // the diversity test is skipped. Otherwise the diversity test picks up to mMax, and
        // keep-pruned fills any remaining room with the closest leftovers.
        if (!_parameters.KeepPrunedConnections && AliveCandidateCount(nearest, scratch) < mMax)
        {
            TakeAllAlive(nearest, scratch, selected);
            return selected;
        }

        TakeDiverse(nearest, mMax, scratch, selected);
        if (_parameters.KeepPrunedConnections && selected.Count < mMax)
        {
            FillLeftovers(nearest, mMax, scratch, selected);
        }

        return selected;
    }

    private static int AliveCandidateCount(List<(int Index, float Distance)> nearest, SearchScratch scratch)
    {
        // Counts candidates that pass IsAlive against the scratch's published count.
        int count = 0;
        foreach ((int index, float _) in nearest)
        {
            if (IsAlive(index, scratch))
            {
                count++;
            }
        }

        return count;
    }

    private static void TakeAllAlive(List<(int Index, float Distance)> nearest, SearchScratch scratch, List<int> selected)
    {
        foreach ((int index, float _) in nearest)
        {
            if (IsAlive(index, scratch))
            {
                selected.Add(index);
            }
        }
    }

    private static void TakeClosest(
        List<(int Index, float Distance)> nearest,
        int reserved,
        SearchScratch scratch,
        List<int> selected)
    {
        foreach ((int index, float _) in nearest)
        {
            if (selected.Count >= reserved)
            {
                return;
            }

            if (IsAlive(index, scratch) && !selected.Contains(index))
            {
                selected.Add(index);
            }
        }
    }

    private void TakeDiverse(
        List<(int Index, float Distance)> nearest,
        int mMax,
        SearchScratch scratch,
        List<int> selected)
    {
        // Walks candidates closest-first and keeps one only if IsDiverse accepts it against those
        // already chosen.
        foreach ((int index, float distance) in nearest)
        {
            if (selected.Count >= mMax)
            {
                return;
            }

            if (selected.Contains(index) || !IsAlive(index, scratch))
            {
                continue;
            }

            if (IsDiverse(scratch, selected, index, distance))
            {
                selected.Add(index);
            }
        }
    }

    private static void FillLeftovers(
        List<(int Index, float Distance)> nearest,
        int mMax,
        SearchScratch scratch,
        List<int> selected)
    {
        // Adds live leftovers in ascending distance until mMax is reached.
        foreach ((int index, float _) in nearest)
        {
            if (selected.Count >= mMax)
            {
                return;
            }

            if (IsAlive(index, scratch) && !selected.Contains(index))
            {
                selected.Add(index);
            }
        }
    }

    private bool IsDiverse(SearchScratch scratch, List<int> selected, int nodeIndex, float distanceToQuery)
    {
        // A candidate is kept only when it is at least as far from every chosen neighbor as from
        // the base. Example for cosine: a candidate at distance -0.90 from the base has inner
        // product 0.95 with a chosen one. That gives -0.95 < -0.90, so it is dropped.
        ReadOnlySpan<float> candidate = ScratchRow(scratch, nodeIndex);
        if (_metric == AnnMetric.Cosine && selected.Count >= 2)
        {
            return IsDiverseCosinePaired(scratch, selected, candidate, distanceToQuery);
        }

        foreach (int chosen in selected)
        {
            if (Distance(candidate, ScratchRow(scratch, chosen)) < distanceToQuery)
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsDiverseCosinePaired(
        SearchScratch scratch,
        List<int> selected,
        ReadOnlySpan<float> candidate,
        float distanceToQuery)
    {
        // Checks chosen neighbors two at a time, then any odd last one alone; the negated inner
        // product matches Distance for cosine.
        int count = selected.Count;
        int j = 0;
        for (; j + 1 < count; j += 2)
        {
            AnnDistance.InnerProduct2Unchecked(
                candidate,
                ScratchRow(scratch, selected[j]),
                ScratchRow(scratch, selected[j + 1]),
                out float firstDot,
                out float secondDot);
            if (-firstDot < distanceToQuery || -secondDot < distanceToQuery)
            {
                return false;
            }
        }

        return j >= count || DistanceCosine(candidate, ScratchRow(scratch, selected[j])) >= distanceToQuery;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float DistanceCosine(ReadOnlySpan<float> a, ReadOnlySpan<float> b) =>
        -AnnDistance.InnerProductUnchecked(a, b);

    private void BindScratchGraph(SearchScratch scratch)
    {
        // Snapshots every shared array and count into the scratch, so one search keeps using the
        // same references even if the index swaps arrays meanwhile.
        scratch.Nodes = Volatile.Read(ref _nodes);
        scratch.Embeddings = Volatile.Read(ref _embeddings);
        scratch.MappedBase = _mappedBase;
        scratch.Quantized = Volatile.Read(ref _quantized);
        scratch.Stride = _embeddingStride;
        scratch.Published = Volatile.Read(ref _publishedCount);
        scratch.QueryL0Off = Volatile.Read(ref _queryL0Off);
        scratch.QueryL0 = Volatile.Read(ref _queryL0);
        scratch.QueryOff = Volatile.Read(ref _queryOff);
        scratch.QuantScale = Volatile.Read(ref _queryScale);
    }

    /// <summary>
    /// Example: EfConstruction 200 and M 16 give 200.
    /// </summary>
    internal int ExtendedCandidateCap => Math.Max(_parameters.EfConstruction, _parameters.M * 2);

    internal List<(int Index, float Distance)> ExtendCandidateSet(
        List<(int Index, float Distance)> candidates,
        ReadOnlySpan<float> baseEmbedding,
        int level,
        int cap,
        bool newestOnly = false) =>
        ExtendCandidateSet(candidates, baseEmbedding, level, cap, newestOnly, _scratch);

    private List<(int Index, float Distance)> ExtendCandidateSet(
        List<(int Index, float Distance)> candidates,
        ReadOnlySpan<float> baseEmbedding,
        int level,
        int cap,
        bool newestOnly,
        SearchScratch scratch)
    {
        // Empty input is returned as is; a cap below 1 falls back to the default cap.
        if (candidates.Count == 0)
        {
            return candidates;
        }

        if (cap < 1)
        {
            cap = ExtendedCandidateCap;
        }

        HashSet<int> seen = scratch.ExtendSeen;
        List<(int Index, float Distance)> extended = scratch.Extended;
        seen.Clear();
        extended.Clear();

        SeedExtended(candidates, seen, extended);
        ExpandExtended(baseEmbedding, level, newestOnly, seen, extended);

        // Over the cap, the list is sorted ascending and cut down to the cap closest entries.
        if (extended.Count > cap)
        {
            extended.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            extended.RemoveRange(cap, extended.Count - cap);
        }

        return extended;
    }

    private static void SeedExtended(
        List<(int Index, float Distance)> candidates,
        HashSet<int> seen,
        List<(int Index, float Distance)> extended)
    {
        foreach ((int i, float d) in candidates)
        {
            if (seen.Add(i))
            {
                extended.Add((i, d));
            }
        }
    }

    private void ExpandExtended(
        ReadOnlySpan<float> baseEmbedding,
        int level,
        bool newestOnly,
        HashSet<int> seen,
        List<(int Index, float Distance)> extended)
    {
        // Only the original candidates expand, not ones added here. With newestOnly just the last
        // one does; in pruning that is the most recently appended edge.
        int tail = extended.Count;
        int start = newestOnly ? Math.Max(0, tail - 1) : 0;
        Node[] nodes = Volatile.Read(ref _nodes);
        for (int j = start; j < tail; j++)
        {
            int idx = extended[j].Index;
            if (!IsAlive(idx) || (uint)idx >= (uint)nodes.Length)
            {
                continue;
            }

            // Reads packs with the checked reader and liveness against the index's published
            // count. Additions are scored in float against the base row.
            ReadOnlySpan<int> neighbors = nodes[idx].NeighborsAt(level, frozen: false);
            for (int i = 0; i < neighbors.Length; i++)
            {
                int n = neighbors[i];
                if (!IsAlive(n) || !seen.Add(n))
                {
                    continue;
                }

                extended.Add((n, Distance(baseEmbedding, EmbeddingOf(nodes[n]))));
            }
        }
    }

    private void PruneNeighbors(int nodeIndex, int level, int mMax, SearchScratch scratch)
    {
        // Reverse-prune runs while other builders spawn queries that share the calling thread's
        // cached scratch; must score f32 against a full candidate set, not a partial SQ8 frontier.
        scratch.UseQuant = false;
        BindScratchGraph(scratch);
        // Rescores the slot's current list, selects at most mMax, and overwrites the list; callers
        // hold the slot's stripe lock.
        Node node = _nodes[nodeIndex];
        ScoreNeighbors(node, node.SpanAt(level), scratch);
        SelectNeighbors(
            scratch.Scored,
            mMax,
            EmbeddingOf(node),
            level,
            _parameters.ExtendPrune,
            newestOnly: true,
            scratch: scratch);
        node.Assign(level, CollectionsMarshal.AsSpan(scratch.Selected));
    }

    private void ScoreNeighbors(Node node, ReadOnlySpan<int> neighbors, SearchScratch scratch)
    {
        // Skips dead neighbors and scores the rest in float against the slot's own row.
        List<(int Index, float Distance)> scored = scratch.Scored;
        scored.Clear();
        ReadOnlySpan<float> stored = EmbeddingOf(node);
        foreach (int nb in neighbors)
        {
            if (!IsAlive(nb, scratch))
            {
                continue;
            }

            scored.Add((nb, Distance(stored, ScratchRow(scratch, nb))));
        }
    }

    private void RescoreExact(ReadOnlySpan<float> query, List<(int Index, float Distance)> candidates, SearchScratch scratch)
    {
        // Replaces the beam's approximate distances with exact ones. Cosine uses paired inner
        // products; other metrics use the negated metric score.
        if (_metric == AnnMetric.Cosine)
        {
            RescoreExactUnitCosine(query, candidates, scratch);
            return;
        }

        Node[] nodes = Volatile.Read(ref _nodes);
        float[] embeddings = Volatile.Read(ref _embeddings);
        int stride = _embeddingStride;
        nint mappedBase = _mappedBase;
        AnnMetric metric = _metric;
        for (int i = 0; i < candidates.Count; i++)
        {
            int nodeIndex = candidates[i].Index;
            ReadOnlySpan<float> row = mappedBase == 0
                ? embeddings.AsSpan(nodes[nodeIndex].EmbeddingOffset, stride)
                : MappedRow(mappedBase, nodes[nodeIndex].EmbeddingOffset, stride);
            candidates[i] = (nodeIndex, -AnnDistance.ScoreUnchecked(metric, query, row));
        }
    }

    private void RescoreExactUnitCosine(
        ReadOnlySpan<float> query,
        List<(int Index, float Distance)> candidates,
        SearchScratch scratch)
    {
        int count = candidates.Count;
        int j = 0;
        // Pairs rows for the two-row inner product; an odd last candidate is scored alone.
        for (; j + 1 < count; j += 2)
        {
            int first = candidates[j].Index;
            int second = candidates[j + 1].Index;
            AnnDistance.InnerProduct2Unchecked(
                query,
                ScratchRow(scratch, first),
                ScratchRow(scratch, second),
                out float firstDot,
                out float secondDot);
            candidates[j] = (first, -firstDot);
            candidates[j + 1] = (second, -secondDot);
        }

        if (j < count)
        {
            int nodeIndex = candidates[j].Index;
            candidates[j] = (nodeIndex, -AnnDistance.InnerProductUnchecked(query, ScratchRow(scratch, nodeIndex)));
        }
    }

    private static void CopyNeighborSnap(Node node, int level, int count, SearchScratch scratch)
    {
        // The snapshot buffer only grows, to at least 64 entries.
        if (scratch.NeighborSnap.Length < count)
        {
            scratch.NeighborSnap = new int[Math.Max(count, ParallelBuildFloor)];
        }

        node.CopyLevel(level, scratch.NeighborSnap.AsSpan(0, count));
    }

    private bool TryAssignIfUnchanged(int neighbor, int level, int snapCount, SearchScratch scratch)
    {
        // Commits the pruned list only if the slot's list still equals the snapshot in length and
        // content. Otherwise another thread changed the list, and the caller prunes again.
        using (NeighborStripe(neighbor).EnterScope())
        {
            Node node = _nodes[neighbor];
            if (node.CountAt(level) != snapCount || !node.SameLevelPrefix(level, scratch.NeighborSnap, snapCount))
            {
                return false;
            }

            node.Assign(level, CollectionsMarshal.AsSpan(scratch.Selected));
            return true;
        }
    }

    private void PruneFromSnapshot(int neighbor, int level, int mMax, int snapCount, SearchScratch scratch)
    {
        // Reverse-prune runs while other builders spawn queries that share the calling thread's
        // cached scratch; must score f32 against a full candidate set, not a partial SQ8 frontier.
        scratch.UseQuant = false;
        BindScratchGraph(scratch);
        // Pruning is computed outside the lock on the snapshot taken at append time.
        // TryAssignIfUnchanged then commits it, or PruneIfOverCapacity redoes it under the lock.
        Node node = _nodes[neighbor];
        ScoreNeighbors(node, scratch.NeighborSnap.AsSpan(0, snapCount), scratch);
        SelectNeighbors(
            scratch.Scored,
            mMax,
            EmbeddingOf(node),
            level,
            _parameters.ExtendPrune,
            newestOnly: true,
            scratch: scratch);
        if (!TryAssignIfUnchanged(neighbor, level, snapCount, scratch))
        {
            PruneIfOverCapacity(neighbor, level, mMax, scratch);
        }
    }

    private void PruneIfOverCapacity(int neighbor, int level, int mMax, SearchScratch scratch)
    {
        // Prunes again under the stripe lock only if the list is still over capacity.
        using (NeighborStripe(neighbor).EnterScope())
        {
            if (_nodes[neighbor].CountAt(level) > mMax)
            {
                PruneNeighbors(neighbor, level, mMax, scratch);
            }
        }
    }

    /// <summary>
    /// A quantized scratch uses the int8 score. Otherwise cosine is a negated inner product on the
    /// bound row, and other metrics go through Distance.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private float Score(ReadOnlySpan<float> query, SearchScratch scratch, int nodeIndex)
    {
        if (scratch.UseQuant)
        {
            return QuantDistance(scratch, nodeIndex);
        }

        int offset = scratch.Nodes[nodeIndex].EmbeddingOffset;
        ReadOnlySpan<float> stored = scratch.MappedBase == 0
            ? scratch.Embeddings.AsSpan(offset, scratch.Stride)
            : MappedRow(scratch.MappedBase, offset, scratch.Stride);
        return _metric == AnnMetric.Cosine
            ? -AnnDistance.InnerProductUnchecked(query, stored)
            : Distance(query, stored);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private ReadOnlySpan<float> EmbeddingRow(int offset, int stride) =>
        _mappedBase != 0
            ? MappedRow(_mappedBase, offset, stride)
            : Volatile.Read(ref _embeddings).AsSpan(offset, stride);

    /// <summary>
    /// Builds a span over native memory without bounds checks; offsets are range-checked against
    /// the mapped float count when inserted or imported.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe ReadOnlySpan<float> MappedRow(nint slab, int offset, int stride)
    {
        return new ReadOnlySpan<float>((float*)slab + offset, stride);
    }

    /// <summary>
    /// Lower is closer for every metric: cosine negates the inner product, and other metrics negate
    /// the catalog score. A scoring error throws InvalidOperationException.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private float Distance(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        if (_metric == AnnMetric.Cosine)
        {
            return -AnnDistance.InnerProductUnchecked(a, b);
        }

        return AnnDistance.TryScore(_metric, a, b).IsSuccess(out float score, out IError error)
            ? -score
            : throw new InvalidOperationException(error.Message);
    }

    /// <summary>
    /// Fixed 8-byte prefix written by TryExportGraph and compared by TryReadGraphHeader.
    /// </summary>
    private static readonly byte[] GraphMagic = "HNSWG1\0\0"u8.ToArray();

    private bool IsAlive(int index)
    {
        return IsAlive(index, Volatile.Read(ref _publishedCount), Volatile.Read(ref _nodes));
    }

    private static bool IsAlive(int index, SearchScratch scratch)
    {
        return IsAlive(index, scratch.Published, scratch.Nodes);
    }

    /// <summary>
    /// Live means below the published count, inside the array, and not deleted.
    /// </summary>
    private static bool IsAlive(int index, int published, Node[] nodes)
    {
        return (uint)index < (uint)published
               && (uint)index < (uint)nodes.Length
               && !nodes[index].IsDeleted;
    }

    private static void ResetSearchHeaps(SearchScratch scratch, int ef)
    {
        // The candidate heap starts at 2ef + 8 slots and W at ef + 8; pushes grow them further if
        // needed.
        EnsureHeap(ref scratch.CandNode, ref scratch.CandKey, ef * 2 + 8);
        EnsureHeap(ref scratch.WNode, ref scratch.WKey, ef + 8);
        scratch.CandCount = 0;
        scratch.WHeapCount = 0;
    }

    private static void EnsureHeap(ref int[] nodes, ref float[] keys, int need)
    {
        if (nodes.Length >= need)
        {
            return;
        }

        int size = Math.Max(need, Math.Max(16, nodes.Length * 2));
        Array.Resize(ref nodes, size);
        Array.Resize(ref keys, size);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void MinPush(SearchScratch scratch, int node, float key)
    {
        // Grows by doubling when the next index equals the capacity, then sifts up.
        int[] heapNodes = scratch.CandNode;
        float[] heapKeys = scratch.CandKey;
        int i = scratch.CandCount++;
        if (i == heapNodes.Length)
        {
            EnsureHeap(ref scratch.CandNode, ref scratch.CandKey, i + 1);
            heapNodes = scratch.CandNode;
            heapKeys = scratch.CandKey;
        }

        SiftUpMin(heapNodes, heapKeys, i, node, key);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void MaxPush(SearchScratch scratch, int node, float key)
    {
        int[] heapNodes = scratch.WNode;
        float[] heapKeys = scratch.WKey;
        int i = scratch.WHeapCount++;
        if (i == heapNodes.Length)
        {
            EnsureHeap(ref scratch.WNode, ref scratch.WKey, i + 1);
            heapNodes = scratch.WNode;
            heapKeys = scratch.WKey;
        }

        SiftUpMax(heapNodes, heapKeys, i, node, key);
    }

    /// <summary>
    /// Hole-based sift: parents move down into the hole until the key's place is found, then the
    /// entry is written once.
    /// </summary>
    private static void SiftUpMin(int[] nodes, float[] keys, int i, int node, float key)
    {
        while (i > 0)
        {
            int parent = (i - 1) >> 1;
            if (keys[parent] <= key)
            {
                break;
            }

            nodes[i] = nodes[parent];
            keys[i] = keys[parent];
            i = parent;
        }

        nodes[i] = node;
        keys[i] = key;
    }

    private static void SiftUpMax(int[] nodes, float[] keys, int i, int node, float key)
    {
        while (i > 0)
        {
            int parent = (i - 1) >> 1;
            if (keys[parent] >= key)
            {
                break;
            }

            nodes[i] = nodes[parent];
            keys[i] = keys[parent];
            i = parent;
        }

        nodes[i] = node;
        keys[i] = key;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void MinPop(SearchScratch scratch)
    {
        // Moves the last entry into the root and sifts it down; popping the only entry just drops
        // the count.
        int count = --scratch.CandCount;
        if (count <= 0)
        {
            return;
        }

        SiftDownMin(scratch.CandNode, scratch.CandKey, count, scratch.CandNode[count], scratch.CandKey[count]);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void MaxPop(SearchScratch scratch)
    {
        int count = --scratch.WHeapCount;
        if (count <= 0)
        {
            return;
        }

        SiftDownMax(scratch.WNode, scratch.WKey, count, scratch.WNode[count], scratch.WKey[count]);
    }

    private static void SiftDownMin(int[] nodes, float[] keys, int count, int node, float key)
    {
        // Follows the smaller child while it is below the moving key.
        int i = 0;
        while (true)
        {
            int l = (i << 1) + 1;
            if (l >= count)
            {
                break;
            }

            int c = l;
            int r = l + 1;
            if (r < count && keys[r] < keys[l])
            {
                c = r;
            }

            if (keys[c] >= key)
            {
                break;
            }

            nodes[i] = nodes[c];
            keys[i] = keys[c];
            i = c;
        }

        nodes[i] = node;
        keys[i] = key;
    }

    private static void SiftDownMax(int[] nodes, float[] keys, int count, int node, float key)
    {
        // Follows the larger child while it is above the moving key.
        int i = 0;
        while (true)
        {
            int l = (i << 1) + 1;
            if (l >= count)
            {
                break;
            }

            int c = l;
            int r = l + 1;
            if (r < count && keys[r] > keys[l])
            {
                c = r;
            }

            if (keys[c] <= key)
            {
                break;
            }

            nodes[i] = nodes[c];
            keys[i] = keys[c];
            i = c;
        }

        nodes[i] = node;
        keys[i] = key;
    }

    /// <summary>
    /// Node is a struct, so copies share the edge pack but not IsDeleted or QuantScale; code that
    /// changes those fields writes through the array slot or a ref.
    /// </summary>
    private struct Node
    {
        private readonly ulong _id;
        private readonly int _embeddingOffset;
        internal float QuantScale;

        private readonly EdgePack? _pack;
        private bool _isDeleted;
        internal const int PackHeader = 2;

        /// <summary>
        /// Every node gets a pack sized for its level, with 8 slots of slack above the given
        /// capacities.
        /// </summary>
        internal Node(ulong id, int embeddingOffset, int level, int m, int layer0M, float quantScale)
        {
            _isDeleted = false;
            _id = id;
            _embeddingOffset = embeddingOffset;
            QuantScale = quantScale;
            _pack = new(level, layer0M + 8, m + 8);
        }

        internal readonly ulong Id => _id;
        internal readonly int EmbeddingOffset => _embeddingOffset;
        internal readonly EdgePack? Pack => _pack;
        internal int Level => _pack?.Level ?? -1;

        internal bool IsDeleted
        {
            readonly get => _isDeleted;
            set => _isDeleted = value;
        }

        internal ReadOnlySpan<int> NeighborsAt(int level, bool frozen) =>
            frozen ? SpanAtFrozen(level) : SpanAt(level);

        /// <summary>
        /// Reads Data once, then validates count and range against that array, because a concurrent
        /// Grow may replace it; an inconsistent read returns empty.
        /// </summary>
        internal ReadOnlySpan<int> SpanAt(int level)
        {
            EdgePack? pack = _pack;
            if (pack is null || (uint)level > (uint)pack.Level)
            {
                return default;
            }

            int[] data = Volatile.Read(ref pack.Data);
            int cap0 = data[0];
            int cap1 = data[1];
            int count = Volatile.Read(ref data[PackHeader + level]);
            int off = PackedDataOffset(pack.Level, cap0, cap1, level);
            int cap = level == 0 ? cap0 : cap1;
            return (uint)count > (uint)cap || (uint)(off + count) > (uint)data.Length
                ? default
                : data.AsSpan(off, count);
        }

        /// <summary>
        /// Same read without validation, used by searches on frozen graphs.
        /// </summary>
        internal ReadOnlySpan<int> SpanAtFrozen(int level)
        {
            EdgePack? pack = _pack;
            if (pack is null || (uint)level > (uint)pack.Level)
            {
                return default;
            }

            int[] data = Volatile.Read(ref pack.Data);
            int count = Volatile.Read(ref data[PackHeader + level]);
            return data.AsSpan(PackedDataOffset(pack.Level, data[0], data[1], level), count);
        }

        internal int CountAt(int level)
        {
            EdgePack? pack = _pack;
            return pack is not null && (uint)level <= (uint)pack.Level ? pack.Data[PackHeader + level] : 0;
        }

        internal bool HasLevel(int level) => _pack is { } pack && (uint)level <= (uint)pack.Level;

        /// <summary>
        /// Counts 4 bytes per stored edge at each level, whether or not the target is live.
        /// </summary>
        internal long LiveNeighborBytes()
        {
            long sum = 0;
            int top = Level;
            for (int level = 0; level <= top; level++)
            {
                sum += CountAt(level) * sizeof(int);
            }

            return sum;
        }

        /// <summary>
        /// Grows until the level fits, copies the edges, then publishes the new count with
        /// Volatile.Write after the edges.
        /// </summary>
        internal void Assign(int level, ReadOnlySpan<int> selected)
        {
            EnsureCapacity(level, selected.Length);
            EdgePack pack = _pack!;
            int[] data = pack.Data;
            selected.CopyTo(data.AsSpan(DataOffset(pack, level), selected.Length));
            Volatile.Write(ref data[PackHeader + level], selected.Length);
        }

        /// <summary>
        /// Returns false when the edge already exists. A full level grows first, and the edge is
        /// written before the count.
        /// </summary>
        internal bool TryAppend(int level, int id)
        {
            EdgePack pack = _pack!;
            int[] data = pack.Data;
            int count = data[PackHeader + level];
            int off = DataOffset(pack, level);
            if (IndexOf(data, off, count, id) >= 0)
            {
                return false;
            }

            if (count == CapacityAt(pack, level))
            {
                Grow(pack, level);
                data = pack.Data;
                off = DataOffset(pack, level);
            }

            data[off + count] = id;
            Volatile.Write(ref data[PackHeader + level], count + 1);
            return true;
        }

        /// <summary>
        /// Removes the first matching edge by shifting the rest left, keeping order; does nothing
        /// when the edge is absent.
        /// </summary>
        internal void RemoveId(int level, int id)
        {
            EdgePack pack = _pack!;
            int[] data = pack.Data;
            int count = data[PackHeader + level];
            int off = DataOffset(pack, level);
            int idx = IndexOf(data, off, count, id);
            if (idx < 0)
            {
                return;
            }

            if (idx < count - 1)
            {
                data.AsSpan(off + idx + 1, count - idx - 1).CopyTo(data.AsSpan(off + idx));
            }

            Volatile.Write(ref data[PackHeader + level], count - 1);
        }

        internal void ClearLevel(int level)
        {
            Volatile.Write(ref _pack!.Data[PackHeader + level], 0);
        }

        internal void CopyLevel(int level, Span<int> dest)
        {
            SpanAt(level).CopyTo(dest);
        }

        /// <summary>
        /// True only when the current list has exactly n entries, equal to the snapshot in order.
        /// </summary>
        internal bool SameLevelPrefix(int level, int[] snap, int n)
        {
            ReadOnlySpan<int> cur = SpanAt(level);
            if (cur.Length != n)
            {
                return false;
            }

            for (int index = 0; index < n; index++)
            {
                if (cur[index] != snap[index])
                {
                    return false;
                }
            }

            return true;
        }

        private void EnsureCapacity(int level, int needed)
        {
            EdgePack pack = _pack!;
            while (CapacityAt(pack, level) < needed)
            {
                Grow(pack, level);
            }
        }

        /// <summary>
        /// Doubles only the capacity of the level's section, to at least 8. It copies every level's
        /// count and edges into the new layout and publishes the new array last.
        /// </summary>
        private static void Grow(EdgePack pack, int level)
        {
            int[] old = pack.Data;
            int oldCap0 = old[0];
            int oldCap1 = old[1];
            int newCap0 = level == 0 ? Math.Max(8, oldCap0 * 2) : oldCap0;
            int newCap1 = level == 0 ? oldCap1 : Math.Max(8, oldCap1 * 2);
            var data = new int[PackedLength(pack.Level, newCap0, newCap1)];
            data[0] = newCap0;
            data[1] = newCap1;
            for (int l = 0; l <= pack.Level; l++)
            {
                int count = old[PackHeader + l];
                data[PackHeader + l] = count;
                old.AsSpan(PackedDataOffset(pack.Level, oldCap0, oldCap1, l), count)
                    .CopyTo(data.AsSpan(PackedDataOffset(pack.Level, newCap0, newCap1, l), count));
            }

            pack.Layer0Cap = newCap0;
            pack.UpperCap = newCap1;
            Volatile.Write(ref pack.Data, data);
        }

        private static int DataOffset(EdgePack pack, int level)
        {
            int[] data = pack.Data;
            int cap0 = data[0];
            int cap1 = data[1];
            return PackedDataOffset(pack.Level, cap0, cap1, level);
        }
        private static int CapacityAt(EdgePack pack, int level)
        {
            int[] data = pack.Data;
            return level == 0 ? data[0] : data[1];
        }

        private static int IndexOf(int[] edges, int off, int n, int id)
        {
            for (int i = 0; i < n; i++)
            {
                if (edges[off + i] == id)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Example: level 2 with level-0 capacity 40 and upper capacity 24 gives 2 + 3 + 40 + 48 =
        /// 93 words, with level offsets 5, 45 and 69.
        /// </summary>
        internal static int PackedLength(int level, int layer0Cap, int upperCap) =>
            PackHeader + (level + 1) + layer0Cap + level * upperCap;

        internal static int PackedDataOffset(int level, int layer0Cap, int upperCap, int at) =>
            PackHeader + (level + 1) + (at == 0 ? 0 : layer0Cap + (at - 1) * upperCap);
    }

    private static partial class MaintainOps
    {
        /// <summary>
        /// Unlinks the slot from the lists of the neighbors it points to, empties its own levels,
        /// and marks it deleted. Other slots that point at it keep the edge, and liveness checks
        /// skip it. Flattened arrays are dropped, and a new entry point is chosen when the removed
        /// slot was the entry.
        /// </summary>
        public static bool TryRemove(AnnHnswIndex index, ulong id)
        {
            int nodeIndex = FindAliveNodeIndex(index, id);
            if (nodeIndex < 0)
            {
                return false;
            }

            ref Node node = ref index._nodes[nodeIndex];
            for (int level = 0; level <= node.Level; level++)
            {
                ReadOnlySpan<int> neighbors = node.SpanAt(level);
                for (int i = 0; i < neighbors.Length; i++)
                {
                    int neighbor = neighbors[i];
                    if (index.IsAlive(neighbor) && index._nodes[neighbor].HasLevel(level))
                    {
                        index._nodes[neighbor].RemoveId(level, nodeIndex);
                    }
                }

                node.ClearLevel(level);
            }

            node.IsDeleted = true;
            index._idToIndex.Remove(id);
            index.InvalidateQueryCsr();
            if (index._entryPoint == nodeIndex)
            {
                RecomputeEntryPoint(index);
            }

            return true;
        }

        public static void Insert(AnnHnswIndex index, Node node, SearchScratch scratch)
        {
            // Dropping the flattened arrays first makes later searches read the live packs. The
            // search checks liveness, and the id is indexed when the node is linked.
            index.InvalidateQueryCsr();
            index.SearchIntoScratch(node, scratch, assumeLive: false);
            LinkNode(index, node, scratch.LevelSelected, scratch, indexIds: true);
        }

        public static void InsertBuilt(AnnHnswIndex index, Node node, SearchScratch scratch)
        {
            // Seed insert: liveness is assumed, and the id map is left for PublishIdMap.
            index.SearchIntoScratch(node, scratch, assumeLive: true);
            LinkNode(index, node, scratch.LevelSelected, scratch, indexIds: false);
        }

        public static void LinkNode(
            AnnHnswIndex index,
            Node node,
            List<int>[] selected,
            SearchScratch scratch) =>
            LinkNode(index, node, selected, scratch, indexIds: true);

        public static int PublishOutgoing(AnnHnswIndex index, Node node, List<int>[] selected)
        {
            // A bulk build appends from one thread and skips the lock; otherwise appends are
            // serialized.
            if (index._singlePublisher)
            {
                return PublishOutgoingCore(index, node, selected);
            }

            using (index._publish.EnterScope())
            {
                return PublishOutgoingCore(index, node, selected);
            }
        }

        private static int PublishOutgoingCore(AnnHnswIndex index, Node node, List<int>[] selected)
        {
            int nodeIndex = index.AppendNode(node);
            // The first node, or one arriving after the entry was deleted, becomes the entry at
            // its own level, and no outgoing edges are written for it. Otherwise edges are
            // assigned up to the lower of its level and the current top, then the slot is
            // published.
            if (index._entryPoint < 0 || index._nodes[index._entryPoint].IsDeleted)
            {
                Volatile.Write(ref index._entryPoint, nodeIndex);
                Volatile.Write(ref index._maxLevel, node.Level);
                Publish(index);
                return nodeIndex;
            }

            int top = Math.Min(node.Level, index._maxLevel);
            AssignOutgoing(node, selected, top);
            Publish(index);
            return nodeIndex;
        }

        /// <summary>
        /// Neighbor-first reverse wiring after an append-only outgoing publish.
        /// </summary>
        public static void AttachPublishedReverse(
            AnnHnswIndex index,
            Node node,
            int nodeIndex,
            List<int>[] selected,
            SearchScratch scratch)
        {
            // Reverse edges are attached only up to the top level as it is read here.
            int top = Math.Min(node.Level, Volatile.Read(ref index._maxLevel));
            AttachReverseEdges(index, nodeIndex, selected, top, scratch);
            // The entry point is raised only after reverse edges are attached, so a search
            // entering at the new top can already walk down through linked levels. The check and
            // the write share the publish lock, so of two taller nodes in one wave the tallest wins.
            using (index._publish.EnterScope())
            {
                if (node.Level > Volatile.Read(ref index._maxLevel))
                {
                    Volatile.Write(ref index._entryPoint, nodeIndex);
                    Volatile.Write(ref index._maxLevel, node.Level);
                }
            }

            // Lets quantized queries cover the new slot once codes are active.
            index.RefreshQuantRow(nodeIndex);
        }

        private static void LinkNode(
            AnnHnswIndex index,
            Node node,
            List<int>[] selected,
            SearchScratch scratch,
            bool indexIds)
        {
            // Order matters: append and publish, then map the id, then attach reverse edges.
            int nodeIndex = PublishOutgoing(index, node, selected);
            if (indexIds)
            {
                index._idToIndex[node.Id] = nodeIndex;
            }

            AttachPublishedReverse(index, node, nodeIndex, selected, scratch);
        }

        private static void AssignOutgoing(Node node, List<int>[] selected, int top)
        {
            // Writes from the top level down to level 0.
            for (int level = top; level >= 0; level--)
            {
                node.Assign(level, CollectionsMarshal.AsSpan(selected[level]));
            }
        }

        private static void AttachReverseEdges(
            AnnHnswIndex index,
            int nodeIndex,
            List<int>[] selected,
            int top,
            SearchScratch scratch)
        {
            for (int level = top; level >= 0; level--)
            {
                AttachReverse(index, nodeIndex, selected[level], level, scratch);
            }
        }

        private static void AttachReverse(
            AnnHnswIndex index,
            int nodeIndex,
            List<int> selected,
            int level,
            SearchScratch scratch)
        {
            foreach (int neighbor in selected)
            {
                AttachOneReverse(index, nodeIndex, neighbor, level, ReverseCapacity(index, neighbor, level), scratch);
            }
        }

        /// <summary>
        /// Example with M 16: the level-0 list of a slot at level 2 or higher may hold 128 edges;
        /// otherwise the limit is 32 at level 0 and 16 above.
        /// </summary>
        private static int ReverseCapacity(AnnHnswIndex index, int neighbor, int level)
        {
            if (level == 0 && (uint)neighbor < (uint)index._nodes.Length && index._nodes[neighbor].Level >= HubMinLevel)
            {
                return index._parameters.M * HubLevel0ReverseMul;
            }

            return level == 0 ? index._parameters.M * 2 : index._parameters.M;
        }

        private static void AttachOneReverse(
            AnnHnswIndex index,
            int nodeIndex,
            int neighbor,
            int level,
            int mMax,
            SearchScratch scratch)
        {
            // Skips dead neighbors and ones without this level. The append happens under the
            // neighbor's stripe lock; if the list is now over capacity, pruning runs afterwards
            // from a snapshot.
            if (!index.IsAlive(neighbor) || !index._nodes[neighbor].HasLevel(level))
            {
                return;
            }

            if (!TryAppendMaybeSnap(index, nodeIndex, neighbor, level, mMax, scratch, out int snapCount))
            {
                return;
            }

            if (snapCount > mMax)
            {
                index.PruneFromSnapshot(neighbor, level, mMax, snapCount, scratch);
            }
        }

        private static bool TryAppendMaybeSnap(
            AnnHnswIndex index,
            int nodeIndex,
            int neighbor,
            int level,
            int mMax,
            SearchScratch scratch,
            out int snapCount)
        {
            // During the single-threaded seed the stripe lock is skipped.
            if (index._exclusiveReverse)
            {
                return TryAppendMaybeSnapCore(index, nodeIndex, neighbor, level, mMax, scratch, out snapCount);
            }

            using (index.NeighborStripe(neighbor).EnterScope())
            {
                return TryAppendMaybeSnapCore(index, nodeIndex, neighbor, level, mMax, scratch, out snapCount);
            }
        }

        private static bool TryAppendMaybeSnapCore(
            AnnHnswIndex index,
            int nodeIndex,
            int neighbor,
            int level,
            int mMax,
            SearchScratch scratch,
            out int snapCount)
        {
            // The Node copy shares its pack, so the append lands in the slot's own edge list. A
            // duplicate edge returns false, and an over-capacity list is snapshotted while the
            // lock is still held.
            Node node = index._nodes[neighbor];
            if (!node.TryAppend(level, nodeIndex))
            {
                snapCount = 0;
                return false;
            }

            snapCount = node.CountAt(level);
            if (snapCount > mMax)
            {
                CopyNeighborSnap(node, level, snapCount, scratch);
            }

            return true;
        }

        private static void Publish(AnnHnswIndex index)
        {
            // Makes every appended slot visible to IsAlive.
            Volatile.Write(ref index._publishedCount, index._nodeCount);
        }

        private static int FindAliveNodeIndex(AnnHnswIndex index, ulong id)
        {
            // A map entry pointing at a dead slot, or at a slot with another id, is removed and
            // treated as missing.
            if (!index._idToIndex.TryGetValue(id, out int nodeIndex))
            {
                return -1;
            }

            if (!index.IsAlive(nodeIndex) || index._nodes[nodeIndex].Id != id)
            {
                index._idToIndex.Remove(id);
                return -1;
            }

            return nodeIndex;
        }

        private static void RecomputeEntryPoint(AnnHnswIndex index)
        {
            // Picks the live slot with the highest level, the lowest index winning ties. With no
            // live slot the entry stays -1 and the top level 0.
            index._entryPoint = -1;
            index._maxLevel = 0;
            for (int i = 0; i < index._nodeCount; i++)
            {
                if (index._nodes[i].IsDeleted)
                {
                    continue;
                }

                int level = index._nodes[i].Level;
                if (index._entryPoint < 0 || level > index._maxLevel)
                {
                    index._entryPoint = i;
                    index._maxLevel = level;
                }
            }
        }
    }

    /// <summary>
    /// Per-node edge storage. Data holds two capacities, one count per level, then the level-0
    /// section and one section per upper level; Layer0Cap and UpperCap mirror Data[0] and Data[1].
    /// </summary>
    private sealed class EdgePack
    {
        internal int Layer0Cap;
        internal int UpperCap;
        internal int[] Data;

        internal EdgePack(int level, int layer0Cap, int upperCap)
        {
            Level = level;
            Layer0Cap = layer0Cap;
            UpperCap = upperCap;
            Data = new int[Node.PackedLength(level, layer0Cap, upperCap)];
            Data[0] = layer0Cap;
            Data[1] = upperCap;
        }

        internal int Level { get; }
    }

    /// <summary>
    /// Holds the state of one search or build step at a time: heaps, visit stamps, selection lists,
    /// and snapshots of the index arrays.
    /// </summary>
    private sealed class SearchScratch
    {
        private static List<int>[] CreateLevelSelected()
        {
            var selected = new List<int>[MaxGraphLevel + 1];
            for (int level = 0; level < selected.Length; level++)
            {
                selected[level] = new(ParallelBuildFloor);
            }

            return selected;
        }

        internal int CandCount;
        internal int WHeapCount;
        /// <summary>
        /// Byte generation compared against VisitStamp entries; BeginVisit handles its wrap.
        /// </summary>
        internal byte VisitGeneration;
        internal int[] CandNode = [];
        internal float[] CandKey = [];
        internal int[] WNode = [];
        internal float[] WKey = [];
        internal byte[] VisitStamp = [];
        internal readonly List<(int Index, float Distance)> Drain = new(256);
        internal readonly List<(int Index, float Distance)> Scored = new(64);
        internal readonly List<int> Selected = new(64);
        /// <summary>
        /// One neighbor list per level up to MaxGraphLevel, filled by build-time search.
        /// </summary>
        internal readonly List<int>[] LevelSelected = CreateLevelSelected();
        internal int[] NeighborSnap = [];
        /// <summary>
        /// Slot assigned in the publish phase and read by the reverse phase of the same wave.
        /// </summary>
        internal int BuiltIndex;

        internal readonly HashSet<int> ExtendSeen = new(256);

        internal readonly List<(int Index, float Distance)> Extended = new(256);
        internal bool AssumeLive;
        internal Node[] Nodes = [];
        internal float[] Embeddings = [];
        internal nint MappedBase;
        internal sbyte[] Quantized = [];
        internal float[] QuantScale = [];
        internal sbyte[] QueryQuant = [];
        internal int[] QueryL0Off = [];
        internal int[] QueryL0 = [];
        internal int[] QueryOff = [];
        internal float QueryScale;
        internal bool UseQuant;
        internal bool Frozen;
        internal int Stride;
        internal int Published;

        /// <summary>
        /// Replaces the stamps with a fresh zeroed array when too short; existing stamps are not
        /// copied.
        /// </summary>
        internal void EnsureVisit(int nodeCount)
        {
            if (VisitStamp.Length < nodeCount)
            {
                VisitStamp = new byte[nodeCount];
            }
        }

        /// <summary>
        /// Optional id filter for the current query; SearchCore sets it and clears it afterwards.
        /// </summary>
        internal IReadOnlySet<ulong>? AllowIds;
    }
}
