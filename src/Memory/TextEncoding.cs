/*
 * Two text encodings; Utf8 is zero, so it is the default.
 */
namespace FE3HAccess.Memory;

internal enum TextEncoding
{
    Utf8,
    Utf16,
}
