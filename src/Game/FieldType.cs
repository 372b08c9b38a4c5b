namespace FE3HAccess.Game;

// One readable field: the bytes at the offset, read as a number.
internal enum FieldType
{
    /// <summary>
    /// Signed and unsigned widths of 1, 2, 4 and 8 bytes. There is no signed 8-byte type.
    /// </summary>
    U8, I8, U16, I16, U32, I32, U64,
}
