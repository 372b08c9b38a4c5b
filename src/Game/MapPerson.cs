/*
 * Immutable record whose Record value can be set only through an object initializer.
 */
namespace FE3HAccess.Game;

sealed record MapPerson(int Person, string Name, bool Crowd, string Quest, int Place)
{
    internal ulong Record { get; init; }
}
