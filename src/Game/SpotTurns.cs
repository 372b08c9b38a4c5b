/*
 * Schedules positional voices for nearby talking people and ground items so they take turns saying
 * their names. Each Tick keeps the eight nearest spots that are within range and on roughly the
 * player's floor. It then stops voices whose time is up, re-places voices still following a near
 * spot, and plays any pending selection on a held voice. Once the random turn delay has passed, it
 * starts the next spot in a round after the last one spoken. Results come back as commands for the
 * caller to carry out, and Reset returns stops for every busy voice.
 */
using FE3HAccess.Voice.Audio;

namespace FE3HAccess.Game;

internal sealed class SpotTurns
{
    internal const double Range = 2000;
    internal const double Floor = 150;
    internal const double EdgeDecibels = 30;
    internal const int Taking = 8;
    internal const int TurnMinMs = 300, TurnMaxMs = 400, RepeatMs = 1500;
    internal const int Voices = 3, SelectVoice = 3;
    private readonly Random _random;
    internal (int People, int Items) Near { get; private set; }
    private long _nextTurn;
    private (SpotKind Kind, int Key)? _last;
    private (SpotKind Kind, int Key, double X, double Z)? _select;
    /// <summary>
    /// One row per spot kind, indexed by the kind's integer value; slots 0 to 2 take turns and slot
    /// 3 is the selected voice. A key of -1 marks a free slot, and End is when the slot counts as
    /// finished.
    /// </summary>
    private readonly (int Key, long End)[][] _voices =
    [
        Enumerable.Repeat((-1, 0L), SelectVoice + 1).ToArray(),
        Enumerable.Repeat((-1, 0L), SelectVoice + 1).ToArray()
    ];
    /// <summary>
    /// When each spot last started speaking, so that no spot is repeated within RepeatMs.
    /// </summary>
    private readonly Dictionary<(SpotKind, int), long> _played = new();
    internal SpotTurns(Random random) => _random = random;
    internal static IEnumerable<SoundSpot> PeopleOf(WalkView v) =>
        v.People.Where(p => p.Exact && p.Talks).Select(p => new SoundSpot(SpotKind.Person, p.Record, p.X, p.Y, p.Z));
    // The items on the ground in the player's section.
    internal static IEnumerable<SoundSpot> ItemsOf(WalkView v) =>
        WalkNavigator.ItemsHere(v).Select(i => new SoundSpot(SpotKind.Item, i.Record, i.X, i.Y, i.Z));
    internal static (float gain, float pan, float channel) Place(double dx, double dz, double fx, double fz)
    {
        var distance = Math.Sqrt(dx * dx + dz * dz);
        // Under one unit away, the spot is treated as straight ahead and centred, which avoids
        // dividing by a near-zero distance.
        double ahead = distance < 1 ? 1 : (fx * dx + fz * dz) / distance;
        double lateral = distance < 1 ? 0 : (-fz * dx + fx * dz) / distance;
        var channel = BeaconVoice.Front((float)ahead);
        // A spot straight behind gets 0.6 of its loudness, and the returned channel never goes
        // below 0.05.
        var gain = (float)(Loudness(distance) * (0.6 + 0.4 * channel));
        return (gain, (float)Math.Clamp(lateral, -1, 1), 0.05f + 0.95f * channel);
    }
    /// <summary>
    /// Attenuation is linear in decibels and reaches EdgeDecibels at Range: at 1000 units the
    /// factor is 10^(-0.75), about 0.18, and from Range outward it stays at about 0.032.
    /// </summary>
    internal static double Loudness(double d) => Math.Pow(10, -EdgeDecibels * Math.Clamp(d / Range, 0, 1) / 20);
    internal void Select(SpotKind kind, int key, double x, double z) => _select = (kind, key, x, z);
    internal bool Sounding(long now) => _select != null || _voices.Any(k => k.Any(v => v.Key >= 0 && v.End > now));
    internal List<SpotCommand> Reset()// Leaving the field stops the voices at once, not when their sentence would have run out.
    {
        var stops = new List<SpotCommand>();
        for (var k = 0; k < 2; k++)
            for (var v = 0; v <= SelectVoice; v++)
                if (_voices[k][v].Key >= 0)
                {
                    stops.Add(new SpotCommand((SpotKind)k, v, _voices[k][v].Key, false, true, 0, 0, 0));
                    _voices[k][v] = (-1, 0);
                }
        _select = null;
        _last = null;
        _nextTurn = 0;
        Near = (0, 0);
        return stops;
    }
    internal List<SpotCommand> Tick(IReadOnlyList<SoundSpot> spots, double px, double py, double pz, double fx, double fz, long now, Func<SpotKind, long> lengthMs)
    {
        var commands = new List<SpotCommand>();
        var taken = spots
            .Where(s => (double.IsNaN(s.Y) || double.IsNaN(py) || Math.Abs(s.Y - py) <= Floor) && Dist(s) <= Range)
            .OrderBy(Dist)
            .Take(Taking)
            .ToList();
        Near = (taken.Count(s => s.Kind == SpotKind.Person), taken.Count(s => s.Kind == SpotKind.Item));
        for (var k = 0; k < 2; k++)
            for (var v = 0; v <= SelectVoice; v++)
            {
                var (key, end) = _voices[k][v];
                if (key < 0)
                    continue;
                if (now >= end)
                {
                    commands.Add(new SpotCommand((SpotKind)k, v, key, false, true, 0, 0, 0));
                    _voices[k][v] = (-1, 0);
                    continue;
                }
                if (v == SelectVoice) continue;// Held: it keeps the frame it started with until it is done.
                foreach (var s in taken)
                    if ((int)s.Kind == k && s.Key == key)//still near: it is followed
                    {
                        // A followed voice whose spot has dropped out of those taken keeps its
                        // last placement until it ends.
                        var (gain, pan, channel) = Place(s.X - px, s.Z - pz, fx, fz);
                        commands.Add(new SpotCommand((SpotKind)k, v, key, false, false, gain, pan, channel));
                    }
            }
        if (_select is { } chosen)
        {
            _select = null;
            if (Math.Sqrt((chosen.X - px) * (chosen.X - px) + (chosen.Z - pz) * (chosen.Z - pz)) <= Range)
            {
                var (gain, pan, channel) = Place(chosen.X - px, chosen.Z - pz, fx, fz);
                // A voice counts as busy for its clip length plus 50 ms; a selection beyond Range
                // is dropped without sound.
                _voices[(int)chosen.Kind][SelectVoice] = (chosen.Key, now + lengthMs(chosen.Kind) + 50);
                commands.Add(new SpotCommand(chosen.Kind, SelectVoice, chosen.Key, true, false, gain, pan, channel));
            }
        }
        if (taken.Count == 0 || now < _nextTurn)
            return commands;
        // last is -1 when the previous speaker is no longer taken, so the search starts at the
        // nearest spot. With three spots taken and last at 1, indexes 2, 0 and then 1 are tried.
        var last = taken.FindIndex(s => s.Kind == _last?.Kind && s.Key == _last.Value.Key);
        int index = -1;
        for (var step = 1; step <= taken.Count && index < 0; step++)// Fresh voices first: each says its name once before any repeats. People say together with items, not strictly before them.
        {
            var i = (last + step) % taken.Count;
            if (!_played.TryGetValue((taken[i].Kind, taken[i].Key), out var at) || now - at >= RepeatMs)
                index = i;
        }
        if (index < 0)
            return commands;// Everything is already being said or spoken for.
        var next = taken[index];
        var voices = _voices[(int)next.Kind];
        var slot = -1;
        for (var v = 0; v < Voices && slot < 0; v++)
            if (voices[v].Key < 0)
                slot = v;
        // When every turn voice is busy, the one ending soonest is cut off and reused.
        if (slot < 0)
        {
            slot = 0;
            for (var v = 1; v < Voices; v++)
                if (voices[v].End < voices[slot].End)
                    slot = v;
        }
        var (g, p, c) = Place(next.X - px, next.Z - pz, fx, fz);
        voices[slot] = (next.Key, now + lengthMs(next.Kind) + 50);
        commands.Add(new SpotCommand(next.Kind, slot, next.Key, true, false, g, p, c));
        _last = (next.Kind, next.Key);
        _played[(next.Kind, next.Key)] = now;
        // The record is pruned only after it passes 64 entries, and then only of spots past the
        // repeat delay.
        if (_played.Count > 64)
            foreach (var k in _played.Where(p => now - p.Value > RepeatMs).Select(p => p.Key).ToList())
                _played.Remove(k);
        // Random.Next excludes its upper bound, hence the +1, which gives a delay of 300 to 400
        // ms.
        _nextTurn = now + _random.Next(TurnMinMs, TurnMaxMs + 1);
        return commands;
        double Dist(SoundSpot s) => Math.Sqrt((s.X - px) * (s.X - px) + (s.Z - pz) * (s.Z - pz));
    }
}
