/*
 * Checks that exact search ranks candidates the same whether they own their array, window a shared
 * array or point at pinned memory, and that each bad argument fails with its own code.
 */
namespace Lorrovex.Ann.Tests;

public class AnnExactKnnTests
{
    [Fact]
    public unsafe void TrySearch_RanksHeapSlabAndMappedCandidatesByScoreThenId()
    {
        // Against (1,0) the scores are: id 7 at offset 4, which is (3,0), scores 3; id 9 scores 2;
        // id 4 at offset 2 and id 8 score 1; id 3 at offset 0, which is (0,1), scores 0. The tie
        // goes 4 then 8 by id, and k = 4 drops id 3.
        float[] slab = [0f, 1f, 1f, 0f, 3f, 0f];
        // fixed pins slab, so the raw pointer that candidate 7 holds stays valid while the search
        // reads it.
        fixed (float* mapped = slab)
        {
            var candidates = new List<AnnExactCandidate>
            {
                new(9, [2f, 0f]),
                new(4, slab, 2, 2),
                new(7, (nint)mapped, 4, 2),
                new(3, slab, 0, 2),
                new(8, [1f, 0f]),
            };

            var hits = TestData.Ok(AnnExactKnn.TrySearch([1f, 0f], candidates, AnnMetric.InnerProduct, 4));

            Assert.Equal([7UL, 9UL, 4UL, 8UL], hits.Select(hit => hit.Id));
            Assert.Equal([3f, 2f, 1f, 1f], hits.Select(hit => hit.Score));
            // Asking for 10 hits from 5 candidates returns all 5.
            Assert.Equal(5, TestData.Ok(AnnExactKnn.TrySearch([1f, 0f], candidates, AnnMetric.L2, 10)).Length);
        }
    }

    [Fact]
    public void TrySearch_RefusesBadArgumentsWithTheirCodes()
    {
        List<AnnExactCandidate> candidates = [new(1, [1f, 0f])];

        // An unknown metric with k = 0 yields Metric, so the metric is checked before k. An empty
        // query and a 3-float query against 2-float candidates both yield Dimension.
        Assert.Equal(AnnErrorCodes.Metric, TestData.Code(AnnExactKnn.TrySearch([1f, 0f], candidates, (AnnMetric)9, 0)));
        Assert.Equal(AnnErrorCodes.Argument, TestData.Code(AnnExactKnn.TrySearch([1f, 0f], candidates, AnnMetric.L2, 0)));
        Assert.Equal(AnnErrorCodes.Dimension, TestData.Code(AnnExactKnn.TrySearch([], candidates, AnnMetric.L2, 1)));
        Assert.Equal(AnnErrorCodes.Dimension, TestData.Code(AnnExactKnn.TrySearch([1f, 0f, 0f], candidates, AnnMetric.L2, 1)));
    }
}
