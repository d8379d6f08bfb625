using Robotico.Result;

namespace Lorrovex.Ann;

public sealed partial class AnnDiskAnnIndex
{
    /// <summary>Inserts or updates a node and patches local graph edges.</summary>
    public Result TryInsert(ulong id, float[] dense)
    {
        ArgumentNullException.ThrowIfNull(dense);
        var validate = TryValidateMutationDims(dense.Length);
        if (validate.IsError(out _)) return validate;

        // The caller's array is cloned so later changes to it cannot alter the stored vector.
        var vector = (float[])dense.Clone();
        var existing = IndexOf(id);
        if (existing >= 0)
        {
            _nodes[existing].Embedding = vector;
            // Inserting an existing id revives a deleted node and relinks it in place, keeping its
            // index stable.
            _nodes[existing].IsDeleted = false;
            if (_entryPoint < 0) _entryPoint = existing;
            return LinkNode(existing);
        }

        _nodes.Add(new Node(id, vector));
        var index = _nodes.Count - 1;
        if (_entryPoint < 0) _entryPoint = index;
        // Any resident insert marks vectors resident again, even if other nodes still lack them.
        _vectorsResident = true;
        return LinkNode(index);
    }

    /// <summary>Inserts metadata only; vector loads from <paramref name="source"/> on demand (cold disk search).</summary>
    public Result TryInsert(ulong id, float[] dense, IAnnEmbeddingSource source)
    {
        ArgumentNullException.ThrowIfNull(dense);
        // Only the length of dense is used; the vector itself is read from the source.
        return TryInsert(id, dense.Length, source);
    }

    /// <summary>Inserts metadata only; vectors always load from <paramref name="source"/> (mutation-path cold store).</summary>
    public Result TryInsert(ulong id, int dimensions, IAnnEmbeddingSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var validate = TryValidateMutationDims(dimensions);
        if (validate.IsError(out _)) return validate;

        var existing = IndexOf(id);
        if (existing >= 0)
        {
            var (embedding, deleted, entryPoint) = (_nodes[existing].Embedding, _nodes[existing].IsDeleted, _entryPoint);
            _nodes[existing].Embedding = null;
            _nodes[existing].IsDeleted = false;
            if (_entryPoint < 0) _entryPoint = existing;
            var relinked = LinkNode(existing, source);
            // A vector the source cannot supply leaves the node as it was.
            if (relinked.IsError(out _))
                (_nodes[existing].Embedding, _nodes[existing].IsDeleted, _entryPoint) = (embedding, deleted, entryPoint);
            return relinked;
        }

        _nodes.Add(new Node(id, null));
        var index = _nodes.Count - 1;
        if (_entryPoint < 0) _entryPoint = index;
        var linked = LinkNode(index, source);
        // A vector the source cannot supply fails before any edge points at the new node, so it
        // is dropped again.
        if (linked.IsError(out _))
        {
            _nodes.RemoveAt(index);
            if (_entryPoint == index) _entryPoint = -1;
        }
        return linked;
    }

    /// <summary>Removes a posting from search by marking it deleted; does not require a full rebuild.</summary>
    public bool TryRemove(ulong id)
    {
        var index = IndexOf(id);
        if (index < 0 || _nodes[index].IsDeleted) return false;

        // Deleted nodes keep their slot and edges so neighbour indices stay valid; search skips
        // them.
        _nodes[index].IsDeleted = true;
        _nodes[index].Embedding = null;
        if (_entryPoint == index)
            _entryPoint = FirstLiveIndex();
        return true;
    }

    private Result TryValidateMutationDims(int length)
    {
        if (length == 0) return Result.Error(AnnErrors.Dimension("DiskANN embedding length must be ≥ 1."));
        // The first accepted insert into an empty index fixes the dimension count.
        if (_dimensions == 0)
        {
            _dimensions = length;
            return Result.Success();
        }
        return length != _dimensions
            ? Result.Error(AnnErrors.Dimension($"DiskANN insert length {length} ≠ {_dimensions}."))
            : Result.Success();
    }
}
