/*
 * Set passes BeaconSettings; Quiet and Stop take no arguments.
 */
namespace FE3HAccess.Game;

internal interface IBeacon
{
    void Set(BeaconSettings settings);

    void Quiet();

    void Stop();
}
