using Robotico.Result;

namespace Lorrovex.Ann;

/// <summary>
/// Read-only access to stored dense float32 embedding payloads.
/// </summary>
public interface IAnnEmbeddingSource
{
    /// <summary>
    /// Copies the dense vector for the given record id into <paramref name="destination"/>.
    /// </summary>
    Result TryCopyDense(ulong id, Span<float> destination);
}
