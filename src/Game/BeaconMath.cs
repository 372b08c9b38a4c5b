using FE3HAccess.Voice.Audio;

namespace FE3HAccess.Game;

/// <summary>
/// What should be sounding on each frame of the beacon. No playback in here.
/// </summary>
internal readonly record struct BeaconSettings(
    int GapFrames,
    float Pan,
    float Gain,
    float Openness,
    float Rate);

/// <summary>
/// Pure beacon arithmetic on world X/Z positions and a facing (fx, fz) taken as unit length, so
/// ahead and right fall in -1..1.
/// </summary>
internal static class BeaconMath
{
    /// <summary>How far ahead along the route the carrot sits.</summary>
    internal const double Lookahead = 250.0;

    /// <summary>Past this the beacon is at its sparsest and its quietest.</summary>
    internal const double FarDistance = 1500.0;

    /// <summary>From here to the end the beacon speeds up, so arriving has a shape of its own.</summary>
    internal const double LastStretch = 400.0;

    /// <summary>Close to the end, once every 0.08 seconds.</summary>
    private const double NearTick = 0.08;

    /// <summary>And far off, once a second.</summary>
    private const double FarTick = 1.0;

    /// <summary>How much louder a turn beacon plays.</summary>
    internal const float TurnGain = 2f;

    internal static (double X, double Z) Carrot(RouteLine line, double progress) =>
        line.PointAt(progress + Lookahead);

    /// <summary>
    /// The beacon for a position and heading, toward the carrot, with the distance still to go.
    /// </summary>
    internal static BeaconSettings Sound(
        double px, double pz, double fx, double fz,
        (double X, double Z) carrot, double remaining, float volume)
    {
        // Both dot products are divided by this distance, so within one unit they are skipped to
        // avoid dividing by zero.
        double dx = carrot.X - px, dz = carrot.Z - pz;
        double distance = Math.Sqrt(dx * dx + dz * dz);
        // Standing on the point is straight ahead with nothing to call.
        double ahead = distance < 1.0 ? 1.0 : (fx * dx + fz * dz) / distance;
        // Positive means the carrot lies to the right of the facing; it becomes the pan.
        double right = distance < 1.0 ? 0.0 : (-fz * dx + fx * dz) / distance;

        // Runs 0 at FarDistance or beyond up to 1 at the goal, so 750 left gives far = 0.5.
        double far = 1.0 - Math.Clamp(remaining / FarDistance, 0.0, 1.0);
        // Squaring holds the gap long until near the end; at far = 0.5 it is 1 - 0.92 * 0.25 =
        // 0.77 seconds of samples.
        int gap = (int)(AudioOut.Format.SampleRate * (FarTick - (FarTick - NearTick) * far * far));

        // Ahead is the open, louder beacon; turned away it is duller and softer.
        float ready = BeaconVoice.Front((float)ahead);
        // Gain runs from 0.3 (far, turned away) to 0.8 (close, facing), times the volume.
        float gain = (float)((0.5 + 0.3 * far) * (0.6 + 0.4 * ready)) * volume;

        return new BeaconSettings(
            gap, Pan: (float)Math.Clamp(right, -1.0, 1.0), gain,
            Openness: 0.05f + 0.95f * ready,
            Rate: remaining < LastStretch ? 1.25f : 1.0f);
    }

    /// <summary>
    /// The beacon toward a turning point: no gap, louder by <see cref="TurnGain"/>, and a little
    /// faster when it is the last one.
    /// </summary>
    internal static BeaconSettings Turn(
        double px, double pz, double fx, double fz,
        (double X, double Z) turn, bool last, float volume)
    {
        double dx = turn.X - px, dz = turn.Z - pz;
        double distance = Math.Sqrt(dx * dx + dz * dz);
        // Same sign convention as Sound, so a turn and the carrot pan alike.
        double right = distance < 1.0 ? 0.0 : (-fz * dx + fx * dz) / distance;
        double ahead = distance < 1.0 ? 1.0 : (fx * dx + fz * dz) / distance;

        // The closer the turn, the louder.
        float gain = (float)((0.35 + 0.25 * (1.0 - Math.Clamp(distance / FarDistance, 0.0, 1.0)))
            * (0.6 + 0.4 * BeaconVoice.Front((float)ahead))) * TurnGain * volume;

        // A zero gap gives the turn beacon no pause between ticks.
        return new BeaconSettings(
            0, Pan: (float)Math.Clamp(right, -1.0, 1.0), gain,
            Openness: 0.05f + 0.95f * BeaconVoice.Front((float)ahead),
            Rate: last ? 1.15f : 1.0f);
    }
}
