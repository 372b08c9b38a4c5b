using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>One live menu object.</summary>
internal readonly record struct UiWidget(int Layer, ulong Address, ulong Class);

/// <summary>
/// The engine's menu stacks, read from the layout's layer root: a header per layer, each
/// starting a linked list that ends at null or back at the header. Each node points to its
/// heap object, whose first word is the object's class, kept relative to the module base.
/// </summary>
internal static class UiLayers
{
    /// <summary>Nodes read per layer: generous, current menus hold far fewer.</summary>
    internal const int MaxPerLayer = 64;

    internal static IReadOnlyList<UiWidget> Read(GuestMemory mem, ulong mainBase, MenuLayout l)
    {
        List<UiWidget> found = [];
        // An unresolved root gives an empty list rather than failing.
        if (!l.LayerRoot.TryResolve(mem, mainBase, out ulong root)) return found;
        for (int layer = 0; layer < l.LayerCount; layer++)
        {
            ulong header = root + (ulong)layer * l.HeadStride;
            if (!mem.TryReadU64(header, out ulong next)) continue;
            // Ends at null, back at the header, or after MaxPerLayer nodes, so a looping list
            // cannot hang the read.
            for (int i = 0; i < MaxPerLayer && next != 0 && next != header; i++)
            {
                if (mem.TryReadPointer(next + l.NodeObjectOffset, out ulong obj) && mem.TryReadU64(obj, out ulong cls))
                    if (cls > mainBase) found.Add(new UiWidget(layer, obj, cls - mainBase));
                // A node whose link cannot be read ends this layer only.
                if (!mem.TryReadU64(next, out next)) break;
            }
        }
        return found;
    }
}
