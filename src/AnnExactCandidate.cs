using System;

namespace Lorrovex.Ann;

/// <summary>
/// External candidate vector with caller-owned identifier, borrowing heap or mapped storage.
/// </summary>
public readonly struct AnnExactCandidate
{
    private readonly float[] _storage;
    private readonly IntPtr _mapped;
    private readonly int _offset;
    private readonly int _length;

    /// <summary>Heap-backed full embedding.</summary>
    public AnnExactCandidate(ulong id, float[] dense)
    {
        ArgumentNullException.ThrowIfNull(dense);

        Id = id;
        _storage = dense;
        _mapped = IntPtr.Zero;
        _offset = 0;
        _length = dense.Length;
    }

    /// <summary>Heap-backed contiguous row window inside a shared slab.</summary>
    public AnnExactCandidate(ulong id, float[] slab, int offset, int dimensions)
    {
        ArgumentNullException.ThrowIfNull(slab);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dimensions);

        // Checks that the window fits inside the slab, e.g. offset 8 with 4 dimensions needs a
        // slab of at least 12 floats.
        if (offset + dimensions > slab.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset), "Slab window exceeds storage.");
        }

        Id = id;
        _storage = slab;
        _mapped = IntPtr.Zero;
        _offset = offset;
        _length = dimensions;
    }

    /// <summary>Memory-mapped / native-backed row stride without copying into managed arrays.</summary>
    public AnnExactCandidate(ulong id, IntPtr mappedFloats, int offset, int dimensions)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dimensions);

        if (mappedFloats == IntPtr.Zero)
        {
            throw new ArgumentNullException(nameof(mappedFloats));
        }

        Id = id;
        // Mapped candidates keep an empty array so the storage field is never null; reads go
        // through the pointer instead.
        _storage = Array.Empty<float>();
        _mapped = mappedFloats;
        _offset = offset;
        _length = dimensions;
    }

    public ulong Id { get; }

    public int Dimensions => _length;

    public int StorageOffset => _offset;

    public bool IsMappedWindow => _mapped != IntPtr.Zero;

    /// <summary>
    /// Any window that is mapped, offset, or shorter than its array counts as a slab window, so
    /// Dense must copy instead of returning the shared buffer.
    /// </summary>
    public bool IsSlabWindow => _mapped != IntPtr.Zero || _offset != 0 || _length != _storage.Length;

    /// <summary>Borrowed float view; do not retain after teardown of heap/memory mapping.</summary>
    public unsafe ReadOnlySpan<float> DenseSpan
    {
        get
        {
            if (_mapped == IntPtr.Zero)
            {
                return _storage.AsSpan(_offset, _length);
            }

            // The offset counts floats, not bytes, because it is added to a float pointer; the
            // span stays valid only while the native memory does.
            float* p = (float*)_mapped.ToPointer() + _offset;
            return new ReadOnlySpan<float>(p, _length);
        }
    }

    /// <summary>
    /// Heap vector: full array when this candidate owns the whole buffer. Slab / mapped candidates allocate a copy for this row.
    /// </summary>
    public float[] Dense
    {
        get
        {
            // Returning the array itself is allowed only when the candidate covers it entirely, so
            // callers writing to it never touch other rows.
            if (_mapped != IntPtr.Zero || _offset != 0 || _length != _storage.Length)
            {
                return DenseSpan.ToArray();
            }

            return _storage;
        }
    }

    /// <summary>Copies the current row view (window-safe for exports).</summary>
    public float[] CopyDense() => DenseSpan.ToArray();
}
