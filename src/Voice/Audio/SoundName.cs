/*
 * Six sound names; Category is zero, the default value.
 */
namespace FE3HAccess.Voice.Audio;

internal enum SoundName
{
    Category,
    Item,
    Arrival,
    Turn,
    Bump,
    Press,
}
