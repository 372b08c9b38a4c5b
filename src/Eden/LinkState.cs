/*
 * Three link states; Disconnected, the first, is the default value.
 */
namespace FE3HAccess.Eden;

internal enum LinkState
{
    Disconnected,
    Connected,
    WrongVersion,
}
