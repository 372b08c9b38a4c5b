namespace FE3HAccess.GameFiles;

// The bytes the game's files come in.
internal interface IStorage
{
    /// <summary>
    /// Total bytes; reads must stay within it.
    /// </summary>
    long Length { get; }

    // Fills the buffer from that point; false where the storage cannot give it.
    bool Read(long offset, Span<byte> buffer);
}
