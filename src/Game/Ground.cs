using System.Buffers.Binary;

namespace FE3HAccess.Game;

/// <summary>A battle map's height field, for the ground under a unit.</summary>
/// <remarks>
/// The container starts with a part count and an (offset, length) pair per part.
/// A height block starts with <c>KFTK0820</c>. The dword at +28 points at a
/// <c>_MHK0100</c> header, which holds the size, the grid's width and depth, the
/// metres per cell and the height range. Each cell is a dword, and its top 24 bits
/// are scaled into that range.
/// </remarks>
internal sealed class Ground
{
    private readonly float[] _h;      // (w+1)*(hh+1), row-major
    private readonly int _w, _hh;
    private readonly float _sp;       // metres per cell

    private Ground(float[] h, int w, int hh, float sp) { _h = h; _w = w; _hh = hh; _sp = sp; }

    internal static Ground? Parse(byte[] container, int part)
    {
        try
        {
            // The part table needs 8 bytes per part after the count; a count larger than the table
            // fits makes the span reads throw, which the catch turns into null.
            if (container.Length < 4 || part < 0
                || part >= BinaryPrimitives.ReadUInt32LittleEndian(container)) return null;
            int off = (int)BinaryPrimitives.ReadUInt32LittleEndian(container.AsSpan(4 + 8 * part));
            int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(container.AsSpan(8 + 8 * part));
            // The sum is taken in long so a large offset plus length cannot wrap past the bounds
            // check.
            if (off < 0 || len < 64 || off + (long)len > container.Length) return null;
            var b = container.AsSpan(off, len);
            if (!b[..8].SequenceEqual("KFTK0820"u8)) return null;
            int mh = (int)BinaryPrimitives.ReadUInt32LittleEndian(b[28..]);
            // The header fields are read up to +32 and cells start at +36, so the header must fit
            // 36 bytes inside the block.
            if (mh < 0 || mh + 36 > b.Length || !b.Slice(mh, 8).SequenceEqual("_MHK0100"u8)) return null;

            int total = (int)BinaryPrimitives.ReadUInt32LittleEndian(b[(mh + 12)..]);
            int w = BinaryPrimitives.ReadUInt16LittleEndian(b[(mh + 16)..]);
            int hh = BinaryPrimitives.ReadUInt16LittleEndian(b[(mh + 18)..]);
            float sp = BinaryPrimitives.ReadSingleLittleEndian(b[(mh + 20)..]);
            float lo = BinaryPrimitives.ReadSingleLittleEndian(b[(mh + 24)..]);
            float hi = BinaryPrimitives.ReadSingleLittleEndian(b[(mh + 28)..]);
            if (w == 0 || hh == 0 || w > MaxSide || hh > MaxSide) return null;
            // Cells held by both the declared size and the block. At most one row
            // may be missing; missing cells repeat the last one present.
            int avail = Math.Min((total - 36) / 4, (b.Length - mh - 36) / 4);
            // The grid stores vertices, one more than the cell count on each side: a 4 by 3 grid
            // holds 5 * 4 = 20 heights.
            int want = (w + 1) * (hh + 1);
            if (!(sp > 0) || !float.IsFinite(lo) || !float.IsFinite(hi)
                || avail < 1 || avail < want - (w + 1)) return null;

            var h = new float[want];
            for (int i = 0; i < want; i++)
            {
                // Reads past the last present cell clamp to it, so a short final row repeats that
                // value.
                uint raw = BinaryPrimitives.ReadUInt32LittleEndian(b[(mh + 36 + 4 * Math.Min(i, avail - 1))..]);
                // The top 24 bits scale linearly: 0 gives lo, 0xFFFFFF gives hi, and 0x800000 is
                // about halfway.
                h[i] = lo + (hi - lo) * (raw >> 8) / 0xFFFFFF;
            }
            return new Ground(h, w, hh, sp);
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>Height in metres at a battle (x, z), bilinearly; NaN off the field.</summary>
    internal float At(float x, float z)
    {
        float fx = x / _sp, fz = z / _sp;
        // The negated comparisons also reject NaN coordinates.
        if (!(fx >= 0) || !(fz >= 0) || fx > _w || fz > _hh) return float.NaN;
        // On the far edge (fx == _w) the cell index is clamped to the last cell, so u becomes 1
        // and no read goes past the row.
        int i = Math.Min((int)fx, _w - 1), j = Math.Min((int)fz, _hh - 1);
        float u = fx - i, v = fz - j;
        int s = (_w + 1);
        float a = _h[j * s + i], c = _h[j * s + i + 1],
              d = _h[(j + 1) * s + i], e = _h[(j + 1) * s + i + 1];
        return a * (1 - u) * (1 - v) + c * u * (1 - v) + d * (1 - u) * v + e * u * v;
    }

    private const int MaxSide = 4096;
}
