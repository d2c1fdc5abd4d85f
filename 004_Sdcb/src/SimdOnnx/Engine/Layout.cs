using System.Runtime.CompilerServices;

namespace Sdcb.SimdOnnx.Engine;

/// <summary>
/// Physical <b>access orders</b> only. A layout is a permutation of a tensor's declaration dims,
/// written like a <see cref="TransposeNode.Perm"/> in declaration order; a <c>Values[i].Layout</c> is
/// one of those arrays, identity when unset.
/// </summary>
internal static class Layout
{
    /// <summary>Physical NHWC == declaration NCHW ∘ transpose([0,2,3,1]); both print row-major.</summary>
    public static readonly int[] Nhwc = [0, 2, 3, 1];
    /// <summary>Canonical identity perm for <paramref name="rank"/>, as a fresh array.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static int[] Identity(int rank) { var p = new int[rank]; for (int i = 0; i < rank; i++) p[i] = i; return p; }

    /// <summary>True when <paramref name="l"/> is pure physical declaration order.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static bool IsIdentity(int[] l)
    {
        // Any slot holding a dim other than its own index counts as permuted, even when only
        // 1-dims are out of place.
        for (int i = 0; i < l.Length; i++) if (l[i] != i) return false;
        return true;
    }

    /// <summary>Physical shape a layout prints: declaration dims in physical order.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static int[] Phys(int[] shape, int[] l)
    {
        var r = new int[l.Length];
        // Example: shape [1,3,224,224] under Nhwc [0,2,3,1] prints [1,224,224,3].
        for (int p = 0; p < l.Length; p++) r[p] = shape[l[p]];
        return r;
    }

    /// <summary>Inverse transpose perm: <c>r[p[i]] = i</c>.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static int[] Inverse(int[] p) { var r = new int[p.Length]; for (int i = 0; i < p.Length; i++) r[p[i]] = i; return r; }

    /// <summary>The layout <c>l</c> becomes after applying
    /// <c>Transpose(perm)</c>: <c>r[i] = Inverse(perm)[l[i]]</c>.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static int[] Transposed(int[] l, int[] perm)
    {
        // Example: source layout [0,1,2,3] with perm [0,2,3,1] has inverse [0,3,1,2], so the
        // result's layout is [0,3,1,2] in the result's own dims.
        var inv = Inverse(perm);
        var r = new int[l.Length];
        for (int i = 0; i < l.Length; i++) r[i] = inv[l[i]];
        return r;
    }

    /// <summary>True when layouts <paramref name="a"/> and <paramref name="b"/> visit the non-1 dims of
    /// <paramref name="shape"/> in exactly the same order, so both describe the same bytes.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static bool Equivalent(int[] shape, int[] a, int[] b)
    {
        int ia = 0, ib = 0;
        while (true)
        {
            // Skip 1-dims: they never mean anything, whatever their physical slot.
            while (ia < a.Length && shape[a[ia]] == 1) ia++;
            while (ib < b.Length && shape[b[ib]] == 1) ib++;
            // Once either side runs out, they match only if the other has no non-1 dims left.
            // Example: shape [1,1,8] with [0,1,2] and [1,0,2] both reduce to [2] and match.
            if (ia == a.Length || ib == b.Length) return ia == a.Length && ib == b.Length;
            if (a[ia++] != b[ib++]) return false;
        }
    }

    /// <summary>For each physical slot of <paramref name="to"/>, the physical position in a tensor
    /// printed under <paramref name="from"/> of the same declaration dim.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static int[] PhysPerm(int[] from, int[] to) => to.Select(d => Array.IndexOf(from, d)).ToArray();

    /// <summary>Debug name: <c>[0,2,3,1]</c> or <c>-</c> (unset).</summary>
    public static string Str(int[]? l) => l is null ? "-" : $"[{string.Join(',', l)}]";

    /// <summary>The layout under which <paramref name="dst"/>, a reshape of <paramref name="src"/> printed
    /// under <paramref name="l"/>, reads the same bytes in the same order; null when the reshape
    /// is not such a view. 1-dims keep their declaration slots.</summary>
    public static int[]? Reshaped(int[] src, int[] l, int[] dst)
    {
        var sN = Enumerable.Range(0, src.Length).Where(i => src[i] != 1).ToList();
        var dN = Enumerable.Range(0, dst.Length).Where(i => dst[i] != 1).ToList();
        // Split both non-1 dim lists into runs of equal element count: each run of source dims is
        // merged or split into its run of target dims.
        var groupOf = new int[src.Length];
        var groups = new List<(List<int> S, List<int> D)>();
        int si = 0, di = 0;
        while (si < sN.Count || di < dN.Count)
        {
            if (si == sN.Count || di == dN.Count) return null;
            var g = (S: new List<int> { sN[si] }, D: new List<int> { dN[di] });
            long ps = src[sN[si++]], pd = dst[dN[di++]];
            while (ps != pd)
            {
                if (ps < pd) { if (si == sN.Count) return null; g.S.Add(sN[si]); ps *= src[sN[si++]]; }
                else { if (di == dN.Count) return null; g.D.Add(dN[di]); pd *= dst[dN[di++]]; }
            }
            foreach (int s in g.S) groupOf[s] = groups.Count;
            groups.Add(g);
        }
        // The source's non-1 dims in physical order must visit each run whole and in declaration order.
        var phys = l.Where(d => src[d] != 1).ToList();
        var order = new List<int>();
        for (int p = 0; p < phys.Count;)
        {
            var g = groups[groupOf[phys[p]]];
            for (int k = 0; k < g.S.Count; k++, p++)
                if (p >= phys.Count || phys[p] != g.S[k]) return null;
            order.AddRange(g.D);
        }
        var r = Identity(dst.Length);
        for (int k = 0; k < dN.Count; k++) r[dN[k]] = order[k];
        return r;
    }
}
