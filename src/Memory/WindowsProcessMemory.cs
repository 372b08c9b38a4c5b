using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FE3HAccess.Memory;

/// <summary>The emulator's memory through kernel32: reads with ReadProcessMemory, regions
/// walked with VirtualQueryEx from address 0 up.</summary>
internal sealed class WindowsProcessMemory : IProcessMemory
{
    private const uint PROCESS_VM_READ = 0x0010;
    private const uint PROCESS_QUERY_INFORMATION = 0x0400;

    /// <summary>The exit code a process reports while it still runs.</summary>
    private const uint STILL_ACTIVE = 259;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(nint process, nint address, ref byte buffer, nuint size, out nuint read);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nuint VirtualQueryEx(nint process, nint address, out MemoryBasicInformation info, nuint length);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(nint process, out uint code);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    /// <summary>MEMORY_BASIC_INFORMATION as the 64-bit API fills it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryBasicInformation
    {
        public nint BaseAddress;
        public nint AllocationBase;
        public uint AllocationProtect;
        public ushort PartitionId;
        public nuint RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }

    private nint _handle;

    private WindowsProcessMemory(int pid, nint handle)
    {
        ProcessId = pid;
        _handle = handle;
    }

    public int ProcessId { get; }

    /// <summary>True once the process is gone or its exit code can no longer be read.</summary>
    public bool HasExited => !GetExitCodeProcess(_handle, out uint code) || code != STILL_ACTIVE;

    /// <summary>Opens a process for reading; throws Win32Exception when it can't be
    /// opened.</summary>
    internal static WindowsProcessMemory Open(int pid)
    {
        nint handle = OpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
        if (handle == 0) { throw new Win32Exception(Marshal.GetLastPInvokeError()); }
        return new WindowsProcessMemory(pid, handle);
    }

    /// <summary>The first running process with this name (the eden_process setting, without
    /// ".exe"), or null when none runs.</summary>
    internal static WindowsProcessMemory? OpenByName(string name)
    {
        Process[] found = Process.GetProcessesByName(name);
        try { return found.Length == 0 ? null : Open(found[0].Id); }
        finally { foreach (Process p in found) { p.Dispose(); } }
    }

    /// <summary>False unless every byte was read.</summary>
    public bool Read(ulong address, Span<byte> dest) =>
        ReadProcessMemory(_handle, (nint)address, ref MemoryMarshal.GetReference(dest),
            (nuint)dest.Length, out nuint read) && read == (nuint)dest.Length;

    public IEnumerable<MemoryRegion> Regions()
    {
        ulong address = 0;
        nuint size = (nuint)Marshal.SizeOf<MemoryBasicInformation>();
        // VirtualQueryEx answers 0 past the top of the user address space, which ends the walk.
        while (VirtualQueryEx(_handle, (nint)address, out MemoryBasicInformation info, size) != 0)
        {
            ulong start = (ulong)info.BaseAddress;
            ulong next = start + info.RegionSize;
            yield return new MemoryRegion(start, info.RegionSize, info.State, info.Type);
            if (next <= address) { yield break; }
            address = next;
        }
    }

    public void Dispose()
    {
        if (_handle == 0) { return; }
        CloseHandle(_handle);
        _handle = 0;
    }
}
