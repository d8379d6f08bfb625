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

    [Fact]
    public unsafe void MappedSlab_BuildThenInsertAtOffset_FindsTheInsertedRowFirst()
    {
        const int dim = 32;
        var slab = TestData.Slab(5000, dim, seed: 2);
        var postings = new List<AnnExactCandidate>();
        for (var i = 0; i < 500; i++)
            postings.Add(new AnnExactCandidate((ulong)i + 1, slab, i * dim, dim));

        fixed (float* mapped = slab)
        {
            var index = new AnnHnswIndex(AnnMetric.InnerProduct, AnnHnswParameters.Default);
            index.AttachMappedEmbeddings((nint)mapped, slab.Length, dim);
            TestData.Ok(index.TryBuild(postings));
            TestData.Ok(index.TryInsertAtOffset(88888, 4000 * dim));

            var row = TestData.Row(slab, 4000, dim);
            var hits = TestData.Ok(index.TrySearch(row, 1, efSearch: 200));
            Assert.Equal(88888UL, hits[0].Id);
        }
    }
}
