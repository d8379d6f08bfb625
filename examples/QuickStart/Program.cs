using Lorrovex.Ann;

// Builds an HNSW index over a few vectors and prints the hits of one search.
var postings = new List<AnnExactCandidate>
{
    new(1, [1f, 0f, 0f]),
    new(2, [0.9f, 0.1f, 0f]),
    new(3, [0f, 1f, 0f]),
    new(4, [0f, 0f, 1f]),
    new(5, [0.5f, 0.5f, 0.1f]),
};

var index = new AnnHnswIndex(AnnMetric.Cosine, AnnHnswParameters.Default);
if (index.TryBuild(postings).IsError(out var buildError))
{
    Console.Error.WriteLine($"Build failed: {buildError.Message}");
    return 1;
}

if (!index.TrySearch([1f, 0.05f, 0f], k: 3).IsSuccess(out var hits, out var searchError))
{
    Console.Error.WriteLine($"Search failed: {searchError.Message}");
    return 1;
}

foreach (var hit in hits)
    Console.WriteLine($"id {hit.Id}  score {hit.Score:F4}");

return 0;
