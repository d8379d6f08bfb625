/*
 * Computes the similarity and distance scores behind IVF candidate ranking, for float embeddings
 * and for signed-byte embeddings. Public entry points either validate their inputs (matching
 * lengths, non-empty spans, a known metric) or skip those checks for callers that already hold
 * them. They then pass to SIMD kernels that accumulate in vector lanes, reduce once to a scalar
 * and finish the leftover elements in a scalar tail. The multi-candidate variants share one query
 * load across two or four candidates. Float kernels return double sums so that cosine and L2 do
 * their final division and square root in double precision.
 */
using System.Numerics;
using System.Numerics.Tensors;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using Robotico.Result;

namespace Lorrovex.Ann;

/// <summary>Vectorized primitives for IVF distance scoring (SIMD / <see cref="TensorPrimitives"/>).</summary>
public static class AnnDistance
{
    /// <summary>
    /// Four-way inner product with the query vector. One query load feeds all four candidates; on AVX
    /// hardware the dims are processed in 256-bit passes, using FMA when it is available.
    /// </summary>
    public static void InnerProduct4Unchecked(ReadOnlySpan<float> query, ReadOnlySpan<float> a, ReadOnlySpan<float> b,
        ReadOnlySpan<float> c, ReadOnlySpan<float> d, out float da, out float db, out float dc, out float dd)
    {
        // The AVX kernel needs at least one full 8-float pass; shorter queries go through the
        // per-candidate scalar or library path. Candidate spans are read at every index of the
        // query, so each must be at least as long as the query.
        if (Avx.IsSupported && query.Length >= 8)
        {
            InnerProduct4Avx(query, a, b, c, d, out da, out db, out dc, out dd);
            return;
        }

        // Fallback: four independent calls, each reading the query again.
        da = InnerProductUnchecked(query, a);
        db = InnerProductUnchecked(query, b);
        dc = InnerProductUnchecked(query, c);
        dd = InnerProductUnchecked(query, d);
    }

    /// <summary>Two-way inner product; see <see cref="InnerProduct4Unchecked"/>.</summary>
    public static void InnerProduct2Unchecked(ReadOnlySpan<float> query, ReadOnlySpan<float> a,
        ReadOnlySpan<float> b, out float da, out float db)
    {
        // Same rule as the four-way form: at least 8 floats before the AVX kernel is worth
        // entering.
        if (Avx.IsSupported && query.Length >= 8)
        {
            InnerProduct2Avx(query, a, b, out da, out db);
            return;
        }

        da = InnerProductUnchecked(query, a);
        db = InnerProductUnchecked(query, b);
    }

    /// <summary>Two-way int8 dot product (PMADDWD via AVX2).</summary>
    public static void DotSbytes2Unchecked(ReadOnlySpan<sbyte> query, ReadOnlySpan<sbyte> a, ReadOnlySpan<sbyte> b,
        out int da, out int db)
    {
        // AVX2 widens 16 sbytes per step, so at least one full chunk is needed; below that, or
        // without AVX2, each candidate is scored on its own.
        if (Avx2.IsSupported && query.Length >= 16)
        {
            DotSbytes2Avx2(query, a, b, out da, out db);
            return;
        }

        da = DotSbytesUnchecked(query, a);
        db = DotSbytesUnchecked(query, b);
    }

    /// <summary>Four-way int8 dot product; see <see cref="DotSbytes2Unchecked"/>.</summary>
    public static void DotSbytes4Unchecked(ReadOnlySpan<sbyte> query, ReadOnlySpan<sbyte> a, ReadOnlySpan<sbyte> b,
        ReadOnlySpan<sbyte> c, ReadOnlySpan<sbyte> d, out int da, out int db, out int dc, out int dd)
    {
        // Same 16-element threshold as the two-way form.
        if (Avx2.IsSupported && query.Length >= 16)
        {
            DotSbytes4Avx2(query, a, b, c, d, out da, out db, out dc, out dd);
            return;
        }

        da = DotSbytesUnchecked(query, a);
        db = DotSbytesUnchecked(query, b);
        dc = DotSbytesUnchecked(query, c);
        dd = DotSbytesUnchecked(query, d);
    }

    /// <summary>
    /// The query and all four candidates are pinned so that raw pointers can feed the unaligned
    /// 256-bit loads. Four separate accumulators keep the candidates' sums apart, and each loaded
    /// query vector is reused four times.
    /// </summary>
    private static unsafe void InnerProduct4Avx(ReadOnlySpan<float> query, ReadOnlySpan<float> a, ReadOnlySpan<float> b,
        ReadOnlySpan<float> c, ReadOnlySpan<float> d, out float da, out float db, out float dc, out float dd)
    {
        fixed (float* q = &MemoryMarshal.GetReference(query))
        fixed (float* pa = &MemoryMarshal.GetReference(a))
        fixed (float* pb = &MemoryMarshal.GetReference(b))
        fixed (float* pc = &MemoryMarshal.GetReference(c))
        fixed (float* pd = &MemoryMarshal.GetReference(d))
        {
            var accA = Vector256<float>.Zero;
            var accB = Vector256<float>.Zero;
            var accC = Vector256<float>.Zero;
            var accD = Vector256<float>.Zero;
            var i = 0;
            var len = query.Length;
            // The FMA test sits outside the loop, so each branch runs a tight loop of its own.
            // Both loops give the same sums up to rounding, because FMA rounds once where multiply
            // then add rounds twice.
            if (Fma.IsSupported)
            {
                // Steps 8 floats at a time. With len 20 this covers indices 0..15 and leaves i at
                // 16 for the tail.
                for (; i <= len - 8; i += 8)
                {
                    var vq = Vector256.LoadUnsafe(in q[i]);
                    accA = Fma.MultiplyAdd(vq, Vector256.LoadUnsafe(in pa[i]), accA);
                    accB = Fma.MultiplyAdd(vq, Vector256.LoadUnsafe(in pb[i]), accB);
                    accC = Fma.MultiplyAdd(vq, Vector256.LoadUnsafe(in pc[i]), accC);
                    accD = Fma.MultiplyAdd(vq, Vector256.LoadUnsafe(in pd[i]), accD);
                }
            }
            else
            {
                for (; i <= len - 8; i += 8)
                {
                    var vq = Vector256.LoadUnsafe(in q[i]);
                    accA = Avx.Add(accA, Avx.Multiply(vq, Vector256.LoadUnsafe(in pa[i])));
                    accB = Avx.Add(accB, Avx.Multiply(vq, Vector256.LoadUnsafe(in pb[i])));
                    accC = Avx.Add(accC, Avx.Multiply(vq, Vector256.LoadUnsafe(in pc[i])));
                    accD = Avx.Add(accD, Avx.Multiply(vq, Vector256.LoadUnsafe(in pd[i])));
                }
            }

            // Each accumulator's 8 lanes are reduced to one float before the scalar tail adds the
            // remaining elements, fewer than 8.
            da = Vector256.Sum(accA);
            db = Vector256.Sum(accB);
            dc = Vector256.Sum(accC);
            dd = Vector256.Sum(accD);
            for (; i < len; i++)
            {
                var v = query[i];
                da += v * a[i];
                db += v * b[i];
                dc += v * c[i];
                dd += v * d[i];
            }
        }
    }

    /// <summary>
    /// Int8 four-way kernel. Each step sign-extends 16 sbytes to 16 int16 lanes, and
    /// MultiplyAddAdjacent multiplies matching lanes and adds neighbouring pairs into 8 int32
    /// lanes. The largest pair sum is 2 × (-128 × -128) = 32768, so no product overflows int16 or
    /// int32.
    /// </summary>
    private static unsafe void DotSbytes4Avx2(ReadOnlySpan<sbyte> query, ReadOnlySpan<sbyte> a, ReadOnlySpan<sbyte> b,
        ReadOnlySpan<sbyte> c, ReadOnlySpan<sbyte> d, out int da, out int db, out int dc, out int dd)
    {
        fixed (sbyte* q = &MemoryMarshal.GetReference(query))
        fixed (sbyte* pa = &MemoryMarshal.GetReference(a))
        fixed (sbyte* pb = &MemoryMarshal.GetReference(b))
        fixed (sbyte* pc = &MemoryMarshal.GetReference(c))
        fixed (sbyte* pd = &MemoryMarshal.GetReference(d))
        {
            var accA = Vector256<int>.Zero;
            var accB = Vector256<int>.Zero;
            var accC = Vector256<int>.Zero;
            var accD = Vector256<int>.Zero;
            var i = 0;
            var len = query.Length;
            // With len 40 the loop runs at i=0 and i=16, stops at i=32, and the tail covers
            // 32..39.
            for (; i <= len - 16; i += 16)
            {
                var vq = Avx2.ConvertToVector256Int16(Vector128.LoadUnsafe(in q[i]));
                accA = Avx2.Add(accA, Avx2.MultiplyAddAdjacent(vq, Avx2.ConvertToVector256Int16(Vector128.LoadUnsafe(in pa[i]))));
                accB = Avx2.Add(accB, Avx2.MultiplyAddAdjacent(vq, Avx2.ConvertToVector256Int16(Vector128.LoadUnsafe(in pb[i]))));
                accC = Avx2.Add(accC, Avx2.MultiplyAddAdjacent(vq, Avx2.ConvertToVector256Int16(Vector128.LoadUnsafe(in pc[i]))));
                accD = Avx2.Add(accD, Avx2.MultiplyAddAdjacent(vq, Avx2.ConvertToVector256Int16(Vector128.LoadUnsafe(in pd[i]))));
            }

            // Lane sums are taken before the tail so that the scalar products add straight into
            // the int totals.
            da = Sum256(accA);
            db = Sum256(accB);
            dc = Sum256(accC);
            dd = Sum256(accD);
            for (; i < len; i++)
            {
                var v = query[i];
                da += v * a[i];
                db += v * b[i];
                dc += v * c[i];
                dd += v * d[i];
            }
        }
    }

    /// <summary>
    /// Two-candidate version of the float AVX kernel. Here the FMA check sits inside the loop body,
    /// but it gives the same result as the four-way kernel.
    /// </summary>
    private static unsafe void InnerProduct2Avx(ReadOnlySpan<float> query, ReadOnlySpan<float> a, ReadOnlySpan<float> b,
        out float da, out float db)
    {
        fixed (float* q = &MemoryMarshal.GetReference(query))
        fixed (float* pa = &MemoryMarshal.GetReference(a))
        fixed (float* pb = &MemoryMarshal.GetReference(b))
        {
            var accA = Vector256<float>.Zero;
            var accB = Vector256<float>.Zero;
            var i = 0;
            var len = query.Length;
            for (; i <= len - 8; i += 8)
            {
                var vq = Vector256.LoadUnsafe(in q[i]);
                if (Fma.IsSupported)
                {
                    accA = Fma.MultiplyAdd(vq, Vector256.LoadUnsafe(in pa[i]), accA);
                    accB = Fma.MultiplyAdd(vq, Vector256.LoadUnsafe(in pb[i]), accB);
                }
                else
                {
                    accA = Avx.Add(accA, Avx.Multiply(vq, Vector256.LoadUnsafe(in pa[i])));
                    accB = Avx.Add(accB, Avx.Multiply(vq, Vector256.LoadUnsafe(in pb[i])));
                }
            }

            da = Vector256.Sum(accA);
            db = Vector256.Sum(accB);
            for (; i < len; i++)
            {
                var v = query[i];
                da += v * a[i];
                db += v * b[i];
            }
        }
    }

    /// <summary>
    /// Two-candidate int8 kernel with the same widen and pairwise multiply-add scheme and the same
    /// 16-element stride as the four-way form.
    /// </summary>
    private static unsafe void DotSbytes2Avx2(ReadOnlySpan<sbyte> query, ReadOnlySpan<sbyte> a, ReadOnlySpan<sbyte> b,
        out int da, out int db)
    {
        fixed (sbyte* q = &MemoryMarshal.GetReference(query))
        fixed (sbyte* pa = &MemoryMarshal.GetReference(a))
        fixed (sbyte* pb = &MemoryMarshal.GetReference(b))
        {
            var accA = Vector256<int>.Zero;
            var accB = Vector256<int>.Zero;
            var i = 0;
            var len = query.Length;
            for (; i <= len - 16; i += 16)
            {
                var vq = Avx2.ConvertToVector256Int16(Vector128.LoadUnsafe(in q[i]));
                accA = Avx2.Add(accA, Avx2.MultiplyAddAdjacent(vq, Avx2.ConvertToVector256Int16(Vector128.LoadUnsafe(in pa[i]))));
                accB = Avx2.Add(accB, Avx2.MultiplyAddAdjacent(vq, Avx2.ConvertToVector256Int16(Vector128.LoadUnsafe(in pb[i]))));
            }

            da = Sum256(accA);
            db = Sum256(accB);
            for (; i < len; i++)
            {
                var v = query[i];
                da += v * a[i];
                db += v * b[i];
            }
        }
    }

    /// <summary>
    /// Adds the 8 int32 lanes one at a time by element extraction. HorizontalSum gets the same
    /// total through shuffles.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Sum256(Vector256<int> acc)
    {
        var sum = 0;
        for (var lane = 0; lane < Vector256<int>.Count; lane++)
            sum += Vector256.GetElement(acc, lane);

        return sum;
    }

    /// <summary>Cosine similarity between two equal-length embeddings (SIMD-accelerated when available).</summary>
    /// <exception cref="ArgumentException">Span lengths differ.</exception>
    public static float CosineSimilarity(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        // A length mismatch throws here, before any arithmetic. TryScore turns the same case into
        // an error result instead.
        EnsureSameLength(a, b);

        // Empty input scores 0 rather than dividing 0 by 0.
        if (a.Length == 0)
            return 0;

        DotNorms(a, b, out var dot, out var normASq, out var normBSq);

        // A zero vector has no direction, so its similarity is defined as 0 instead of NaN.
        if (normASq == 0 || normBSq == 0)
            return 0;

        // The division happens in double before narrowing. With a=b=(3,4): dot=25, both squared
        // norms are 25, and 25/(5*5)=1.
        return (float)(dot / (Math.Sqrt(normASq) * Math.Sqrt(normBSq)));
    }

    /// <summary>Inner product; lengths must match.</summary>
    /// <exception cref="ArgumentException">Span lengths differ.</exception>
    public static float InnerProduct(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        // Throws on a length mismatch; empty spans then return 0 without calling into the library.
        EnsureSameLength(a, b);

        if (a.Length == 0)
            return 0;

        return InnerProductUnchecked(a, b);
    }

    /// <summary>
    /// Inner product between two embeddings <b>known to be the same length and non-empty</b> (caller
    /// guarantee). Backed by
    /// <see cref="TensorPrimitives.Dot(ReadOnlySpan{float}, ReadOnlySpan{float})"/>; skips the per-call
    /// length check <see cref="InnerProduct"/> performs.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float InnerProductUnchecked(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        // Delegates entirely to TensorPrimitives, which picks its own vector width.
        return TensorPrimitives.Dot(a, b);
    }

    /// <summary>
    /// Unchecked signed-byte dot product for the IVF SIMD-sidecar query match. Both spans have
    /// the same known length. On AVX2 hardware this uses <c>PMADDWD</c>-based widening; otherwise
    /// a scalar <c>sbyte × sbyte → int</c> loop.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int DotSbytesUnchecked(ReadOnlySpan<sbyte> a, ReadOnlySpan<sbyte> b)
    {
        // The AVX2 path needs at least one full 16-byte chunk. Below that, a plain loop multiplies
        // sbyte pairs in int.
        if (Avx2.IsSupported && a.Length >= 16)
            return DotSbytesAvx2(a, b);

        var sum = 0;

        // The loop runs over a's length and indexes b with the same i, so b must be at least that
        // long.
        for (var i = 0; i < a.Length; i++)
            sum += a[i] * b[i];

        return sum;
    }

    /// <summary>
    /// <see cref="DotSbytesUnchecked(ReadOnlySpan{sbyte},ReadOnlySpan{sbyte})"/> over a slab slice
    /// starting at <paramref name="offset"/>, reading raw element references directly so the AVX2
    /// kernel touches the slab's bytes in place with no per-call span construction. Caller
    /// guarantees the slice is in range and <paramref name="length"/> is the common embedding
    /// dimensionality.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int DotSbytesUnchecked(sbyte[] query, sbyte[] slab, int offset, int length)
    {
        // Same threshold as the span overload. The slab is read starting at offset, while the
        // query is read from element 0.
        if (Avx2.IsSupported && length >= 16)
            return DotSbytesAvx2Offset(query, slab, offset, length);

        var sum = 0;

        // Scalar path: reads slab[offset + i] for i in 0..length-1, so offset + length must stay
        // within the slab.
        for (var i = 0; i < length; i++)
            sum += query[i] * slab[offset + i];

        return sum;
    }

    /// <summary>Euclidean distance (L2); lengths must match.</summary>
    /// <exception cref="ArgumentException">Span lengths differ.</exception>
    public static float L2Distance(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        // Throws on a length mismatch; empty spans are at distance 0.
        EnsureSameLength(a, b);

        if (a.Length == 0)
            return 0;

        // The sum of squared differences comes back as double, and the square root is taken before
        // narrowing to float.
        return (float)Math.Sqrt(L2Squared(a, b));
    }

    /// <summary>Scales <paramref name="values"/> so its L2 norm is 1 (no-op when norm is zero).</summary>
    public static void NormalizeL2InPlace(Span<float> values)
    {
        if (values.Length == 0)
            return;

        // The squared norm is accumulated in double. A zero vector is left unchanged instead of
        // being scaled by infinity.
        var norm = NormSquared(values);

        if (norm == 0)
            return;

        // Uses a reciprocal so each element is multiplied instead of divided. For (3,4): the
        // squared norm is 25, scale=0.2, and the result is (0.6,0.8).
        var scale = (float)(1d / Math.Sqrt(norm));

        if (Vector.IsHardwareAccelerated && values.Length >= Vector<float>.Count)
            ScaleSimd(values, scale);
        else
            for (var i = 0; i < values.Length; i++)
                values[i] *= scale;
    }

    /// <summary>
    /// Higher scores rank as closer matches:
    /// cosine → similarity [-1,1]; inner product → dot product; L2 → negative Euclidean distance.
    /// </summary>
    /// <returns>Score, or an error result when metric is unknown or embedding lengths differ.</returns>
    public static Result<float> TryScore(AnnMetric metric, ReadOnlySpan<float> query, ReadOnlySpan<float> candidate)
    {
        // Checks are ordered: metric validity first, then a length mismatch, then empty input.
        // Each returns an error result without throwing.
        var valid = AnnMetricCatalog.TryValidate(metric);

        if (valid.IsError(out var err))
            return Result.Error<float>(err);

        if (query.Length != candidate.Length)
            return Result.Error<float>(
                AnnErrors.Dimension(
                    $"Query length {query.Length} != candidate length {candidate.Length}. Hint: use matching dimensions."));

        if (query.Length == 0)
            return Result.Error<float>(AnnErrors.Dimension("Embedding length must be ≥ 1."));

        // L2 is negated so that a smaller distance ranks higher, matching the other metrics'
        // larger-is-closer order. Any metric outside the three arms scores negative infinity,
        // which ranks below every real score.
        var score = metric switch
        {
            AnnMetric.Cosine => CosineSimilarity(query, candidate),
            AnnMetric.InnerProduct => InnerProduct(query, candidate),
            AnnMetric.L2 => -L2Distance(query, candidate),
            _ => float.NegativeInfinity
        };

        return Result.Success(score);
    }

    /// <summary>
    /// Unchecked per-metric score for vectors already known to be non-empty and equal-length.
    /// Skips the per-candidate <see cref="AnnMetricCatalog.TryValidate"/> and length checks.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ScoreUnchecked(AnnMetric metric, ReadOnlySpan<float> query, ReadOnlySpan<float> candidate)
    {
        // Inner product uses the unchecked library call. Cosine and L2 go through the checked
        // methods, so a length mismatch still throws for those metrics.
        return metric switch
        {
            AnnMetric.Cosine => CosineSimilarity(query, candidate),
            AnnMetric.InnerProduct => InnerProductUnchecked(query, candidate),
            AnnMetric.L2 => -L2Distance(query, candidate),
            _ => float.NegativeInfinity
        };
    }

    /// <summary>
    /// Cosine similarity where the query's L2 norm was hoisted to a per-search constant
    /// (<c>queryNorm</c>), so the per-candidate work drops to a single fused dot-product +
    /// candidate-norm pass. <paramref name="queryNorm"/> must equal <c>Math.Sqrt(NormSquared(query))</c>.
    /// </summary>
    public static float CosineSimilarityKnownQueryNorm(ReadOnlySpan<float> query, ReadOnlySpan<float> candidate,
        double queryNorm)
    {
        // One pass gives the dot product and the candidate's squared norm. No length check is
        // made, so the candidate must be at least as long as the query.
        DotAndCandidateNorm(query, candidate, out var dot, out var candidateNormSq);

        // A zero query norm or a zero candidate norm gives 0, matching CosineSimilarity's handling
        // of zero vectors.
        if (queryNorm == 0 || candidateNormSq == 0)
            return 0;

        return (float)(dot / (queryNorm * Math.Sqrt(candidateNormSq)));
    }

    /// <summary>Euclidean (L2) norm over <paramref name="values"/>; zero-length yields zero. Hoist this out of a scoring scan.</summary>
    public static double EuclideanNorm(ReadOnlySpan<float> values)
    {
        // Returns the square root of NormSquared, or 0 for an empty span. Callers can compute this
        // once and pass it as queryNorm.
        return values.Length == 0 ? 0d : Math.Sqrt(NormSquared(values));
    }

    private static void EnsureSameLength(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        // The exception names b as the offending parameter.
        if (a.Length != b.Length)
            throw new ArgumentException($"Span lengths differ ({a.Length} vs {b.Length}).", nameof(b));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static double Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        // Uses vector lanes once at least one full Vector<float> fits. Otherwise each product is
        // widened to double before it is added.
        if (Vector.IsHardwareAccelerated && a.Length >= Vector<float>.Count)
            return DotSimd(a, b);

        double dot = 0;

        for (var i = 0; i < a.Length; i++)
            dot += (double)a[i] * b[i];

        return dot;
    }

    /// <summary>
    /// Lanes accumulate in float. Vector.Dot with a vector of ones sums the lanes into one value,
    /// which is widened to double once.
    /// </summary>
    private static double DotSimd(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        var width = Vector<float>.Count;
        var i = 0;

        // Single float accumulator
        var acc = Vector<float>.Zero;

        // Main loop
        for (; i <= a.Length - width; i += width)
        {
            var va = new Vector<float>(a.Slice(i));
            var vb = new Vector<float>(b.Slice(i));

            acc += va * vb;
        }

        // One deterministic reduction only
        double dot = Vector.Dot(acc, Vector<float>.One);

        // Tail (scalar)
        for (; i < a.Length; i++)
            dot += a[i] * b[i];

        return dot;
    }

    /// <summary>
    /// Fused kernel: dot(query,candidate) + ||candidate||² in one pass (query norm not needed for cosine).
    /// </summary>
    private static void DotAndCandidateNorm(ReadOnlySpan<float> query, ReadOnlySpan<float> candidate,
        out double dot, out double normB)
    {
        // Same threshold rule as Dot. In the scalar path the candidate value is read once as
        // double, so both the dot product and the squared norm are computed in double.
        if (Vector.IsHardwareAccelerated && query.Length >= Vector<float>.Count)
        {
            DotAndCandidateNormSimd(query, candidate, out dot, out normB);
            return;
        }

        dot = 0;
        normB = 0;

        for (var i = 0; i < query.Length; i++)
        {
            double cand = candidate[i]; // hoist: read once, use twice

            dot += query[i] * cand;
            normB += cand * cand;
        }
    }

    /// <summary>
    /// Two float accumulators share each candidate load: one for query·candidate and one for
    /// candidate·candidate. Each is reduced with Vector.Dot against ones.
    /// </summary>
    private static void DotAndCandidateNormSimd(ReadOnlySpan<float> query, ReadOnlySpan<float> candidate,
        out double dot, out double normB)
    {
        var width = Vector<float>.Count;

        var i = 0;

        var accDot = Vector<float>.Zero;
        var accNormB = Vector<float>.Zero;

        for (; i <= query.Length - width; i += width)
        {
            var va = new Vector<float>(query.Slice(i));
            var vb = new Vector<float>(candidate.Slice(i));

            accDot += va * vb;
            accNormB += vb * vb;
        }

        dot = Vector.Dot(accDot, Vector<float>.One);
        normB = Vector.Dot(accNormB, Vector<float>.One);

        // The tail widens the candidate to double before multiplying, unlike DotSimd's tail, which
        // multiplies in float.
        for (; i < query.Length; i++)
        {
            double cand = candidate[i];

            dot += query[i] * cand;
            normB += cand * cand;
        }
    }

    /// <summary>
    /// Fused kernel for (a=query, b=cand): dot(a,b) + ||a||² + ||b||² in one SIMD pass.
    /// </summary>
    private static void DotNorms(ReadOnlySpan<float> a, ReadOnlySpan<float> b,
        out double dot, out double normA, out double normB)
    {
        // Produces a·b, |a|² and |b|² for CosineSimilarity. Short inputs or unaccelerated hardware
        // use the double scalar loop.
        if (Vector.IsHardwareAccelerated && a.Length >= Vector<float>.Count)
        {
            DotNormsSimd(a, b, out dot, out normA, out normB);
            return;
        }

        dot = 0;
        normA = 0;
        normB = 0;

        for (var i = 0; i < a.Length; i++)
        {
            double av = a[i];
            double bv = b[i];

            dot += av * bv;
            normA += av * av;
            normB += bv * bv;
        }
    }

    /// <summary>
    /// Three float accumulators are filled from one load of each input per step, then each is
    /// reduced to a double.
    /// </summary>
    private static void DotNormsSimd(ReadOnlySpan<float> a, ReadOnlySpan<float> b,
        out double dot, out double normA, out double normB)
    {
        var width = Vector<float>.Count;

        var i = 0;

        var accDot = Vector<float>.Zero;
        var accA = Vector<float>.Zero;
        var accB = Vector<float>.Zero;

        for (; i <= a.Length - width; i += width)
        {
            var va = new Vector<float>(a.Slice(i));
            var vb = new Vector<float>(b.Slice(i));

            accDot += va * vb;
            accA += va * va;
            accB += vb * vb;
        }

        dot = Vector.Dot(accDot, Vector<float>.One);
        normA = Vector.Dot(accA, Vector<float>.One);
        normB = Vector.Dot(accB, Vector<float>.One);

        for (; i < a.Length; i++)
        {
            double av = a[i];
            double bv = b[i];

            dot += av * bv;
            normA += av * av;
            normB += bv * bv;
        }
    }

    /// <summary>
    /// Squared Euclidean distance. The scalar path subtracts in float, then squares and sums in
    /// double.
    /// </summary>
    private static double L2Squared(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        if (Vector.IsHardwareAccelerated && a.Length >= Vector<float>.Count)
            return L2SquaredSimd(a, b);

        double sum = 0;

        for (var i = 0; i < a.Length; i++)
        {
            double d = a[i] - b[i];
            sum += d * d;
        }

        return sum;
    }

    /// <summary>
    /// Differences and squares accumulate per lane in float. The tail's difference and square are
    /// also computed in float before being added to the double sum.
    /// </summary>
    private static double L2SquaredSimd(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        var width = Vector<float>.Count;

        var i = 0;
        var acc = Vector<float>.Zero;

        // Main loop
        for (; i <= a.Length - width; i += width)
        {
            var va = new Vector<float>(a.Slice(i));
            var vb = new Vector<float>(b.Slice(i));

            var diff = va - vb;

            acc += diff * diff;
        }

        // One reduction only
        double sum = Vector.Dot(acc, Vector<float>.One);

        // Tail
        for (; i < a.Length; i++)
        {
            var d = a[i] - b[i];
            sum += d * d;
        }

        return sum;
    }

    /// <summary>
    /// Shared by NormalizeL2InPlace and EuclideanNorm. The SIMD branch reduces a float accumulator,
    /// and the else branch accumulates each square in double.
    /// </summary>
    private static double NormSquared(ReadOnlySpan<float> values)
    {
        if (Vector.IsHardwareAccelerated && values.Length >= Vector<float>.Count)
        {
            var width = Vector<float>.Count;

            var i = 0;
            var acc = Vector<float>.Zero;

            for (; i <= values.Length - width; i += width)
            {
                var v = new Vector<float>(values.Slice(i));

                acc += v * v;
            }

            double sum = Vector.Dot(acc, Vector<float>.One);

            for (; i < values.Length; i++)
            {
                double x = values[i];
                sum += x * x; // scalar tail
            }

            return sum;
        }
        else
        {
            double sum = 0;

            for (var i = 0; i < values.Length; i++)
            {
                double d = values[i];
                sum += d * d;
            }

            return sum;
        }
    }

    /// <summary>
    /// Scales in place: each full vector is loaded, multiplied by the broadcast scale and copied
    /// back over the same slice. The leftover elements are scaled one by one.
    /// </summary>
    private static void ScaleSimd(Span<float> values, float scale)
    {
        var width = Vector<float>.Count;
        var vConst = new Vector<float>(scale);

        var i = 0;

        for (; i <= values.Length - width; i += width)
        {
            var v = new Vector<float>(values.Slice(i));
            var result = v * vConst;

            result.CopyTo(values.Slice(i));
        }

        // tail
        for (; i < values.Length; i++)
            values[i] *= scale;
    }

    /// <summary>
    /// AVX2 fast path: <c>PMOVSXBW</c> sign-extends 16 sbytes to int16, then <c>PMADDWD</c>
    /// multiplies adjacent int16 pairs and adds them into eight int32 lanes.
    /// </summary>
    private static unsafe int DotSbytesAvx2(ReadOnlySpan<sbyte> a, ReadOnlySpan<sbyte> b)
    {
        // Pins both spans and hands their pointers to the shared AVX2 driver. The length is taken
        // from a, so b must be at least as long.
        fixed (sbyte* pa = &MemoryMarshal.GetReference(a))
        fixed (sbyte* pb = &MemoryMarshal.GetReference(b))
            return FinishAvx2Dot(pa, pb, a.Length);
    }

    /// <summary>Hottest IVF query/candidate shape: raw element pointers straight off the slab.</summary>
    private static unsafe int DotSbytesAvx2Offset(sbyte[] query, sbyte[] slab, int offset, int length)
    {
        // The query is pinned from element 0 and the slab from element offset, so the kernel reads
        // slab bytes in place.
        fixed (sbyte* pa = &MemoryMarshal.GetArrayDataReference(query))
        fixed (sbyte* pb = &Unsafe.Add(ref MemoryMarshal.GetArrayDataReference(slab), offset))
            return FinishAvx2Dot(pa, pb, length);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe int FinishAvx2Dot(sbyte* pa, sbyte* pb, int length)
    {
        // i starts at 0 and is advanced by AccumulateAvx2 through the ref parameter. It ends at
        // the first index not covered by a full 16-byte chunk.
        var i = 0;
        var total = HorizontalSum(AccumulateAvx2(pa, pb, length, ref i));

        // Scalar tail of at most 15 elements, added in int after the vector total.
        for (; i < length; i++)
            total += pa[i] * pb[i];

        return total;
    }

    /// <summary>
    /// Four independent <see cref="Madd16"/> chains per iteration (64 bytes) so the
    /// widen→pmaddwd→add latency overlaps instead of serializing into one dependency chain,
    /// followed by single 16-byte steps; <paramref name="i"/> reports where the scalar tail
    /// (fewer than 16 bytes) starts.
    /// </summary>
    private static unsafe Vector256<int> AccumulateAvx2(sbyte* pa, sbyte* pb, int len, ref int i)
    {
        // Four independent accumulators let successive Madd16 results be added without waiting on
        // each other.
        var sum0 = Vector256<int>.Zero;
        var sum1 = Vector256<int>.Zero;
        var sum2 = Vector256<int>.Zero;
        var sum3 = Vector256<int>.Zero;

        // With len 100: one 64-byte iteration leaves i=64. The 16-byte loop then runs at 64 and
        // 80, stops at i=96, and the caller's tail covers 96..99.
        while (i <= len - 64)
        {
            sum0 = Avx2.Add(sum0, Madd16(pa, pb, (nuint)i));
            sum1 = Avx2.Add(sum1, Madd16(pa, pb, (nuint)(i + 16)));
            sum2 = Avx2.Add(sum2, Madd16(pa, pb, (nuint)(i + 32)));
            sum3 = Avx2.Add(sum3, Madd16(pa, pb, (nuint)(i + 48)));
            i += 64;
        }

        // The four partial sums are merged before the single-chunk loop, so that loop uses one
        // accumulator.
        var sum = Avx2.Add(Avx2.Add(sum0, sum1), Avx2.Add(sum2, sum3));

        while (i <= len - 16)
        {
            sum = Avx2.Add(sum, Madd16(pa, pb, (nuint)i));
            i += 16;
        }

        return sum;
    }

    /// <summary>One 16-byte chunk at element offset <paramref name="offset"/>: widen + pairwise multiply-add.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Vector256<int> Madd16(sbyte* pa, sbyte* pb, nuint offset)
    {
        // LoadUnsafe with an element offset reads 16 bytes starting at pa+offset. Sign extension
        // keeps negative sbytes negative in int16.
        var va = Avx2.ConvertToVector256Int16(Vector128.LoadUnsafe(in *pa, offset));
        var vb = Avx2.ConvertToVector256Int16(Vector128.LoadUnsafe(in *pb, offset));
        return Avx2.MultiplyAddAdjacent(va, vb);
    }

    /// <summary>
    /// Horizontal sum of 8 int32 lanes: the lower and upper halves are added to collapse 8 lanes
    /// to 4, then two shuffle+add stages reduce down to a scalar.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int HorizontalSum(Vector256<int> acc)
    {
        // Example: lanes 1..8. halved=(6,8,10,12). Swapping the 64-bit halves and adding gives
        // (16,20,16,20). Swapping adjacent lanes and adding puts 36 in lane 0, which is the sum of
        // 1 through 8.
        var halved = Sse2.Add(acc.GetLower(), acc.GetUpper());
        var folded = Sse2.Add(halved, Sse2.Shuffle(halved, 0b_01_00_11_10));
        return Sse2.Add(folded, Sse2.Shuffle(folded, 0b_10_11_00_01)).ToScalar();
    }
}
