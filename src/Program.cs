/*
 * Routes the command line to one-off tools, each of which returns its own exit code: Eden setup,
 * sound packing, a game-file timing report and note stripping. With no matching command it runs
 * the main app. That path picks a data folder, starts the log, loads settings, opens speech and
 * loads the layout. It may also start a remote pipe, then blocks in App.Run until the user quits.
 * Releasing held keys is tied to process exit, unhandled exceptions, SIGTERM and Ctrl+C.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using FE3HAccess.Core;
using FE3HAccess.Game;
using FE3HAccess.Input;
using FE3HAccess.Voice;

namespace FE3HAccess;

internal static class Program
{
    static int Main(string[] args)
    {
        var baseDir = AppContext.BaseDirectory;

        // The optional second argument is a config path. Without it, EdenSetup.ConfigPath receives
        // null.
        if (args.Length >= 1 && args[0] == "--setup-eden")
            return SetupEden(args.Length > 1 ? args[1] : null);

        // Needs at least three arguments. "--pack-sounds dir out.bin" passes an empty name list
        // and writes a pack with zero sounds.
        if (args.Length >= 3 && args[0] == "--pack-sounds")
            return PackSounds(args[1], args[2], args[3..]);

        // "--game-files <titleId hex> <entry>...": read entries of a title and print how long each step takes.
        if (args.Length >= 2 && args[0] == "--game-files")
            return GameFilesReport(args[1], args[2..]);

        // "--strip-notes <input> <output>".
        if (args.Length == 3 && args[0] == "--strip-notes")
        {
            File.WriteAllText(args[2], LayoutNotes.Strip(File.ReadAllText(args[1])));
            return 0;
        }

        // The log and settings go wherever this points. When that is not the app folder, the log
        // records it below.
        var dataDir = DataFolder.ForThisRun(baseDir);
        Log.Init(Path.Combine(dataDir, "fe3h-access.log"));
        Log.Info($"FE3H Access {typeof(Program).Assembly.GetName().Version} starting");
        if (dataDir != baseDir)
            Log.Info("the app's folder can't be written: the log and the settings are in " + dataDir);
        var settingsPath = Path.Combine(dataDir, "fe3h-access.ini");
        var settings = Settings.LoadOrCreate(settingsPath);

        using var prism = PrismOutput.Open(settings.SapiFallback);
        using var speech = new Speech(prism);

        GameLayout layout;
        // The layout path is resolved against the app folder, not the data folder.
        try { layout = GameLayout.Load(Path.Combine(baseDir, settings.Layout)); }
        catch (Exception e)
        {
            Log.Error("layout load failed", e);
            speech.Say("FE3H Access: the layout file is broken. See the log.");
            // Flush waits up to its timeout so the error is heard before the process returns 1.
            speech.Flush();
            return 1;
        }

        RemoteControl? remote = settings.Remote ? new RemoteControl() : null;
        // A pipe exists only alongside a remote. The finally disposes it after app has been
        // disposed at the end of the try block, but before speech and prism.
        RemotePipe? pipe = remote == null ? null : new RemotePipe(remote, "fe3h-access log=" + Log.FilePath, RemotePipe.DefaultName);
        try
        {
        pipe?.Start();
        if (pipe != null) Log.Info("remote: listening on pipe fe3h-access-remote");
        // The last argument lets the app switch the SAPI fallback on the open output while it
        // runs.
        using var app = new App(settings, layout, speech, remote, settingsPath, on => prism.SapiFallback = on);
        // Release held keys on every exit path we can see.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => app.ReleaseKeys();
        AppDomain.CurrentDomain.UnhandledException += (_, _) => app.ReleaseKeys();
        // The OS asking the process to end gets the same cleanup.
        using var terminateRegistration = PosixSignalRegistration.Create(
            PosixSignal.SIGTERM, _ => app.ReleaseKeys());
        Console.CancelKeyPress += (_, _) => app.ReleaseKeys();
        speech.Say("FE3H Access started.");
        Console.WriteLine("FE3H Access is running. Press Ctrl+Shift+Q in Eden, or close this window, to quit.");
        // Blocks until the user quits. Only then are the closing words queued and flushed.
        app.Run();
        speech.Say("FE3H Access closing.");
        speech.Flush();
        return 0;
        }
        finally { pipe?.Dispose(); }
    }

    // Write Eden's inputs, then say and print what happened.
    static int SetupEden(string? given)
    {
        using var output = PrismOutput.Open(initialSapi: true);
        using var speech = new Speech(output);
        // Whether Eden is already running is passed to EdenSetup.Run along with the config path.
        var running = Process.GetProcessesByName("eden").Length > 0;
        var code = EdenSetup.Run(EdenSetup.ConfigPath(given), running, line =>
        {
            Console.WriteLine(line);
            speech.Say(line);
        });
        Console.WriteLine("Press Enter to close this window.");
        // Waits for Enter only on an interactive console, so runs with redirected input do not
        // hang.
        if (!Console.IsInputRedirected) Console.ReadLine();
        speech.Flush();
        return code;
    }

    // "--game-files <titleId hex> <entry>...": open Eden's user folder, read the title's archive
    // and the given entries, and print how long each step took.
    static int GameFilesReport(string titleHex, string[] entries)
    {
        Log.Init(null);
        // Accepts the title with or without a "0x" prefix in any case: "0x1F" and "1f" both give
        // 31.
        var titleId = Convert.ToUInt64(titleHex.Replace("0x", "", StringComparison.OrdinalIgnoreCase), 16);
        string? edenPath = null;
        // Reading another process's module can fail with access denied or because the process has
        // exited. edenPath then stays null, as it does when Eden isn't running.
        try { edenPath = Process.GetProcessesByName("eden").FirstOrDefault()?.MainModule?.FileName; }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        var userFolder = GameFiles.EdenGames.UserFolder(edenPath);
        Console.WriteLine("Eden's user folder: " + userFolder);

        var edenGames = GameFiles.EdenGames.Open(userFolder, out var openNote);
        if (edenGames == null) { Console.WriteLine("not opened: " + openNote); return 1; }

        var watch = Stopwatch.StartNew();
        using var archive = edenGames.Archive(titleId, out var note);
        // The stopwatch covers only opening the archive. It is restarted for each entry below.
        Console.WriteLine($"title {titleId:X16}: {(archive == null ? "not found: " : "")}{note} ({watch.ElapsedMilliseconds} ms)");
        if (archive == null) return 1;

        foreach (var entry in entries)
        {
            watch.Restart();
            // Entries are decimal indexes. A non-number throws rather than being reported.
            var bytes = archive.Entry(int.Parse(entry, CultureInfo.InvariantCulture));
            Console.WriteLine($"entry {entry}: {(bytes == null ? "unreadable" : $"{bytes.Length} bytes, sha256 {Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))}")} ({watch.ElapsedMilliseconds} ms)");
        }
        return 0;
    }

    // Pack the message sounds into one bank file.
    // "--pack-sounds <folder> <output> <sound-name>...".
    static int PackSounds(string folder, string output, string[] names)
    {
        // Each sound's key is the name exactly as given, and its file is read from the folder.
        var sounds = names.Select(n => (key: n, data: File.ReadAllBytes(Path.Combine(folder, n)))).ToList();
        File.WriteAllBytes(output, FE3HAccess.Voice.Audio.SoundPack.Write(sounds));
        Console.WriteLine($"packed {sounds.Count} sounds into {output}");
        return 0;
    }
}
