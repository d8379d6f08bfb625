/*
 * Issues SSE Prefetch0 hints for the start of one embedding stored in a float array, in unmanaged
 * float memory, or in an sbyte array, so that scoring that follows finds the data in cache. Each
 * method returns without effect when SSE is unavailable, the dimension is not positive or the
 * offset is out of range. The hints never read or change the data.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;

namespace Lorrovex.Ann;

/// <summary>
/// Hardware prefetch hints for slab scoring.
/// </summary>
internal static class AnnPrefetch
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void Embedding(float[] slab, int offset, int dim)
    {
        if (!Sse.IsSupported || dim <= 0 || (uint)offset >= (uint)slab.Length) return;

        // Covers at most the first 128 floats, with one hint every 16 floats (64 bytes), clipped
        // to the array end; for example, offset 0 with dim 300 issues 8 hints.
        var end = Math.Min(offset + Math.Min(dim, 128), slab.Length);
        ref var basePtr = ref MemoryMarshal.GetArrayDataReference(slab);
        for (var i = offset; i < end; i += 16)
            Sse.Prefetch0(Unsafe.AsPointer(ref Unsafe.Add(ref basePtr, i)));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void EmbeddingMapped(nint slab, int offset, int dim, int length)
    {
        // Works like Embedding over unmanaged memory, where length is counted in floats and a zero
        // pointer means there is nothing to prefetch.
        if (!Sse.IsSupported || dim <= 0 || slab == 0 || (uint)offset >= (uint)length) return;

        var end = Math.Min(offset + Math.Min(dim, 128), length);
        var basePtr = (float*)slab;
        for (var i = offset; i < end; i += 16)
            Sse.Prefetch0(basePtr + i);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void Quantized(sbyte[] slab, int offset, int dim)
    {
        if (!Sse.IsSupported || dim <= 0 || (uint)offset >= (uint)slab.Length) return;

        // sbyte codes take one byte each, so one hint per 64 elements covers the whole embedding
        // with no 128-element cap; for example, dim 200 issues 4 hints.
        var end = Math.Min(offset + dim, slab.Length);
        ref var basePtr = ref MemoryMarshal.GetArrayDataReference(slab);
        for (var i = offset; i < end; i += 64)
            Sse.Prefetch0(Unsafe.AsPointer(ref Unsafe.Add(ref basePtr, i)));
    }
}
