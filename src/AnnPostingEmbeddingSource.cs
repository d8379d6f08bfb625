/*
 * Looks up a dense embedding by id in a fixed set of postings and copies it into a caller's
 * buffer.
 */
using Robotico.Result;

namespace Lorrovex.Ann;

public sealed class AnnPostingEmbeddingSource : IAnnEmbeddingSource
{
    private readonly Dictionary<ulong, AnnExactCandidate> _byId;

    public AnnPostingEmbeddingSource(IReadOnlyList<AnnExactCandidate> postings)
    {
        ArgumentNullException.ThrowIfNull(postings);
        _byId = new Dictionary<ulong, AnnExactCandidate>(postings.Count);
        // A later posting with the same id replaces an earlier one, so the last duplicate wins.
        foreach (var posting in postings)
            _byId[posting.Id] = posting;
    }

    public Result TryCopyDense(ulong id, Span<float> destination)
    {
        // An unknown id and a length mismatch with the destination give the same "Missing
        // embedding" error, and nothing is written on failure.
        if (!_byId.TryGetValue(id, out var posting) || posting.Dimensions != destination.Length)
            return Result.Error(AnnErrors.Argument($"Missing embedding {id}."));

        posting.DenseSpan.CopyTo(destination);
        return Result.Success();
    }
}
