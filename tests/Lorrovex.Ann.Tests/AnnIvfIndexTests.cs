/*
 * Tests the inverted-file index on two tight clusters of four 2-D points. It checks that nprobe
 * limits search to the nearest lists, and that inserts move ids between lists while removals hide
 * them. It also checks that a reinserted id gets back its posting index and that product-quantized
 * scoring, plain and residual, ranks as expected. Clusters is only read, and each test builds its
 * own index.
 */
namespace Lorrovex.Ann.Tests;

public class AnnIvfIndexTests
{
    /// <summary>Two clusters: ids 1-4 around (10, 0) and ids 5-8 around (0, 10).</summary>
    private static readonly List<AnnExactCandidate> Clusters =
    [
        new(1, [10f, 0f]), new(2, [11f, 0f]), new(3, [10f, 1f]), new(4, [11f, 1f]),
        new(5, [0f, 10f]), new(6, [1f, 10f]), new(7, [0f, 11f]), new(8, [1f, 11f]),
    ];

    /// <summary>
    /// With two lists, each cluster gets its own list, as the centroid check for id 6 confirms.
    /// </summary>
    private static AnnIvfIndex BuildClusters(int nprobe)
    {
        var index = new AnnIvfIndex(AnnMetric.L2, new AnnIvfParameters(2, nprobe));
        TestData.Ok(index.TryBuild(Clusters));
        return index;
    }

    private static ulong[] Ids(AnnIvfIndex index, float[] query, int k) => TestData.Ids(index.TrySearch(query, k));

    [Fact]
    public void TryBuild_ThenTrySearch_ProbesOnlyTheNearestLists()
    {
        var index = BuildClusters(nprobe: 1);

        // With nprobe 1 only the list nearest (10,0) is searched, so asking for 8 hits returns
        // just the four ids of that cluster.
        Assert.Equal([1UL, 2UL, 3UL, 4UL], Ids(index, [10f, 0f], 8));
        Assert.True(index.TryGetPostingIndex(6, out var posting));
        Assert.True(index.TryGetCentroid(posting, out var centroid));
        // The centroid found through id 6's posting index is the mean of ids 5 to 8: x =
        // (0+1+0+1)/4 = 0.5 and y = (10+10+11+11)/4 = 10.5.
        Assert.Equal([0.5f, 10.5f], centroid);
        // With nprobe 2 both lists are searched, so all eight ids come back; sorting by Order()
        // makes the check independent of ranking.
        Assert.Equal(Clusters.Select(p => p.Id), TestData.Ok(BuildClusters(nprobe: 2).TrySearch([5f, 5f], 8)).Select(hit => hit.Id).Order());
    }

    [Fact]
    public void TryInsertAndTryRemove_MoveIdsBetweenListsAndOutOfSearch()
    {
        var index = BuildClusters(nprobe: 1);
        // The point (0.2,10.2) joins the second cluster, and reinserting id 1 at (0,10.1) moves it
        // there too, so a search near (10,0) no longer finds it.
        TestData.Ok(index.TryInsert(9, [0.2f, 10.2f]));
        TestData.Ok(index.TryInsert(1, [0f, 10.1f]));

        // Distances from (0,10) are: id 5 at 0, id 1 at 0.1, id 9 at √0.08 ≈ 0.28, and ids 6 and 7
        // at 1. So the top 3 are 5, 1, 9.
        Assert.Equal([5UL, 1UL, 9UL], Ids(index, [0f, 10f], 3));
        // With id 1 gone from the first list, ids 2 and 3 are both at distance 1 from (10,0), and
        // they come back as 2, 3.
        Assert.Equal([2UL, 3UL], Ids(index, [10f, 0f], 2));

        Assert.True(index.TryGetPostingIndex(5, out var removedIndex));
        Assert.True(index.TryRemove(5));
        Assert.False(index.TryRemove(5));
        Assert.False(index.TryGetPostingIndex(5, out _));
        // After removal, neither the id lookup nor a centroid lookup through the old posting index
        // succeeds.
        Assert.False(index.TryGetCentroid(removedIndex, out _));
        Assert.Equal([1UL, 9UL], Ids(index, [0f, 10f], 2));

        TestData.Ok(index.TryInsert(5, [0f, 10f]));
        Assert.True(index.TryGetPostingIndex(5, out var revivedIndex));
        // Reinserting id 5 gets back the same posting index it had before removal.
        Assert.Equal(removedIndex, revivedIndex);
    }

    [Fact]
    public void TryInsertAndTrySearch_RefuseEmptyIndexAndWrongLengths()
    {
        var empty = new AnnIvfIndex(AnnMetric.L2, AnnIvfParameters.Default);
        // An index with no lists refuses inserts with Argument, while searching it returns an
        // empty result.
        Assert.Equal(AnnErrorCodes.Argument, TestData.Code(empty.TryInsert(1, [1f, 0f])));
        Assert.Empty(TestData.Ok(empty.TrySearch([1f, 0f], 1)));

        var index = BuildClusters(nprobe: 1);
        Assert.Equal(AnnErrorCodes.Dimension, TestData.Code(index.TryInsert(9, [1f, 0f, 0f])));
        Assert.Equal(AnnErrorCodes.Dimension, TestData.Code(index.TrySearch([1f, 0f, 0f], 1)));
        Assert.Equal(AnnErrorCodes.Dimension, TestData.Code(index.TrySearch([], 1)));
        Assert.Equal(AnnErrorCodes.Argument, TestData.Code(index.TrySearch([1f, 0f], 0)));
        // Building from postings of length 2 and length 1 fails with Dimension.
        Assert.Equal(AnnErrorCodes.Dimension, TestData.Code(new AnnIvfIndex(AnnMetric.L2, AnnIvfParameters.Default)
            .TryBuild([new(1, [1f, 0f]), new(2, [1f])])));
    }

    [Fact]
    public void TrySearch_WithProductQuantizer_RanksByCodedScoresAndEncodesLateInserts()
    {
        List<AnnExactCandidate> postings = [new(1, [1f, 0f]), new(2, [1.1f, 0f]), new(3, [0f, 1f]), new(4, [0f, 1.1f])];
        // One list probed once puts all four postings in every search, so only the scoring differs
        // between the exact and coded searches.
        var index = new AnnIvfIndex(AnnMetric.InnerProduct, new AnnIvfParameters(1, 1));
        TestData.Ok(index.TryBuild(postings));
        var pq = new AnnProductQuantizer(AnnMetric.InnerProduct, new AnnPqParameters(1, 2, false));
        // TryEncodeAt before the quantizer is built is refused with Argument.
        Assert.Equal(AnnErrorCodes.Argument, TestData.Code(pq.TryEncodeAt(0, [1f, 0f])));
        TestData.Ok(pq.TryBuild(postings));

        var exact = TestData.Ok(index.TrySearch([1f, 0f], 2));
        var coded = TestData.Ok(index.TrySearch([1f, 0f], 2, pq));
        Assert.Equal([(2UL, 1.1f), (1UL, 1f)], exact.Select(hit => (hit.Id, hit.Score)));
        // The coded scores are both 1.05, the midpoint of the exact 1 and 1.1, so the coded order
        // falls back to ids and id 1 now comes first.
        Assert.Equal([(1UL, 1.05f), (2UL, 1.05f)], coded.Select(hit => (hit.Id, hit.Score)));

        TestData.Ok(index.TryInsert(5, [5f, 0f]));
        Assert.True(index.TryGetPostingIndex(5, out var posting));
        // Id 5 was inserted after the quantizer was built and has no code yet, yet it still comes
        // first with its exact score of 5.
        var uncoded = TestData.Ok(index.TrySearch([1f, 0f], 1, pq))[0];
        Assert.Equal((5UL, 5f), (uncoded.Id, uncoded.Score));
        // TryEncodeAt takes the posting index from TryGetPostingIndex, and a 1-float vector is
        // refused with Dimension.
        Assert.Equal(AnnErrorCodes.Dimension, TestData.Code(pq.TryEncodeAt(posting, [5f])));
        TestData.Ok(pq.TryEncodeAt(posting, [5f, 0f]));
        // Once encoded, id 5 is scored through its code instead of its exact 5, and it falls
        // behind ids 1 and 2.
        Assert.Equal([1UL, 2UL, 5UL], TestData.Ok(index.TrySearch([1f, 0f], 3, pq)).Select(hit => hit.Id));
    }

    [Fact]
    public void TrySearch_WithResidualProductQuantizer_ScoresCentroidPlusResidual()
    {
        var index = BuildClusters(nprobe: 2);
        // The quantizer is trained on residual postings and not on the raw vectors.
        var residuals = TestData.Ok(index.TryBuildResidualPostings());
        var pq = new AnnProductQuantizer(AnnMetric.L2, new AnnPqParameters(2, 8, true));
        TestData.Ok(pq.TryBuild(residuals));
        float[] query = [9f, 2f];

        // With both lists probed all eight ids come back in exact L2 order, and each score must
        // match exact L2 to 4 decimals, so centroid plus decoded residual recovers every point
        // here.
        var hits = TestData.Ok(index.TrySearch(query, 8, pq, residualPq: true));

        Assert.Equal(TestData.ExactIds(query, Clusters, AnnMetric.L2, 8), hits.Select(hit => hit.Id));
        for (var i = 0; i < hits.Length; i++)
        {
            var posting = Clusters.Single(p => p.Id == hits[i].Id);
            Assert.Equal(TestData.Ok(AnnDistance.TryScore(AnnMetric.L2, query, posting.DenseSpan)), hits[i].Score, 4);
        }
    }

    [Fact]
    public void ProductQuantizer_RefusesUndividedDimensionsAndResidualWithoutQuantizer()
    {
        var pq = new AnnProductQuantizer(AnnMetric.L2, new AnnPqParameters(3, 4, false));
        // Three subspaces cannot split 2 dimensions evenly, which is a Parameters error; asking
        // for residual scoring without a quantizer is an Argument error.
        Assert.Equal(AnnErrorCodes.Parameters, TestData.Code(pq.TryBuild(Clusters)));
        Assert.Equal(AnnErrorCodes.Argument, TestData.Code(BuildClusters(nprobe: 1).TrySearch([1f, 0f], 1, residualPq: true)));
    }
}
