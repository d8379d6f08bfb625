/*
 * Checks that an AnnMetric value is one of the three supported members and reports whether a
 * metric ranks larger scores as better.
 */
using Robotico.Result;

namespace Lorrovex.Ann;

public static class AnnMetricCatalog
{
    public static Result TryValidate(AnnMetric metric)
    {
        // An enum variable can hold values outside its named members, so these are rejected, and
        // the message shows the raw number.
        if (metric is not (AnnMetric.Cosine or AnnMetric.InnerProduct or AnnMetric.L2))
            return Result.Error(AnnErrors.Metric(
                $"Unknown AnnMetric value '{(byte)metric}'. Supported: Cosine, InnerProduct, L2."));

        return Result.Success();
    }

    public static bool PreferHigherScore(AnnMetric metric) =>
        metric is AnnMetric.Cosine or AnnMetric.InnerProduct;
}
