/*
 * Immutable snapshot of an HNSW graph's shape: how many nodes are alive, isolated level-0 nodes,
 * average level-0 degree, the top level and the entry point's level-0 degree. The constructor
 * stores each value without checking it.
 */
namespace Lorrovex.Ann;

/// <summary>Point-in-time graph shape diagnostics for HNSW builds.</summary>
public sealed class AnnHnswGraphStats
{
    public AnnHnswGraphStats(int aliveCount, int isolatedLevel0, double averageDegreeLevel0, int maxLevel, int entryPointDegreeLevel0)
    {
        AliveCount = aliveCount;
        IsolatedLevel0 = isolatedLevel0;
        AverageDegreeLevel0 = averageDegreeLevel0;
        MaxLevel = maxLevel;
        EntryPointDegreeLevel0 = entryPointDegreeLevel0;
    }

    public int AliveCount { get; }

    public int IsolatedLevel0 { get; }

    public double AverageDegreeLevel0 { get; }

    public int MaxLevel { get; }

    public int EntryPointDegreeLevel0 { get; }
}
