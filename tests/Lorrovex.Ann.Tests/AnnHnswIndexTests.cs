/*
 * Tests the HNSW index against exact search across metrics, sizes and three kinds of vector
 * storage. Postings can own their vectors, window a host float array attached with
 * AttachExternalEmbeddings, or read pinned memory attached by pointer. The tests also cover
 * insert, replace and remove, filtered search, graph statistics, and export and import, where the
 * imported graph reads vectors from the same host slab the original used. Each test builds its own
 * index, and exact answers come from TestData.ExactIds.
 */
namespace Lorrovex.Ann.Tests;

public class AnnHnswIndexTests
{
    private const int Dimensions = 16;

    /// <summary>
    /// 48 postings build one at a time; 300 build in parallel waves, and 128-dimension cosine
    /// vectors take the SQ8 path.
    /// </summary>
    [Theory]
    [InlineData(AnnMetric.Cosine, 48, Dimensions)]
    [InlineData(AnnMetric.InnerProduct, 48, Dimensions)]
    [InlineData(AnnMetric.L2, 48, Dimensions)]
    [InlineData(AnnMetric.Cosine, 300, 128)]
    [InlineData(AnnMetric.L2, 300, 128)]
    public void TryBuild_ThenTrySearch_FindsTheExactTopHits(AnnMetric metric, int rows, int dim)
    {
        // Seed 1 fixes the rows, while queries come from seeds 100 to 104, so no query is one of
        // the indexed rows.
        var postings = TestData.Postings(TestData.Slab(rows, dim, seed: 1), dim);
        var index = new AnnHnswIndex(metric, AnnHnswParameters.Default);
        TestData.Ok(index.TryBuild(postings));

        for (var q = 0; q < 5; q++)
        {
            var query = TestData.Row(TestData.Slab(1, dim, seed: 100 + q), 0, dim);
            var hits = TestData.Ok(index.TrySearch(query, 3));
            // The top 3 ids must match exact search, order included.
            Assert.Equal(TestData.ExactIds(query, postings, metric, 3), hits.Select(hit => hit.Id));
        }
    }

    [Fact]
    public unsafe void MappedSlab_BuildThenInsertAtOffset_FindsTheInsertedRowFirst()
    {
        const int dim = 32;
        // The slab has 5000 rows, but only the first 500 become postings, so row 4000 is reachable
        // only through TryInsertAtOffset.
        var slab = TestData.Slab(5000, dim, seed: 2);
        var postings = TestData.SlabWindows(slab, 500, dim);

        // fixed keeps the slab from moving while the index holds its raw pointer, and every use of
        // the index stays inside this block.
        fixed (float* mapped = slab)
        {
            var index = new AnnHnswIndex(AnnMetric.InnerProduct, AnnHnswParameters.Default);
            // The attached length is counted in floats: 5000 * 32 = 160000.
            index.AttachMappedEmbeddings((nint)mapped, slab.Length, dim);
            TestData.Ok(index.TryBuild(postings));
            // The offset is in floats, not rows, so row 4000 starts at 4000 * 32 = 128000.
            TestData.Ok(index.TryInsertAtOffset(88888, 4000 * dim));

            var row = TestData.Row(slab, 4000, dim);
            var hits = TestData.Ok(index.TrySearch(row, 1, efSearch: 200));
            Assert.Equal(88888UL, hits[0].Id);
        }
    }

    [Fact]
    public void TryInsert_IntoEmptyIndexThenReplace_SearchSeesTheNewVector()
    {
        var index = new AnnHnswIndex(AnnMetric.L2, AnnHnswParameters.Default);
        // The first insert into an empty index fixes its dimension at 2, which is why a later
        // 3-float insert is refused in the dimension test.
        TestData.Ok(index.TryInsert(7, [1f, 0f]));
        TestData.Ok(index.TryInsert(8, [0f, 1f]));
        // Reinserting id 7 replaces its vector instead of adding a node, so Count stays 2.
        TestData.Ok(index.TryInsert(7, [5f, 5f]));

        Assert.Equal(2, index.Count);
        var hits = TestData.Ok(index.TrySearch([5f, 5f], 2));
        Assert.Equal([7UL, 8UL], hits.Select(hit => hit.Id));
        // L2 scores are negative distances, so the exact match scores 0, and id 8 at (0,1) scores
        // -√41 ≈ -6.4.
        Assert.Equal(0f, hits[0].Score);
    }

    [Fact]
    public void TryInsertAndTrySearch_RefuseWrongDimensions()
    {
        var index = new AnnHnswIndex(AnnMetric.L2, AnnHnswParameters.Default);
        // An empty vector is refused even on an empty index, and the next 2-float insert still
        // succeeds afterwards.
        Assert.Equal(AnnErrorCodes.Dimension, TestData.Code(index.TryInsert(1, [])));
        TestData.Ok(index.TryInsert(1, [1f, 0f]));
        Assert.Equal(AnnErrorCodes.Dimension, TestData.Code(index.TryInsert(2, [1f, 0f, 0f])));
        Assert.Equal(AnnErrorCodes.Dimension, TestData.Code(index.TrySearch([1f], 1)));
        Assert.Equal(AnnErrorCodes.Argument, TestData.Code(index.TrySearch([1f, 0f], 0)));
        // efSearch 0 is a Parameters error, while k = 0 is an Argument error.
        Assert.Equal(AnnErrorCodes.Parameters, TestData.Code(index.TrySearch([1f, 0f], 1, efSearch: 0)));
    }

    [Fact]
    public void TryRemove_EveryIdInTurn_RemovedIdsAreNeverReturned()
    {
        var slab = TestData.Slab(40, Dimensions, seed: 5);
        var postings = TestData.Postings(slab, Dimensions);
        var index = new AnnHnswIndex(AnnMetric.L2, AnnHnswParameters.Default);
        TestData.Ok(index.TryBuild(postings));

        for (var removed = 0; removed < postings.Count; removed++)
        {
            Assert.True(index.TryRemove(postings[removed].Id));
            Assert.False(index.TryRemove(postings[removed].Id));
            // The query is the just-removed posting's own row, so its exact match is gone.
            var hits = TestData.Ok(index.TrySearch(TestData.Row(slab, removed, Dimensions), 5));

            // Removal leaves no repair edges, so late hits may be few, but never a removed id.
            Assert.Equal(removed + 1 < postings.Count, hits.Length > 0);
            // Ids are removed in ascending order, so every live id is larger than the one just
            // removed; this asserts that no removed id is returned.
            Assert.All(hits, hit => Assert.True(hit.Id > postings[removed].Id));
        }

        // Searching an index with every node removed succeeds with an empty result instead of an
        // error.
        Assert.Empty(TestData.Ok(index.TrySearch(TestData.Row(slab, 0, Dimensions), 1)));
    }

    [Fact]
    public void TrySearch_WithAllowIds_ReturnsOnlyAllowedIds()
    {
        var slab = TestData.Slab(50, Dimensions, seed: 6);
        var postings = TestData.Postings(slab, Dimensions);
        var index = new AnnHnswIndex(AnnMetric.InnerProduct, AnnHnswParameters.Default);
        TestData.Ok(index.TryBuild(postings));
        var allowed = new HashSet<ulong> { 3, 17, 29, 41 };

        // The filtered search has to equal exact search over only ids 3, 17, 29 and 41, in the
        // same order.
        var hits = TestData.Ok(index.TrySearch(TestData.Row(slab, 0, Dimensions), 3, allowIds: allowed));

        var exact = TestData.ExactIds(TestData.Row(slab, 0, Dimensions), postings.Where(p => allowed.Contains(p.Id)).ToList(), AnnMetric.InnerProduct, 3);
        Assert.Equal(exact, hits.Select(hit => hit.Id));
    }

    [Fact]
    public void DescribeGraphAndLevels_CountAliveAndIsolatedNodes()
    {
        var index = new AnnHnswIndex(AnnMetric.L2, AnnHnswParameters.Default);
        TestData.Ok(index.TryInsert(1, [0f, 0f]));
        TestData.Ok(index.TryInsert(2, [1f, 0f]));
        TestData.Ok(index.TryInsert(3, [0f, 1f]));

        // Three nodes at (0,0), (1,0) and (0,1) each link to the other two, giving an average
        // level-0 degree of 2 and no isolated node.
        var graph = TestData.Ok(index.TryDescribeGraph());
        Assert.Equal((3, 0, 2d), (graph.AliveCount, graph.IsolatedLevel0, graph.AverageDegreeLevel0));
        // The level-0 entry repeats the graph's figures for the same three nodes.
        Assert.Equal(new AnnHnswLevelStats(0, 3, 0, 2d), TestData.Ok(index.TryDescribeLevels())[0]);

        index.TryRemove(1);
        index.TryRemove(2);
        // After ids 1 and 2 are removed, id 3 is alive with no live neighbour, so it counts as
        // isolated and the average degree drops to 0; removed neighbours are not counted.
        graph = TestData.Ok(index.TryDescribeGraph());
        Assert.Equal((1, 1, 0d), (graph.AliveCount, graph.IsolatedLevel0, graph.AverageDegreeLevel0));
        Assert.Equal(new AnnHnswLevelStats(0, 1, 1, 0d), TestData.Ok(index.TryDescribeLevels())[0]);
    }

    [Fact]
    public void ExportedGraph_ImportedOverTheSameHostSlab_AnswersTheSame()
    {
        var slab = TestData.Slab(80, Dimensions, seed: 8);
        var source = HostSlabIndex(slab, 80);
        var blob = TestData.Ok(source.TryExportGraph());

        var imported = new AnnHnswIndex(AnnMetric.InnerProduct, AnnHnswParameters.Default);
        // Attaching the same slab before import gives the graph's stored offsets the vectors they
        // pointed at when it was exported.
        imported.AttachExternalEmbeddings(slab, Dimensions);
        TestData.Ok(imported.TryImportGraph(blob));

        for (var q = 0; q < 5; q++)
        {
            var query = TestData.Row(TestData.Slab(1, Dimensions, seed: 300 + q), 0, Dimensions);
            // Comparing whole hit arrays checks the scores as well as the ids.
            Assert.Equal(TestData.Ok(source.TrySearch(query, 5)).ToArray(), TestData.Ok(imported.TrySearch(query, 5)).ToArray());
        }
    }

    [Fact]
    public void TryImportGraph_RefusesBadMagicTruncationAndOffsetsOutsideTheStore()
    {
        var slab = TestData.Slab(80, Dimensions, seed: 9);
        var blob = TestData.Ok(HostSlabIndex(slab, 80).TryExportGraph());
        var index = new AnnHnswIndex(AnnMetric.InnerProduct, AnnHnswParameters.Default);
        index.AttachExternalEmbeddings(slab, Dimensions);

        var badMagic = (byte[])blob.Clone();
        // Flipping byte 0 breaks the magic number, and the 20-byte prefix and the blob missing its
        // last 4 bytes are both cut short. All three are refused with Argument and leave Count at
        // 0.
        badMagic[0] ^= 0xFF;
        Assert.Equal(AnnErrorCodes.Argument, TestData.Code(index.TryImportGraph(badMagic)));
        Assert.Equal(AnnErrorCodes.Argument, TestData.Code(index.TryImportGraph(blob.AsSpan(0, 20))));
        Assert.Equal(AnnErrorCodes.Argument, TestData.Code(index.TryImportGraph(blob.AsSpan(0, blob.Length - 4))));
        Assert.Equal(0, index.Count);

        var shortStore = new AnnHnswIndex(AnnMetric.InnerProduct, AnnHnswParameters.Default);
        // A 40-row store cannot hold the offsets of an 80-row graph (row 79 starts at float 1264,
        // and the store has only 640), so import fails with Dimension instead of Argument.
        shortStore.AttachExternalEmbeddings(new float[40 * Dimensions], Dimensions);
        Assert.Equal(AnnErrorCodes.Dimension, TestData.Code(shortStore.TryImportGraph(blob)));
    }

    [Fact]
    public void HostSlab_InsertAtOffsetAndReplaceSlab_SearchReadsTheSlab()
    {
        var slab = TestData.Slab(120, Dimensions, seed: 10);
        // Only the first 100 of the 120 rows become postings; row 110 is added below by offset.
        var index = HostSlabIndex(slab, 100);
        var row = TestData.Row(slab, 110, Dimensions);

        TestData.Ok(index.TryInsertAtOffset(500, 110 * Dimensions));
        var before = TestData.Ok(index.TrySearch(row, 1))[0];
        Assert.Equal(500UL, before.Id);

        // Search reads from the replacement array, and doubling every element doubles each inner
        // product exactly in floating point, so id 500 keeps first place at exactly twice its old
        // score.
        index.ReplaceExternalEmbeddings(slab.Select(value => value * 2).ToArray());
        var after = TestData.Ok(index.TrySearch(row, 1))[0];
        Assert.Equal((500UL, before.Score * 2), (after.Id, after.Score));

        // An offset of 119 * 16 + 1 = 1905 would need floats up to 1921, past the slab's 1920, and
        // -1 lies before the start; both are refused with Dimension.
        Assert.Equal(AnnErrorCodes.Dimension, TestData.Code(index.TryInsertAtOffset(501, 119 * Dimensions + 1)));
        Assert.Equal(AnnErrorCodes.Dimension, TestData.Code(index.TryInsertAtOffset(501, -1)));
        // With a host slab attached, TryInsert with a vector is refused with Argument. An index
        // without an attached slab refuses TryInsertAtOffset the same way, and
        // ReplaceExternalEmbeddings throws instead of returning a result.
        Assert.Equal(AnnErrorCodes.Argument, TestData.Code(index.TryInsert(502, row)));
        var owned = new AnnHnswIndex(AnnMetric.InnerProduct, AnnHnswParameters.Default);
        Assert.Equal(AnnErrorCodes.Argument, TestData.Code(owned.TryInsertAtOffset(501, 0)));
        Assert.Throws<InvalidOperationException>(() => owned.ReplaceExternalEmbeddings(slab));
    }

    [Fact]
    public void HostSlab_ParallelCosineBuildFromRowsPastThePostingCount_FindsEveryRow()
    {
        const int dim = 128;
        for (var seed = 0; seed < 2; seed++)
        {
            var slab = TestData.Slab(16000, dim, seed);
            for (var row = 0; row < 16000; row++)
                AnnDistance.NormalizeL2InPlace(slab.AsSpan(row * dim, dim));
            // Every 16th host row: most offsets lie past postings.Count rows.
            var postings = TestData.SlabWindows(slab, 16000, dim).Where(p => p.Id % 16 == 1).ToList();
            // The filter keeps ids 1, 17, 33 and so on, 1000 postings whose offsets reach row
            // 15984, far past row 1000.
            var index = new AnnHnswIndex(AnnMetric.Cosine, AnnHnswParameters.Default);
            index.AttachExternalEmbeddings(slab, dim);
            TestData.Ok(index.TryBuild(postings));

            // Ids with id % 160 == 1 pick 100 of the postings, and each has to find itself as the
            // top hit.
            foreach (var posting in postings.Where(p => p.Id % 160 == 1))
                Assert.Equal(posting.Id, TestData.Ok(index.TrySearch(posting.Dense, 1))[0].Id);
        }
    }

    /// <summary>
    /// Builds an inner-product index over the first rows of the host slab it attaches, so a test
    /// can insert later rows by offset.
    /// </summary>
    private static AnnHnswIndex HostSlabIndex(float[] slab, int rows)
    {
        var index = new AnnHnswIndex(AnnMetric.InnerProduct, AnnHnswParameters.Default);
        index.AttachExternalEmbeddings(slab, Dimensions);
        TestData.Ok(index.TryBuild(TestData.SlabWindows(slab, rows, Dimensions)));
        return index;
    }
}
