/*
 * Wraps Prism's C API in one native context, made in the constructor and shut down in Dispose,
 * through which backends are listed by id, started, spoken through, stopped and freed. The config
 * comes from prism_config_init with only the availability callback filled in. That callback just
 * raises a flag, which TakeChanged reads and clears in one step, so callers poll for changes.
 * Handles from Start stay live until passed to Free; Dispose shuts down only the context.
 */
using System.Runtime.InteropServices;

namespace FE3HAccess.Voice;

/// <summary>
/// IPrismApi over the Prism library's C API (prism.dll). One context for the process; the
/// availability callback marks a change that TakeChanged hands out once.
/// </summary>
internal sealed class PrismNative : IPrismApi
{
    private const string Lib = "prism";

    // PrismConfig as prism.h (config version 4) lays it out; the bools are one byte.
    [StructLayout(LayoutKind.Sequential)]
    private struct PrismConfig
    {
        /// <summary>
        /// Field order and widths must match the native struct exactly: it is returned by value and
        /// passed back by ref, so one wrong field would shift every field after it.
        /// </summary>
        internal byte Version;
        internal nint Registry;
        internal nint AvailabilityCallback;
        internal nint AvailabilityUserdata;
        internal uint AvailabilityPollIntervalMs;
        internal uint AvailabilityDebounceSamples;
        internal uint AvailabilityBackoffMaxMs;
        internal byte AvailabilityAutoPowerManage;
        internal nint AvailabilityBaselineCallback;
    }

    /// <summary>
    /// Cdecl so native code can call through the pointer made by GetFunctionPointerForDelegate.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void AvailabilityCallback(nint userdata, ulong backend, nint name, byte available);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern PrismConfig prism_config_init();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint prism_init(ref PrismConfig cfg);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void prism_shutdown(nint ctx);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nuint prism_registry_count(nint ctx);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern ulong prism_registry_id_at(nint ctx, nuint index);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint prism_registry_name(nint ctx, ulong id);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint prism_registry_create(nint ctx, ulong id);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int prism_backend_initialize(nint backend);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint prism_backend_name(nint backend);
    /// <summary>
    /// The text is marshalled as UTF-8 and interrupt as a one-byte bool.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int prism_backend_output(nint backend,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string text, [MarshalAs(UnmanagedType.U1)] bool interrupt);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int prism_backend_stop(nint backend);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void prism_backend_free(nint backend);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint prism_error_string(int error);

    private readonly nint _ctx;
    // Held for as long as the context may call it.
    private readonly AvailabilityCallback _onAvailability;
    /// <summary>
    /// 1 once a change has been seen since the last TakeChanged, else 0; an int so Interlocked can
    /// swap it from whatever thread the callback runs on.
    /// </summary>
    private int _changed;

    /// <summary>Throws DllNotFoundException (or EntryPointNotFoundException) when Prism can't be loaded.</summary>
    internal PrismNative()
    {
        // The arguments are ignored: any number of changes, for any backend, collapse into a
        // single 1.
        _onAvailability = (_, _, _, _) => Interlocked.Exchange(ref _changed, 1);
        var cfg = prism_config_init();
        cfg.AvailabilityCallback = Marshal.GetFunctionPointerForDelegate(_onAvailability);
        _ctx = prism_init(ref cfg);
        // A zero context throws, so PrismOutput.Open falls back to a silent output.
        if (_ctx == 0) throw new InvalidOperationException("prism_init failed");
    }

    public IReadOnlyList<ulong> Backends()
    {
        var count = (int)prism_registry_count(_ctx);
        var ids = new List<ulong>(count);
        for (var i = 0; i < count; i++) ids.Add(prism_registry_id_at(_ctx, (nuint)i));
        return ids;
    }

    /// <summary>
    /// A null name pointer from Prism becomes "" rather than null.
    /// </summary>
    public string NameOf(ulong id) => Marshal.PtrToStringUTF8(prism_registry_name(_ctx, id)) ?? "";

    // Created and initialized; a backend whose program is not running fails to initialize.
    public nint Start(ulong id)
    {
        var backend = prism_registry_create(_ctx, id);
        if (backend == 0) return 0;
        // Zero means success. On failure the created backend is freed here so its handle isn't
        // lost, and the caller sees 0, as for a failed create.
        if (prism_backend_initialize(backend) == 0) return backend;
        prism_backend_free(backend);
        return 0;
    }

    public string Name(nint backend) => Marshal.PtrToStringUTF8(prism_backend_name(backend)) ?? "";

    public int Output(nint backend, string text, bool interrupt) => prism_backend_output(backend, text, interrupt);

    public void Free(nint backend) => prism_backend_free(backend);

    public int Stop(nint backend) => prism_backend_stop(backend);

    /// <summary>
    /// An error code Prism has no string for is shown as its number.
    /// </summary>
    public string ErrorName(int error) => Marshal.PtrToStringUTF8(prism_error_string(error)) ?? error.ToString();

    /// <summary>
    /// Two callbacks and then one call: this returns true, and the next call returns false until
    /// another callback comes.
    /// </summary>
    public bool TakeChanged() => Interlocked.Exchange(ref _changed, 0) == 1;

    public void Dispose()
    {
        prism_shutdown(_ctx);
        // Keeps the delegate reachable until shutdown has returned, so the pointer Prism holds
        // stays valid for as long as the context can still call it.
        GC.KeepAlive(_onAvailability);
    }
}
