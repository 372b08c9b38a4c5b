/*
 * Six kinds of pad action; Key is zero, the default value.
 */
namespace FE3HAccess.Input;

internal enum PadActionKind
{
    Key,
    Buffer,
    Menu,
    Dialogue,
    StopSpeech,
    StopWalk,
}
