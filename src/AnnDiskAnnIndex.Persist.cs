/*
 * Saves graph topology to a little-endian byte blob and reads it back, without any vectors. The
 * blob starts with a 20-byte header: an 8-byte tag, then node count, dimensions and entry point as
 * 32-bit ints. Each node record follows, holding its 64-bit id, a one-byte deletion flag, a 32-bit
 * neighbour count and that many 32-bit neighbour indices. Import checks the header before touching
 * current state, then rebuilds nodes in blob order and takes each node's vector from the supplied
 * postings by id. Neighbour indices are checked only once all nodes exist, and any failure after
 * the reset leaves the index empty.
 */
using System.Buffers.Binary;
using Robotico.Result;

namespace Lorrovex.Ann;

/// <summary>
/// Graph export/import — persists post-build graph topology (node count, entry point,
/// per-node neighbor lists) but <em>not</em> live projected vectors. Import rehydrates live vectors
/// from caller-supplied postings or marks nodes deleted when no posting is provided.
/// </summary>
public sealed partial class AnnDiskAnnIndex
{
    /// <summary>Graph export format; includes per-node tombstone flags.</summary>
    private static readonly byte[] GraphMagic = "DANNG1\0\0"u8.ToArray();

    public Result<byte[]> TryExportGraph()
    {
        using var ms = new MemoryStream();
        // One small scratch span is reused for every field; each write uses only its first 4 or 8
        // bytes.
        Span<byte> scratch = stackalloc byte[16];
        ms.Write(GraphMagic);
        BinaryPrimitives.WriteInt32LittleEndian(scratch[..4], _nodes.Count);
        ms.Write(scratch[..4]);
        BinaryPrimitives.WriteInt32LittleEndian(scratch[..4], _dimensions);
        ms.Write(scratch[..4]);
        BinaryPrimitives.WriteInt32LittleEndian(scratch[..4], _entryPoint);
        ms.Write(scratch[..4]);

        foreach (var node in _nodes)
            WriteExportedNode(ms, scratch, node);
        // For example, two nodes with 3 and 1 neighbours give 20 + 2 × 13 + 4 × 4 = 62 bytes.
        return Result.Success<byte[]>(ms.ToArray());
    }

    public Result TryImportGraph(ReadOnlySpan<byte> blob, IReadOnlyList<AnnExactCandidate> postings)
    {
        ArgumentNullException.ThrowIfNull(postings);
        var header = TryReadGraphHeader(blob, out var offset);
        if (!header.IsSuccess(out var nodeCount, out var headerError)) return Result.Error(headerError!);

        var embeddings = IndexPostings(postings);
        // Dimensions and entry point sit at fixed offsets 12 and 16, after the tag and the count.
        // The header check has already guaranteed at least 20 bytes.
        var dimensions = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(12, 4));
        var entryPoint = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(16, 4));
        if (dimensions < 0)
            return Result.Error(AnnErrors.Argument($"DiskANN graph dimensions {dimensions} is invalid."));
        // An entry point of -1 is accepted, which is what an empty or fully removed graph exports.
        if (entryPoint < -1 || entryPoint >= nodeCount)
            return Result.Error(AnnErrors.Argument($"DiskANN graph entry point {entryPoint} is out of range."));
        // State is reset only after the header passes, so a bad header or entry point leaves the
        // current index unchanged.
        Clear();
        _dimensions = dimensions;
        _entryPoint = entryPoint;
        for (var i = 0; i < nodeCount; i++)
        {
            var read = TryReadGraphNode(blob, ref offset, embeddings);
            if (read.IsError(out var readError))
            {
                Clear();
                return Result.Error(readError!);
            }
        }

        // This check waits until all nodes are read because a neighbour index may point at a node
        // that comes later in the blob.
        if (!NeighborsInRange())
        {
            Clear();
            return Result.Error(AnnErrors.Argument("DiskANN graph neighbor index is out of range."));
        }

        // Nodes without a posting hold no vector, but they are marked deleted, so search never
        // needs their vectors.
        _vectorsResident = true;
        return Result.Success();
    }

    private bool NeighborsInRange()
    {
        foreach (var node in _nodes)
            foreach (var nbr in node.Neighbors)
                if ((uint)nbr >= (uint)_nodes.Count) return false;
        return true;
    }

    private static void WriteExportedNode(MemoryStream ms, Span<byte> scratch, Node node)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(scratch[..8], node.Id);
        ms.Write(scratch[..8]);
        ms.WriteByte((byte)(node.IsDeleted ? 1 : 0));
        BinaryPrimitives.WriteInt32LittleEndian(scratch[..4], node.Neighbors.Count);
        ms.Write(scratch[..4]);
        foreach (var nbr in node.Neighbors)
        {
            BinaryPrimitives.WriteInt32LittleEndian(scratch[..4], nbr);
            ms.Write(scratch[..4]);
        }
    }

    private Result<int> TryReadGraphHeader(ReadOnlySpan<byte> blob, out int offset)
    {
        // Offset starts just past the tag. 20 is the whole fixed header length.
        offset = GraphMagic.Length;
        if (blob.Length < 20 || !blob[..GraphMagic.Length].SequenceEqual(GraphMagic))
            return Result.Error<int>(AnnErrors.Argument("DiskANN graph magic mismatch. Hint: rebuild the index."));
        var count = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
        // Skips count, dimensions and entry point, leaving offset at 20, where the first node
        // record starts.
        offset += 12;
        return count is < 0 or > 100_000_000
            ? Result.Error<int>(AnnErrors.Argument($"DiskANN graph nodeCount {count} is invalid."))
            : Result.Success<int>(count);
    }

    private Result TryReadGraphNode(ReadOnlySpan<byte> blob, ref int offset, Dictionary<ulong, float[]> embeddings)
    {
        // Each node record starts with 13 fixed bytes: id, flag and degree.
        if (offset + 8 + 1 + 4 > blob.Length) return Result.Error(AnnErrors.Argument("DiskANN graph truncated at node header."));
        var id = BinaryPrimitives.ReadUInt64LittleEndian(blob.Slice(offset, 8));
        offset += 8;
        var exportedDeleted = blob[offset] != 0;
        offset += 1;
        var degree = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
        offset += 4;
        var neighborsResult = TryReadNeighborList(blob, ref offset, degree);
        if (!neighborsResult.IsSuccess(out var neighbors, out var neighborError)) return Result.Error(neighborError!);

        InstallImportedNode(id, exportedDeleted, neighbors!, embeddings);
        return Result.Success();
    }

    private static Result<int[]> TryReadNeighborList(ReadOnlySpan<byte> blob, ref int offset, int count)
    {
        // Dividing the remaining bytes by 4 avoids overflowing count × 4. For example, 10
        // remaining bytes allow at most 2 neighbours.
        if (count < 0 || count > (blob.Length - offset) / 4)
            return Result.Error<int[]>(AnnErrors.Argument("DiskANN graph truncated at neighbors."));
        var neighbors = new int[count];
        for (var j = 0; j < count; j++)
        {
            neighbors[j] = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(offset, 4));
            offset += 4;
        }
        return Result.Success<int[]>(neighbors);
    }

    private void InstallImportedNode(ulong id, bool exportedDeleted, int[] neighbors, Dictionary<ulong, float[]> embeddings)
    {
        embeddings.TryGetValue(id, out var embedding);
        var node = new Node(id, embedding ?? []);
        // A node removed before export, or one without a posting, stays out of search after import.
        if (exportedDeleted || embedding is null)
        {
            node.IsDeleted = true;
            node.Embedding = null;
        }
        // Deleted nodes keep their slot and their edges, so every other node's neighbour indices
        // still point at the same positions.
        node.Neighbors.AddRange(neighbors);
        _nodes.Add(node);
    }

    private static Dictionary<ulong, float[]> IndexPostings(IReadOnlyList<AnnExactCandidate> postings)
    {
        var result = new Dictionary<ulong, float[]>(postings.Count);
        // If two postings share an id, the later one wins.
        foreach (var posting in postings) result[posting.Id] = posting.Dense;
        return result;
    }
}
