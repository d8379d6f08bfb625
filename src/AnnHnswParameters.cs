/*
 * Holds the tuning values for an HNSW graph build and search. The public constructor stores them
 * unchecked, while TryCreate validates M, EfConstruction and EfSearch and returns a Result error
 * instead of throwing. The three extend and keep flags are stored as given and are never checked.
 */
using Robotico.Result;

namespace Lorrovex.Ann;

public sealed class AnnHnswParameters
{
    /// <summary>
    /// Stores the values as given with no range checks; use TryCreate to have them validated.
    /// </summary>
    public AnnHnswParameters(
        int m,
        int efConstruction,
        int efSearch,
        bool extendCandidates = false,
        bool extendPrune = false,
        bool keepPrunedConnections = false)
    {
        M = m;
        EfConstruction = efConstruction;
        EfSearch = efSearch;
        ExtendCandidates = extendCandidates;
        ExtendPrune = extendPrune;
        KeepPrunedConnections = keepPrunedConnections;
    }

    public static Result<AnnHnswParameters> TryCreate(
        int m = 16,
        int efConstruction = 64,
        int efSearch = 50,
        bool extendCandidates = false,
        bool extendPrune = false,
        bool keepPrunedConnections = false)
    {
        // The checks run in the order M, EfConstruction, EfSearch, so only the first failing value
        // is reported; for example, m=1 with efSearch=0 yields the M error.
        if (m < 2)
            return Result.Error<AnnHnswParameters>(AnnErrors.Parameters($"HNSW M must be ≥ 2 (got {m}). Hint: use Default or M=16."));
        if (efConstruction < 1)
            return Result.Error<AnnHnswParameters>(AnnErrors.Parameters($"HNSW EfConstruction must be ≥ 1 (got {efConstruction})."));
        if (efSearch < 1)
            return Result.Error<AnnHnswParameters>(AnnErrors.Parameters($"HNSW EfSearch must be ≥ 1 (got {efSearch})."));

        return Result.Success(new AnnHnswParameters(m, efConstruction, efSearch, extendCandidates, extendPrune, keepPrunedConnections));
    }

    /// <summary>
    /// Uses the same values as TryCreate's defaults, built directly without validation.
    /// </summary>
    public static AnnHnswParameters Default { get; } = new(16, 64, 50, false, false, false);

    public int M { get; }
    public int EfConstruction { get; }
    public int EfSearch { get; }
    public bool ExtendCandidates { get; }
    public bool ExtendPrune { get; }
    public bool KeepPrunedConnections { get; }
}
