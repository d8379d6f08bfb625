/*
 * Holds immutable DiskANN graph-build settings. TryCreate checks its arguments and returns either
 * a Result error or a new instance, while the constructor and Default skip those checks.
 */
using Robotico.Result;
using Robotico.Result.Errors;

namespace Lorrovex.Ann;

/// <summary>
/// Parameters for DiskANN-style graph construction.
/// </summary>
public sealed class AnnDiskAnnParameters
{
    public static AnnDiskAnnParameters Default { get; } = new(maxDegree: 32, alpha: 1.2f, beamWidth: 64);

    public AnnDiskAnnParameters(int maxDegree, float alpha, int beamWidth)
    {
        MaxDegree = maxDegree;
        Alpha = alpha;
        BeamWidth = beamWidth;
    }

    public int MaxDegree { get; }

    public float Alpha { get; }

    public int BeamWidth { get; }

    public static Result<AnnDiskAnnParameters> TryCreate(
        int maxDegree = 32,
        float alpha = 1.2f,
        int beamWidth = 64)
    {
        // Checks run in order and the first failure returns, so maxDegree 1 with alpha 0 reports
        // only the MaxDegree error.
        if (maxDegree < 2)
        {
            return Result.Error<AnnDiskAnnParameters>(AnnErrors.Parameters(
                $"DiskANN MaxDegree must be ≥ 2 (got {maxDegree}). Hint: use Default or 32."));
        }

        // Any comparison with NaN is false, so NaN passes the alpha < 1 test and needs IsNaN;
        // positive infinity also passes it, hence IsInfinity.
        if (alpha < 1f || float.IsNaN(alpha) || float.IsInfinity(alpha))
        {
            return Result.Error<AnnDiskAnnParameters>(AnnErrors.Parameters(
                $"DiskANN Alpha must be finite and ≥ 1 (got {alpha}). Hint: use 1.2."));
        }

        if (beamWidth < 1)
        {
            return Result.Error<AnnDiskAnnParameters>(AnnErrors.Parameters(
                $"DiskANN BeamWidth must be ≥ 1 (got {beamWidth})."));
        }

        return Result.Success(new AnnDiskAnnParameters(maxDegree, alpha, beamWidth));
    }
}
