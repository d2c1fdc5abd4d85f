/*
 * Keeps constant float arrays resident in Metal buffers, so each one is packed and uploaded once
 * and later lookups only return a buffer and byte offset. Acquire hands out either a private pool
 * or a reference-counted pool shared per device and key. Place checks each requested item against
 * resident entries, has the caller pack only the missing ones into one new chunk, and records
 * them. Release disposes every chunk and the dummy once the count reaches zero.
 */
using System.Runtime.CompilerServices;
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Backends.Metal;

// === 权重常量池 ===
//
// 把不变的权重常量做成一个 实例级/进程级 的常量池：同一 float[] 引用（或内容与形状均相同）的常量只打包**一次**、
// 复用其 MTLBuffer；尔后每步调度由"重建"降为"复用查表"。
internal sealed class MtlConstStore
{
    // 进程级共享池。键 = (MtlDevice, 用户 cache key)：同一 (dev, key) 共用同一池。
    // 引用计数管理生命周期（末次 Release 时销毁）。访问加 s_shared 锁。
    private static readonly Dictionary<(MtlDevice dev, object key), MtlConstStore> s_shared = new();

    private readonly MtlDevice _dev;
    /// <summary>
    /// A null key marks a private pool, which Release never looks up in the shared table.
    /// </summary>
    private readonly (MtlDevice, object)? _key; // null = 私有池

    /// <summary>
    /// Src, Kind and Shape are kept for matching; Buf and Off say where the packed data sits.
    /// </summary>
    private readonly record struct Entry(float[] Src, int Kind, int[] Shape, MtlBuffer Buf, ulong Off);

    private readonly List<Entry> _entries = new();
    // (src, kind) -> _entries 下标。
    private sealed class RefKey : IEqualityComparer<(float[] a, int kind)>
    {
        internal static readonly RefKey Instance = new();

        public bool Equals((float[] a, int kind) x, (float[] a, int kind) y) =>
            ReferenceEquals(x.a, y.a) && x.kind == y.kind;
        /// <summary>
        /// The hash uses the array's identity, not its contents, so equal arrays with different
        /// references miss here and are caught by the linear scan in Find.
        /// </summary>
        public int GetHashCode((float[] a, int kind) k) =>
            RuntimeHelpers.GetHashCode(k.a) * 31 + k.kind;
    }

    private readonly Dictionary<(float[] a, int kind), int> _byRef = new(RefKey.Instance);
    /// <summary>
    /// Gets one chunk per Place call that found new items; Bytes sums their host sizes.
    /// </summary>
    private readonly List<MtlBuffer> _chunks = new();
    internal ulong Bytes { get; private set; }
    // 主缓冲（第一块常量缓冲）。空池时为 Dummy。
    internal MtlBuffer Primary => _chunks.Count > 0 ? _chunks[0] : Dummy;

    // dummy 缓冲（调用方在不需要绑定常量缓冲时占位）
    internal readonly MtlBuffer Dummy;

    private int _refs = 1;

    private MtlConstStore(MtlDevice dev, (MtlDevice, object)? key)
    {
        _dev = dev;
        _key = key;
        // 64 字节全零 dummy
        Span<byte> z = stackalloc byte[64];
        z.Clear();
        unsafe
        {
            fixed (byte* zp = z) Dummy = dev.NewBuffer(zp, 64);
        }
    }

    // 取出（必要时创建）一个池。key == null ⇒ 私有池；否则先查进程级共享表（同(dev,key) 复用同一池）。
    internal static MtlConstStore Acquire(MtlDevice dev, object? key)
    {
        if (key is null) return new MtlConstStore(dev, null);
        var k = (dev, key);
        lock (s_shared)
        {
            // Reusing a shared pool adds one holder, so each Acquire needs its own Release.
            if (s_shared.TryGetValue(k, out var existing)) { existing._refs++; return existing; }
            var s = new MtlConstStore(dev, k);
            s_shared[k] = s;
            return s;
        }
    }

    // 把 items（(src, kind, shape) 列表）填入池并返回各自 (buf, byteOffset)。新项的打包由 pack(新项下标) 提供
    // （返回各新项的 offset 与 HostBytes，**仅在有新项时**调用）；已驻留项直接返回。全程在自身锁内（打包
    // 发生在锁内 ⇒ 两个线程不会并发打包同一份）。
    internal unsafe (MtlBuffer, ulong)[] Place(
        IReadOnlyList<(float[] src, int kind, int[] shape)> items,
        Func<int[], (ulong[], HostBytes)> pack)
    {
        var res = new (MtlBuffer, ulong)[items.Count];
        lock (_entries)
        {
            // pass1：查驻留（引用相等且形状相等；或内容+形状 相等（命中后按引用登记））
            var newIdx = new List<int>();
            for (int i = 0; i < items.Count; i++)
            {
                var (src, kind, shape) = items[i];
                var f = Find(src, kind, shape);
                if (f >= 0) { var e = _entries[f]; res[i] = (e.Buf, e.Off); }
                else newIdx.Add(i);
            }
            if (newIdx.Count == 0) return res;
            // pass2：宿主打包所有新项 -> 一次 NewBuffer 并分发
            var (offs, hb) = pack(newIdx.ToArray());
            MtlBuffer buf;
            // The host bytes are disposed as soon as the chunk has been created from their pointer
            // and length.
            using (hb) { buf = _dev.NewBuffer((void*)hb.Ptr, (nuint)hb.Length); }
            _chunks.Add(buf);
            Bytes += hb.Length;
            // 登记
            for (int j = 0; j < newIdx.Count; j++)
            {
                var (src, kind, shape) = items[newIdx[j]];
                _byRef[(src, kind)] = _entries.Count;
                _entries.Add(new Entry(src, kind, shape, buf, offs[j]));
                res[newIdx[j]] = (buf, offs[j]);
            }
            return res;
        }
    }

    // 在 _entries 中查找已驻留项（引用相等 & 形状相等 或 内容+形状 相等）。
    // 线性扫描。命中返回下标（供 by-ref 主键更新），否则 -1。
    private int Find(float[] src, int kind, int[] shape)
    {
        // 快路径：引用相等
        if (_byRef.TryGetValue((src, kind), out var bi))
            if (_entries[bi].Shape.AsSpan().SequenceEqual(shape)) return bi;
        // 慢路径：内容 + 形状 同样相等（处理新数组但数值未变）
        for (int e = 0; e < _entries.Count; e++)
        {
            var en = _entries[e];
            // Kind, length and shape are compared before contents, so the element-wise comparison
            // runs only on plausible candidates.
            if (en.Kind != kind || en.Src.Length != src.Length) continue;
            if (!en.Shape.AsSpan().SequenceEqual(shape)) continue;
            if (!en.Src.AsSpan().SequenceEqual(src)) continue;
            // 内容相等 ⇒ 登记引用主键；仍复用同一份打包数据
            _byRef[(src, kind)] = e;
            return e;
        }
        // -1 sends the item to pack in Place.
        return -1;
    }

    // 释放引用；最后一次释放时销毁缓冲、（若是共享池）从共享表移除。
    internal void Release()
    {
        lock (s_shared)
        {
            // Earlier holders only drop the count; only the last one goes on to teardown.
            if (--_refs > 0) return;
            // The key is removed only if the table still maps it to this instance.
            if (_key is { } k && s_shared.TryGetValue(k, out var cur) && ReferenceEquals(cur, this)) s_shared.Remove(k);
        }
        // Disposal runs after the static lock has been released.
        foreach (var ch in _chunks) ch.Dispose();
        Dummy.Dispose();
    }
}
