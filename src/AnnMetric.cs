namespace Lorrovex.Ann;

/// <summary>Similarity metric used when ranking neighbors.</summary>
public enum AnnMetric : byte
{
    Cosine = 0,
    InnerProduct = 1,
    L2 = 2,
}
