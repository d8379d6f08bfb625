/*
 * Immutable search result pairing a candidate identifier with its score.
 */
namespace Lorrovex.Ann;

public readonly struct AnnExactHit
{
    public AnnExactHit(ulong id, float score)
    {
        Id = id;
        Score = score;
    }

    public ulong Id { get; }

    public float Score { get; }
}
