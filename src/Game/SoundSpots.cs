namespace FE3HAccess.Game;

/// One sound source: its kind, key and position.
internal readonly record struct SoundSpot(SpotKind Kind, int Key,
    double X, double Y, double Z);

/// One command for a sound source's voice.
internal readonly record struct SpotCommand(SpotKind Kind, int Voice, int Key,
    bool Start, bool Stop, float Gain, float Pan, float Open);
