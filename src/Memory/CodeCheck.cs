using System;
using System.Security.Cryptography;

namespace FE3HAccess.Memory;

/// <summary>One fingerprint of the game's code: offset, length and SHA-256 of the bytes
/// there.</summary>
internal sealed record CodeCheck(ulong TextOffset, int Length, byte[] Sha256)
{
    /// <summary>
    /// Length is taken from the bytes, so a check always reads exactly as many bytes as were
    /// hashed.
    /// </summary>
    internal static CodeCheck Of(ulong textOffset, byte[] bytes) =>
        new(textOffset, bytes.Length, SHA256.HashData(bytes));
}

/// <summary>A relocation in the module: the word stored at Offset minus Addend gives the
/// module's base.</summary>
internal sealed record RelocCheck(ulong Offset, ulong Addend);
