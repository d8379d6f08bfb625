/*
 * Holds the cluster count and probe count for an IVF index. The constructor and Default skip
 * checks, while TryCreate rejects values below 1 with a Result error.
 */
using Robotico.Result;

namespace Lorrovex.Ann;

public sealed class AnnIvfParameters
{
    public AnnIvfParameters(int nlist, int nprobe)
    {
        Nlist = nlist;
        Nprobe = nprobe;
    }

    /// <summary>
    /// An Nprobe larger than Nlist is accepted, because AnnIvfIndex caps probing at the number of
    /// trained lists.
    /// </summary>
    public static Result<AnnIvfParameters> TryCreate(int nlist = 16, int nprobe = 4)
    {
        if (nlist < 1)
            return Result.Error<AnnIvfParameters>(AnnErrors.Parameters($"IVF Nlist must be ≥ 1 (got {nlist}). Hint: use Default or Nlist=16."));
        if (nprobe < 1)
            return Result.Error<AnnIvfParameters>(AnnErrors.Parameters($"IVF Nprobe must be ≥ 1 (got {nprobe}). Hint: use Default or Nprobe=4."));

        return Result.Success(new AnnIvfParameters(nlist, nprobe));
    }

    public static AnnIvfParameters Default { get; } = new(16, 4);

    public int Nlist { get; }
    public int Nprobe { get; }
}
