/*
 * Checks that the metric catalog and each parameter factory accept defaults and in-range values,
 * and that they refuse each out-of-range value with the Parameters code; an unknown metric gets
 * the Metric code instead.
 */
namespace Lorrovex.Ann.Tests;

public class ParameterValidationTests
{
    [Fact]
    public void MetricCatalog_RefusesUnknownMetric()
    {
        TestData.Ok(AnnMetricCatalog.TryValidate(AnnMetric.L2));
        Assert.Equal(AnnErrorCodes.Metric, TestData.Code(AnnMetricCatalog.TryValidate((AnnMetric)3)));
    }

    [Fact]
    public void TryCreate_RefusesOutOfRangeValuesWithParametersCode()
    {
        TestData.Ok(AnnHnswParameters.TryCreate());
        TestData.Ok(AnnIvfParameters.TryCreate());
        // A codebook size of 256 is accepted, while 1 and 257 are refused below.
        TestData.Ok(AnnPqParameters.TryCreate(codebookSize: 256));
        // Alpha 1 is accepted, while 0.99, NaN and positive infinity are refused below.
        TestData.Ok(AnnDiskAnnParameters.TryCreate(alpha: 1f));

        // Each call passes one bad value and leaves the other named arguments at their defaults,
        // so each code reflects that single value.
        string[] codes =
        [
            TestData.Code(AnnHnswParameters.TryCreate(m: 1)),
            TestData.Code(AnnHnswParameters.TryCreate(efConstruction: 0)),
            TestData.Code(AnnHnswParameters.TryCreate(efSearch: 0)),
            TestData.Code(AnnIvfParameters.TryCreate(nlist: 0)),
            TestData.Code(AnnIvfParameters.TryCreate(nprobe: 0)),
            TestData.Code(AnnPqParameters.TryCreate(subspaces: 0)),
            TestData.Code(AnnPqParameters.TryCreate(codebookSize: 1)),
            TestData.Code(AnnPqParameters.TryCreate(codebookSize: 257)),
            TestData.Code(AnnDiskAnnParameters.TryCreate(maxDegree: 1)),
            TestData.Code(AnnDiskAnnParameters.TryCreate(alpha: 0.99f)),
            TestData.Code(AnnDiskAnnParameters.TryCreate(alpha: float.NaN)),
            TestData.Code(AnnDiskAnnParameters.TryCreate(alpha: float.PositiveInfinity)),
            TestData.Code(AnnDiskAnnParameters.TryCreate(beamWidth: 0)),
        ];
        Assert.All(codes, code => Assert.Equal(AnnErrorCodes.Parameters, code));
    }
}
