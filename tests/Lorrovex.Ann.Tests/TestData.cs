/*
 * Gives the tests seeded random vectors and postings that either own a copy of each row or window
 * a shared slab. It also computes exact top-k ids with AnnExactKnn and unwraps results. Ok fails
 * the test with the error's message when a result fails, and Code fails it when a result succeeds,
 * returning the error's code.
 */
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;

namespace Lorrovex.Ann.Tests;

/// <summary>Random vectors, exact answers and result unwrapping shared by the tests.</summary>
internal static class TestData
{
    public static float[] Slab(int rows, int dimensions, int seed)
    {
        // A fixed seed gives the same values on every run, drawn uniformly from [-1, 1).
        var random = new Random(seed);
        var slab = new float[rows * dimensions];
        for (var i = 0; i < slab.Length; i++)
            slab[i] = (float)(random.NextDouble() * 2 - 1);
        return slab;
    }

    /// <summary>
    /// Copies the row out, so later changes to the slab do not reach the returned array; with 16
    /// dimensions, row 2 is elements 32 to 47.
    /// </summary>
    public static float[] Row(float[] slab, int row, int dimensions) => slab.AsSpan(row * dimensions, dimensions).ToArray();

    /// <summary>Heap postings with ids 1..rows, each owning a copy of its row.</summary>
    public static List<AnnExactCandidate> Postings(float[] slab, int dimensions)
    {
        var postings = new List<AnnExactCandidate>();
        // Integer division drops any trailing partial row.
        for (var i = 0; i < slab.Length / dimensions; i++)
            postings.Add(new AnnExactCandidate((ulong)i + 1, Row(slab, i, dimensions)));
        return postings;
    }

    /// <summary>Postings with ids 1..rows that window the first rows of a shared slab.</summary>
    public static List<AnnExactCandidate> SlabWindows(float[] slab, int rows, int dimensions)
    {
        var postings = new List<AnnExactCandidate>();
        for (var i = 0; i < rows; i++)
            postings.Add(new AnnExactCandidate((ulong)i + 1, slab, i * dimensions, dimensions));
        return postings;
    }

    public static ulong[] ExactIds(float[] query, IReadOnlyList<AnnExactCandidate> postings, AnnMetric metric, int k) =>
        Ids(AnnExactKnn.TrySearch(query, postings, metric, k));

    /// <summary>
    /// Fails the test on an error, then keeps only the ids, in rank order.
    /// </summary>
    public static ulong[] Ids(Result<ImmutableArray<AnnExactHit>> result) => Ok(result).Select(hit => hit.Id).ToArray();

    public static T Ok<T>(Result<T> result)
    {
        Assert.True(result.IsSuccess(out var value, out var error), error?.Message);
        return value;
    }

    public static void Ok(Result result)
    {
        Assert.False(result.IsError(out var error), error?.Message);
    }

    public static string Code(Result result)
    {
        Assert.True(result.IsError(out var error));
        // The cast expects a SimpleError; any other IError throws InvalidCastException, which also
        // fails the test.
        return ((SimpleError)error).Code;
    }

    public static string Code<T>(Result<T> result)
    {
        // Result<T> offers only IsSuccess, so a failure is asserted by that call returning false.
        Assert.False(result.IsSuccess(out _, out var error));
        return ((SimpleError)error).Code;
    }
}
