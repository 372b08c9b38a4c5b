using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace FE3HAccess.Tests;

// The Eden stand-in (stubs/build/eden, made by stubs/build.sh) that the tests run the program's
// readers against, and the repository's folder it and its images are found in.
internal static class EdenStandIn
{
    internal static string Repo() => Folder();

    // Two up from this file, whoever calls.
    private static string Folder([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    // The stand-in on an image; exe is a copy of it under a name of its own.
    internal static Process Start(string image, string? exe = null) =>
        Process.Start(new ProcessStartInfo(exe ?? Path.Combine(Repo(), "stubs", "build", "eden"), image) { RedirectStandardOutput = true })!;

    // The guest arena from the line it prints after each load: "eden: pid P arena 0xA main 0xM views N".
    internal static ulong Arena(string loaded) => ulong.Parse(loaded.Split(' ')[4].AsSpan(2), NumberStyles.HexNumber);
}
