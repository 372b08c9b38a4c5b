namespace FE3HAccess.Game;

/// <summary>
/// Turns the bite class appearing among the polled classes into a
/// one-shot cue, raised on the poll it first shows up in.
/// </summary>
internal sealed class FishingCues
{
    private readonly ulong _bite;
    private bool _wasBite;

    internal FishingCues(ulong bite) { _bite = bite; }

    internal Cue Update(IEnumerable<ulong> classes)
    {
        // Only the first poll of a run of bite polls gives a cue; the bite has to vanish before it
        // can cue again.
        var bite = classes.Contains(_bite);
        var cue  = bite && !_wasBite ? Cue.Bite : Cue.None;
        _wasBite = bite;
        return cue;
    }

    internal enum Cue { None, Bite }
}
