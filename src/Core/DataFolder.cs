namespace FE3HAccess.Core;

/// <summary>Where this run keeps its log and settings.</summary>
internal static class DataFolder
{
    /// <summary>
    /// The app's own folder when a file can be written there; otherwise (an install under Program
    /// Files, a read-only share) a folder of the user's own, created when missing.
    /// </summary>
    internal static string ForThisRun(string baseDir)
    {
        try
        {
            // A file that is written and removed again proves the folder can be written.
            var probe = Path.Combine(baseDir, $"fe3h-access-{Environment.ProcessId}.tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return baseDir;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            var own = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "FE3H Access");
            Directory.CreateDirectory(own);
            return own;
        }
    }
}
