/*
 * Holds product-quantizer settings: a subspace count, a codebook size and whether residuals are
 * used. TryCreate validates these values, while the constructor and Default do not.
 */
using Robotico.Result;

namespace Lorrovex.Ann;

public sealed class AnnPqParameters
{
    public AnnPqParameters(int subspaces, int codebookSize, bool residual)
    {
        Subspaces = subspaces;
        CodebookSize = codebookSize;
        Residual = residual;
    }

    public static Result<AnnPqParameters> TryCreate(int subspaces = 4, int codebookSize = 16, bool residual = false)
    {
        if (subspaces < 1)
            return Result.Error<AnnPqParameters>(AnnErrors.Parameters($"PQ Subspaces must be ≥ 1 (got {subspaces})."));
        // The upper bound of 256 keeps every code within a single byte, and the lower bound
        // requires at least two entries. Subspaces is not checked against any embedding length
        // here.
        if (codebookSize is < 2 or > 256)
            return Result.Error<AnnPqParameters>(AnnErrors.Parameters($"PQ CodebookSize must be in [2, 256] (got {codebookSize}). Hint: byte codes are ≤ 256."));

        return Result.Success(new AnnPqParameters(subspaces, codebookSize, residual));
    }

    public static AnnPqParameters Default { get; } = new(4, 16, false);

    public int Subspaces { get; }
    public int CodebookSize { get; }
    public bool Residual { get; }
}
