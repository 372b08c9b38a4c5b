using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// Recognises support changes which happen between pages.
///
/// A dialog's records name the person whose support changed, so each change is
/// announced with that person's name and whether it went up or down.
/// </summary>
internal sealed class SupportWatch
{
    /// <summary>
    /// Keyed by widget address and person, so a record seen again on a later poll is not announced
    /// twice.
    /// </summary>
    private readonly HashSet<(ulong Dialog, int At)> _said = new();
    private int _gone;

    internal void Reset() { _said.Clear(); _gone = 0; }

    internal string Update(MenuContext ctx)
    {
        var k = ctx.Layout.Classes.FirstOrDefault(c => c.Kind == WidgetKind.SupportUp);
        if (k == null) return null;

        var said = new List<string>();
        var live = false;
        foreach (var w in ctx.Widgets)
        {
            if (w.Class != k.Class) continue;
            var p = ctx.I32(w.Address + k.Fields["personAt"]);
            if (p == null || p < 0) continue;

            live = true;
            // Each record is announced once. A dialog stands open for the whole
            // of a conversation, and is scanned on every poll.
            if (!_said.Add((w.Address, p.Value))) continue;
            var who = ctx.PersonName(p.Value);
            if (who != null) said.Add((Down(ctx, k, w) ? "Support down" : "Support up") + ": " + who);
        }

        // Only after ForgetPolls polls in a row without a live record is the set cleared, so a
        // later dialog at the same address speaks again.
        if (live) _gone = 0;
        else if (++_gone >= ctx.Layout.ForgetPolls) _said.Clear();

        return said.Count > 0 ? MenuView.Join(said.ToArray()) : null;
    }

    static bool Down(MenuContext ctx, WidgetClass c, UiWidget w)
    {
        if (!c.Fields.Has("directionAt")) return false;
        var dir = ctx.I32(w.Address + c.Fields["directionAt"]);
        // A direction below upFrom counts as down. A missing field, an unreadable value or a
        // negative value counts as up.
        return dir is >= 0 && dir.Value < c.Fields.Int("upFrom");
    }
}
