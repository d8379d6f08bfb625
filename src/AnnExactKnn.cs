/*
 * Brute-force nearest-neighbour search that scores every candidate against the query and returns
 * the best k. TrySearch checks the metric, k and query length, scores each candidate through
 * AnnDistance.TryScore, and then passes the scored list to SelectTopK. SelectTopK sorts that list
 * in place and copies the leading entries into an immutable array.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;

namespace Lorrovex.Ann;

public static class AnnExactKnn
{
    public static Result<ImmutableArray<AnnExactHit>> TrySearch(
        ReadOnlySpan<float> query,
        IReadOnlyList<AnnExactCandidate> candidates,
        AnnMetric metric,
        int k)
    {
        // A null list throws, while every other bad input comes back as a Result error.
        ArgumentNullException.ThrowIfNull(candidates);

        Result validateMetric = AnnMetricCatalog.TryValidate(metric);
        if (validateMetric.IsError(out IError? metricError))
        {
            return Result.Error<ImmutableArray<AnnExactHit>>(metricError);
        }

        if (k < 1)
        {
            return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Argument("k must be ≥ 1. Hint: pass the desired neighbor count."));
        }

        if (query.Length == 0)
        {
            return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Dimension("Query embedding length must be ≥ 1."));
        }

        // An empty candidate list skips the loop, so the result is an empty array with success.
        List<(ulong Id, float Score)> scored = new(candidates.Count);
        for (int i = 0; i < candidates.Count; i++)
        {
            AnnExactCandidate candidate = candidates[i];
            Result<float> scoreResult = AnnDistance.TryScore(metric, query, candidate.DenseSpan);
            // The first candidate that fails to score stops the whole search, and no partial hits
            // come back.
            if (scoreResult.IsSuccess(out float score, out IError? scoreError) == false)
            {
                return Result.Error<ImmutableArray<AnnExactHit>>(scoreError!);
            }

            scored.Add((candidate.Id, score));
        }

        return Result.Success<ImmutableArray<AnnExactHit>>(SelectTopK(scored, k));
    }

    private static ImmutableArray<AnnExactHit> SelectTopK(List<(ulong Id, float Score)> scored, int k)
    {
        // A higher score ranks first, and equal scores fall back to ascending Id so ties always
        // sort the same way: (7,0.9), (3,0.9), (5,0.2) sorts to 3, 7, 5.
        scored.Sort(static (left, right) =>
        {
            int byScore = right.Score.CompareTo(left.Score);
            if (byScore != 0)
            {
                return byScore;
            }

            return left.Id.CompareTo(right.Id);
        });

        // If k is larger than the candidate count, every candidate is returned: k=10 with 3
        // candidates takes 3.
        int take = Math.Min(k, scored.Count);
        ImmutableArray<AnnExactHit>.Builder builder = ImmutableArray.CreateBuilder<AnnExactHit>(take);
        for (int i = 0; i < take; i++)
        {
            (ulong id, float score) = scored[i];
            builder.Add(new AnnExactHit(id, score));
        }

        return builder.ToImmutable();
    }
}
