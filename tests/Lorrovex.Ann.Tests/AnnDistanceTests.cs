/*
 * Pins AnnDistance's scores and kernels to values worked out by hand. The tests cover TryScore's
 * higher-is-closer score for each metric and its error codes, in-place L2 normalization, and the
 * two- and four-way inner-product and sbyte-dot kernels. The multi-way kernels are checked against
 * the single-row kernel, and the sbyte kernels also against a plain scalar sum. Several vector
 * lengths are tried, so short and longer inputs both go through each kernel.
 */
namespace Lorrovex.Ann.Tests;

public class AnnDistanceTests
{
    [Fact]
    public void TryScore_GivesHigherIsCloserScoresPerMetric()
    {
        // Cosine of (1,0) and (1,1) is 1/√2 = √0.5, and the inner product of (1,2) and (3,4) is 3
        // + 8 = 11. For L2 the score is minus the distance, √(9+16) = 5, so -5, not the squared
        // -25, which keeps higher meaning closer.
        Assert.Equal(MathF.Sqrt(0.5f), TestData.Ok(AnnDistance.TryScore(AnnMetric.Cosine, [1f, 0f], [1f, 1f])), 5);
        Assert.Equal(11f, TestData.Ok(AnnDistance.TryScore(AnnMetric.InnerProduct, [1f, 2f], [3f, 4f])));
        Assert.Equal(-5f, TestData.Ok(AnnDistance.TryScore(AnnMetric.L2, [0f, 0f], [3f, 4f])));
    }

    [Fact]
    public void TryScore_RefusesMismatchedEmptyAndUnknownMetricWithTheirCodes()
    {
        Assert.Equal(AnnErrorCodes.Dimension, TestData.Code(AnnDistance.TryScore(AnnMetric.L2, [1f, 2f], [1f])));
        // Empty vectors are a dimension error even though both lengths match.
        Assert.Equal(AnnErrorCodes.Dimension, TestData.Code(AnnDistance.TryScore(AnnMetric.Cosine, [], [])));
        // An unknown metric with mismatched lengths yields Metric and not Dimension, so the metric
        // is checked first.
        Assert.Equal(AnnErrorCodes.Metric, TestData.Code(AnnDistance.TryScore((AnnMetric)7, [1f], [1f, 2f])));
    }

    [Fact]
    public void NormalizeL2InPlace_ScalesToUnitNormAndLeavesZeroVectorsAlone()
    {
        float[] small = [3f, 4f];
        AnnDistance.NormalizeL2InPlace(small);
        // (3,4) has norm 5, so it scales to (0.6, 0.8).
        Assert.Equal([0.6f, 0.8f], small);

        var wide = TestData.Slab(1, 37, seed: 3);
        AnnDistance.NormalizeL2InPlace(wide);
        Assert.Equal(1d, AnnDistance.EuclideanNorm(wide), 5);

        var zero = new float[20];
        AnnDistance.NormalizeL2InPlace(zero);
        // A zero vector has no norm to divide by, and it has to stay all zeros instead of turning
        // into NaN.
        Assert.All(zero, value => Assert.Equal(0f, value));
    }

    [Theory]
    [InlineData(5)]
    [InlineData(20)]
    public void InnerProductMultiWay_AgreesWithSingleKernel(int length)
    {
        var slab = TestData.Slab(5, length, seed: length);
        var query = TestData.Row(slab, 0, length);
        var rows = Enumerable.Range(1, 4).Select(r => TestData.Row(slab, r, length)).ToArray();

        // Each call scores one query against two or four rows at once; every output must match the
        // single-row kernel to 4 decimals, because a different summing order can shift a float sum
        // slightly.
        AnnDistance.InnerProduct2Unchecked(query, rows[0], rows[1], out var a2, out var b2);
        AnnDistance.InnerProduct4Unchecked(query, rows[0], rows[1], rows[2], rows[3], out var a4, out var b4, out var c4, out var d4);

        float[] four = [a4, b4, c4, d4];
        for (var r = 0; r < 4; r++)
            Assert.Equal(AnnDistance.InnerProductUnchecked(query, rows[r]), four[r], 4);
        Assert.Equal(AnnDistance.InnerProductUnchecked(query, rows[0]), a2, 4);
        Assert.Equal(AnnDistance.InnerProductUnchecked(query, rows[1]), b2, 4);
    }

    [Theory]
    [InlineData(9)]
    [InlineData(37)]
    [InlineData(100)]
    public void SbyteDotMultiWay_AgreesWithSingleKernelAndScalarSum(int length)
    {
        // Values cover the full sbyte range -128 to 127, so one product can reach 16384; the int
        // results are compared exactly.
        var random = new Random(length);
        var rows = new sbyte[5][];
        for (var r = 0; r < rows.Length; r++)
        {
            rows[r] = new sbyte[length];
            for (var i = 0; i < length; i++)
                rows[r][i] = (sbyte)random.Next(-128, 128);
        }

        var slab = rows.SelectMany(row => row).ToArray();
        int[] expected = new int[4];
        for (var r = 0; r < 4; r++)
        {
            for (var i = 0; i < length; i++)
                expected[r] += rows[0][i] * rows[r + 1][i];
            Assert.Equal(expected[r], AnnDistance.DotSbytesUnchecked(rows[0], rows[r + 1]));
            // The offset overload reads row r + 1 from the flattened slab at (r + 1) * length, so
            // with length 9, row 2 starts at element 18.
            Assert.Equal(expected[r], AnnDistance.DotSbytesUnchecked(rows[0], slab, (r + 1) * length, length));
        }

        AnnDistance.DotSbytes2Unchecked(rows[0], rows[1], rows[2], out var a2, out var b2);
        AnnDistance.DotSbytes4Unchecked(rows[0], rows[1], rows[2], rows[3], rows[4], out var a4, out var b4, out var c4, out var d4);
        Assert.Equal(expected, new[] { a4, b4, c4, d4 });
        Assert.Equal(expected[..2], new[] { a2, b2 });
    }

    [Fact]
    public void CosineSimilarityKnownQueryNorm_AgreesWithCosineSimilarity()
    {
        var slab = TestData.Slab(2, 19, seed: 4);
        var query = TestData.Row(slab, 0, 19);
        var candidate = TestData.Row(slab, 1, 19);

        Assert.Equal(
            AnnDistance.CosineSimilarity(query, candidate),
            AnnDistance.CosineSimilarityKnownQueryNorm(query, candidate, AnnDistance.EuclideanNorm(query)),
            5);
        // Against an all-zero candidate, the known-norm cosine returns 0 instead of dividing by
        // the candidate's zero norm.
        Assert.Equal(0f, AnnDistance.CosineSimilarityKnownQueryNorm(query, new float[19], AnnDistance.EuclideanNorm(query)));
    }
}
