/*
 * Tests the disk-style graph index against exact search over the same 120 random 16-dimension rows
 * under L2. The tests cover building and searching, filtered searches and bad arguments, inserts
 * and removals, vectors read through an embedding source instead of kept in the index, and graph
 * export and import. Each test builds its own index through Build, so one test's inserts and
 * removals never reach another, and the shared Slab and Postings are only read. Exact answers come
 * from AnnExactKnn through TestData.ExactIds, and each failure is checked by its error code, not
 * its message.
 */
namespace Lorrovex.Ann.Tests;

public class AnnDiskAnnIndexTests
{
    private const int Dimensions = 16;
    /// <summary>
    /// Seed 11 fixes the data, so Postings holds ids 1 to 120 in row order, with the same values on
    /// every run.
    /// </summary>
    private static readonly float[] Slab = TestData.Slab(120, Dimensions, seed: 11);
    private static readonly List<AnnExactCandidate> Postings = TestData.Postings(Slab, Dimensions);

    /// <summary>
    /// Draws a one-row slab from its own seed and copies that row out, so each seed gives a fixed
    /// query that is not one of the indexed rows.
    /// </summary>
    private static float[] Query(int seed) => TestData.Row(TestData.Slab(1, Dimensions, seed), 0, Dimensions);

    private static AnnDiskAnnIndex Build(IAnnEmbeddingSource? source = null)
    {
        // A null source leaves vectors resident in the index, while passing a source builds it
        // cold; ColdVectors shows VectorsResident is false in that case.
        var index = new AnnDiskAnnIndex(AnnMetric.L2, AnnDiskAnnParameters.Default);
        TestData.Ok(index.TryBuild(Postings, source));
        return index;
    }

    [Fact]
    public void TryBuild_ThenTrySearch_FindsTheExactTopHits()
    {
        var index = Build();
        for (var q = 0; q < 5; q++)
            Assert.Equal(TestData.ExactIds(Query(400 + q), Postings, AnnMetric.L2, 5), TestData.Ids(index.TrySearch(Query(400 + q), 5)));
    }

    [Fact]
    public void TrySearch_WithAllowIdsAndBeamWidth_FiltersAndRefusesBadArguments()
    {
        var index = Build();
        var allowed = new HashSet<ulong> { 5, 50, 77, 101 };
        // Exact search over only the four allowed postings is the answer a filtered search has to
        // match, even though most of the query's true neighbours are excluded.
        var expected = TestData.ExactIds(Query(410), Postings.Where(p => allowed.Contains(p.Id)).ToList(), AnnMetric.L2, 3);

        Assert.Equal(expected, TestData.Ids(index.TrySearch(Query(410), 3, beamWidth: 8, allowIds: allowed)));
        // Beam width 0 is a parameter error, k of 0 an argument error and a one-float query a
        // dimension error, so the three bad inputs are told apart by their codes.
        Assert.Equal(AnnErrorCodes.Parameters, TestData.Code(index.TrySearch(Query(410), 3, beamWidth: 0)));
        Assert.Equal(AnnErrorCodes.Argument, TestData.Code(index.TrySearch(Query(410), 0)));
        Assert.Equal(AnnErrorCodes.Dimension, TestData.Code(index.TrySearch([1f], 1)));
    }

    [Fact]
    public void TryInsertAndTryRemove_UpdateSearchIncludingTheEntryPoint()
    {
        var index = Build();
        var inserted = Query(420);
        TestData.Ok(index.TryInsert(999, inserted));
        // The inserted vector is at L2 distance zero from itself, so searching with it has to
        // return id 999 first.
        Assert.Equal(999UL, TestData.Ids(index.TrySearch(inserted, 1))[0]);
        Assert.Equal(AnnErrorCodes.Dimension, TestData.Code(index.TryInsert(1000, [1f])));

        // The first posting is the entry point.
        Assert.True(index.TryRemove(1));
        // Removing an id that is already gone reports false instead of failing.
        Assert.False(index.TryRemove(1));
        Assert.True(index.TryRemove(999));
        // With ids 1 and 999 removed, ids 2 to 120 remain alive; querying with row 0, which is id
        // 1's own vector, checks that search still finds the right neighbours once the entry point
        // is gone.
        var alive = Postings.Skip(1).ToList();
        var query = TestData.Row(Slab, 0, Dimensions);
        Assert.Equal(TestData.ExactIds(query, alive, AnnMetric.L2, 5), TestData.Ids(index.TrySearch(query, 5)));
        Assert.Equal(TestData.ExactIds(inserted, alive, AnnMetric.L2, 1), TestData.Ids(index.TrySearch(inserted, 1)));
    }

    [Fact]
    public void ColdVectors_SearchNeedsTheSourceAfterBuildOrDrop()
    {
        var source = new AnnPostingEmbeddingSource(Postings);
        var cold = Build(source);
        var resident = Build();
        // DropVectors turns a resident index into one like the cold index, so both must refuse a
        // search without a source with Argument and answer exactly when the source is given.
        resident.DropVectors();

        foreach (var index in new[] { cold, resident })
        {
            Assert.False(index.VectorsResident);
            Assert.Equal(AnnErrorCodes.Argument, TestData.Code(index.TrySearch(Query(430), 3)));
            Assert.Equal(TestData.ExactIds(Query(430), Postings, AnnMetric.L2, 3), TestData.Ids(index.TrySearch(Query(430), 3, source)));
        }
    }

    [Fact]
    public void TryInsert_MetadataOnly_ReadsTheVectorFromTheSource()
    {
        // Id 999 exists only in the source and not in Postings, so the index can learn its vector
        // only by reading it through the source.
        var extra = new AnnExactCandidate(999, Query(440));
        var source = new AnnPostingEmbeddingSource([.. Postings, extra]);
        var index = Build(source);

        // This overload passes the vector's length instead of the vector, and the floats come from
        // the source.
        TestData.Ok(index.TryInsert(999, Dimensions, source));

        Assert.Equal(999UL, TestData.Ids(index.TrySearch(extra.DenseSpan, 1, source))[0]);
        // Declaring 17 dimensions to an index built at 16 is refused with Dimension.
        Assert.Equal(AnnErrorCodes.Dimension, TestData.Code(index.TryInsert(1000, Dimensions + 1, source)));
    }

    [Fact]
    public void ExportedGraph_ImportedWithPostings_AnswersTheSameAndLeavesOutNodesWithoutPosting()
    {
        var index = Build();
        // Ok unwraps the exported bytes and fails the test if export fails.
        var blob = TestData.Ok(index.TryExportGraph());

        var imported = new AnnDiskAnnIndex(AnnMetric.L2, AnnDiskAnnParameters.Default);
        // Import takes the vectors from the postings it is given, so passing the same postings
        // must reproduce the original index's hits.
        TestData.Ok(imported.TryImportGraph(blob, Postings));
        Assert.Equal(TestData.Ids(index.TrySearch(Query(450), 5)), TestData.Ids(imported.TrySearch(Query(450), 5)));

        // Row 60 is id 61's vector, so leaving that posting out removes the exact match; import
        // must drop node 61 and still fill all five hits from other nodes.
        var query = TestData.Row(Slab, 60, Dimensions);
        var partial = new AnnDiskAnnIndex(AnnMetric.L2, AnnDiskAnnParameters.Default);
        TestData.Ok(partial.TryImportGraph(blob, Postings.Where(p => p.Id != 61).ToList()));
        var hits = TestData.Ids(partial.TrySearch(query, 5));
        Assert.Equal(5, hits.Length);
        Assert.DoesNotContain(61UL, hits);
    }

    [Fact]
    public void TryImportGraph_RefusesBadBlobs()
    {
        var blob = TestData.Ok(Build().TryExportGraph());
        var index = new AnnDiskAnnIndex(AnnMetric.L2, AnnDiskAnnParameters.Default);

        // Flipping every bit of byte 1 breaks the magic number.
        var badMagic = (byte[])blob.Clone();
        badMagic[1] ^= 0xFF;
        Assert.Equal(AnnErrorCodes.Argument, TestData.Code(index.TryImportGraph(badMagic, Postings)));
        // A 10-byte prefix is shorter than the 20-byte header, and dropping the last 2 bytes cuts
        // the blob's tail; both are refused with Argument.
        Assert.Equal(AnnErrorCodes.Argument, TestData.Code(index.TryImportGraph(blob.AsSpan(0, 10), Postings)));
        Assert.Equal(AnnErrorCodes.Argument, TestData.Code(index.TryImportGraph(blob.AsSpan(0, blob.Length - 2), Postings)));
        // Count stays 0, so none of the failed imports leaves a partly loaded graph.
        Assert.Equal(0, index.Count);

        var badNeighbor = (byte[])blob.Clone();
        // The first node's first neighbor index sits after the 20-byte header, id, flag and degree.
        BitConverter.GetBytes(int.MaxValue).CopyTo(badNeighbor, 20 + 8 + 1 + 4);
        // Writing int.MaxValue at byte 33 (20 + 8 + 1 + 4) points the first neighbor far past the
        // 120 nodes, and import must refuse it with Argument.
        Assert.Equal(AnnErrorCodes.Argument, TestData.Code(index.TryImportGraph(badNeighbor, Postings)));
    }
}
