namespace Lorrovex.Ann.Tests;

public class AnnHnswIndexTests
{
    private const int Dimensions = 16;

    [Theory]
    [InlineData(AnnMetric.Cosine)]
    [InlineData(AnnMetric.InnerProduct)]
    [InlineData(AnnMetric.L2)]
    public void TryBuild_ThenTrySearch_FindsTheExactTopHits(AnnMetric metric)
    {
        var slab = TestData.Slab(48, Dimensions, seed: 1);
        var postings = TestData.Postings(slab, Dimensions);
        var index = new AnnHnswIndex(metric, AnnHnswParameters.Default);
        TestData.Ok(index.TryBuild(postings));

        for (var q = 0; q < 5; q++)
        {
            var query = TestData.Row(TestData.Slab(1, Dimensions, seed: 100 + q), 0, Dimensions);
            var hits = TestData.Ok(index.TrySearch(query, 3));
            Assert.Equal(TestData.ExactIds(query, postings, metric, 3), hits.Select(hit => hit.Id));
        }
    }
}
