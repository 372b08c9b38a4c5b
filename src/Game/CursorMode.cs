/*
 * Three modes; Read is zero, so it is the default value.
 */
namespace FE3HAccess.Game;

internal enum CursorMode { Read, Hold, CursorOnly }
