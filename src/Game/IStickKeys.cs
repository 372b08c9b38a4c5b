/*
 * Hold takes a StickKeys flag set, so several directions combine.
 */
namespace FE3HAccess.Game;

internal interface IStickKeys
{
    void Hold(StickKeys keys);

    void ReleaseAll();
}
