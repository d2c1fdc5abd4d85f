namespace Sdcb.SimdOnnx.Backends.Vulkan;

using System;
using System.Collections.Generic;
using Sdcb.SimdOnnx.Engine;

/// Shared, deduplicated device storage for constant tensors. Instances are either transaction-local
/// (no key) or shared per (device, key, f16) and reference-counted. Owns every packed chunk it
/// uploads plus a small zero-filled dummy buffer.
internal sealed unsafe class VkConstStore
{
    readonly VkDevice _dev;
    readonly (VkDevice dev, object key, bool f16)? _key; // null = not shared
    readonly List<Entry> _entries = [];
    readonly Dictionary<(float[] src, int kind), int> _byRef = new(RefKey.Instance); // identity lookup into _entries
    readonly List<VkBuffer> _chunks = [];
    internal readonly VkBuffer Dummy;     // 64 B of zeros
    /// <summary>
    /// The creator holds the first reference; each later Acquire hit adds one, and each must be
    /// matched by one Release.
    /// </summary>
    int _refs = 1;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    VkConstStore(VkDevice dev, (VkDevice dev, object key, bool f16)? key)
    {
        _dev = dev;
        _key = key;
        Dummy = dev.NewStorageBuffer(64, dev.CoherentDeviceLocal);
        // Cleared explicitly so Dummy holds zeros whether or not stack memory is zero-initialised.
        byte* zeros = stackalloc byte[64];
        new Span<byte>(zeros, 64).Clear();
        dev.Upload(Dummy, zeros, 64);
    }

    /// Returns the shared, refcounted instance for (dev, key, f16), creating it on first use.
    /// key==null: a fresh, unshared instance.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    internal static VkConstStore Acquire(VkDevice dev, object key, bool f16)
    {
        // An unshared store is never registered, so its only Release frees it.
        if (key is null) return new(dev, null);
        var kt = (dev, key, f16);
        // s_shared also guards every store's _refs, so Acquire and Release cannot race on the
        // count.
        lock (s_shared)
        {
            if (s_shared.TryGetValue(kt, out var store)) { store._refs++; return store; }
            store = new(dev, kt); s_shared[kt] = store; return store;
        }
    }

    /// Pack + place items. Items already stored (same kind, shape and contents) reuse their extent;
    /// the rest are packed by the callback into one new chunk and uploaded.
    internal (VkBuffer Buf, ulong Off)[] Place(
        IReadOnlyList<(float[] src, int kind, int[] shape)> items, Func<int[], (ulong[] offs, HostBytes data)> pack)
    {
        var res = new (VkBuffer Buf, ulong Off)[items.Count];
        // Serialises Place calls from sessions sharing this store; Find also writes _byRef under
        // this lock.
        lock (_entries)
        {
            var fresh = new List<int>();
            for (int i = 0; i < items.Count; i++)
            {
                // Only stored entries are matched, so identical items within one call are each
                // packed.
                int f = Find(items[i].src, items[i].kind, items[i].shape);
                if (f >= 0) res[i] = (_entries[f].Buf, _entries[f].Off);
                else fresh.Add(i);
            }
            // Nothing new means no chunk, no upload and no change to Bytes.
            if (fresh.Count == 0) return res;
            // pack receives item indices; offs[k] must be the offset of items[fresh[k]].
            var (offs, data) = pack([.. fresh]);
            VkBuffer chunk;
            // The host bytes are disposed even if allocation or upload throws.
            using (data)
            {
                chunk = _dev.NewStorageBuffer(data.Length, _dev.CoherentDeviceLocal);
                _dev.Upload(chunk, data.Ptr, data.Length);
            }
            _chunks.Add(chunk);
            Bytes += data.Length;
            for (int k = 0; k < fresh.Count; k++)
            {
                var (src, kind, shape) = items[fresh[k]];
                // The next Add lands at index _entries.Count.
                _byRef[(src, kind)] = _entries.Count;
                _entries.Add(new(src, kind, shape, chunk, offs[k]));
                res[fresh[k]] = (chunk, offs[k]);
            }
        }
        return res;
    }

    /// Looks up by (src,kind) identity first, then falls back to a scan comparing kind, shape and
    /// contents; a content hit is remembered for the identity lookup.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    private int Find(float[] src, int kind, int[] shape)
    {
        // The same array may come with another shape, so an identity hit still needs the shape
        // check.
        if (_byRef.TryGetValue((src, kind), out int hit)
            && _entries[hit].Shape.AsSpan().SequenceEqual(shape)) return hit;
        for (int i = 0; i < _entries.Count; i++)
        {
            var e = _entries[i];
            if (e.Kind == kind && e.Src.Length == src.Length && e.Shape.AsSpan().SequenceEqual(shape)
                && new Span<float>(e.Src).SequenceEqual(new Span<float>(src)))
            { _byRef[(src, kind)] = i; return i; }
        }
        return -1;
    }

    /// Drops one reference; the last one unregisters a shared instance and frees its buffers.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    internal void Release()
    {
        lock (s_shared)
        {
            if (--_refs > 0) return;
            // Only removes the registration if it still points at this instance.
            if (_key is { } kt && s_shared.TryGetValue(kt, out var store) && ReferenceEquals(store, this))
                s_shared.Remove(kt);
        }
        foreach (var c in _chunks) c.Free();
        Dummy.Free();
    }

    internal ulong Bytes { get; private set; }
    /// <summary>
    /// Never returns a null buffer: falls back to Dummy before any chunk exists.
    /// </summary>
    internal VkBuffer Primary => _chunks.Count > 0 ? _chunks[0] : Dummy;

    static readonly Dictionary<(VkDevice dev, object key, bool f16), VkConstStore> s_shared = [];

    readonly record struct Entry(float[] Src, int Kind, int[] Shape, VkBuffer Buf, ulong Off);

    /// Exact (src,kind) lookup with IDENTITY equality on the array.
    sealed class RefKey : IEqualityComparer<(float[] src, int kind)>
    {
        internal static readonly RefKey Instance = new();
        public bool Equals((float[] src, int kind) a, (float[] src, int kind) b) => ReferenceEquals(a.src, b.src) && a.kind == b.kind;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
        public int GetHashCode((float[] src, int kind) k) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(k.src) * 31 + k.kind;
    }
}
