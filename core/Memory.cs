using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GameTrainer.Core;

/// <summary>An attached game's memory, opened with the Win32 process calls.</summary>
public sealed class GameMemory : IMemorySource, IDisposable
{
    const uint Access = MemoryNative.PROCESS_VM_READ | MemoryNative.PROCESS_VM_WRITE | MemoryNative.PROCESS_VM_OPERATION | MemoryNative.PROCESS_QUERY_INFORMATION;
    // Module lists are re-read at most this often: pointer chains look modules up on every resolve.
    const long ModuleCacheMs = 2000;

    readonly SafeProcessHandle _h;
    IReadOnlyList<ModuleInfo>? _modules;
    long _modulesAt;

    GameMemory(SafeProcessHandle h, int bitness) { _h = h; Bitness = bitness; }

    /// <summary>Opens process <paramref name="pid"/> for reading and writing; throws <see cref="Win32Exception"/> on failure.</summary>
    public static GameMemory Open(int pid)
    {
        var h = MemoryNative.OpenProcess(Access, false, pid);
        if (h.IsInvalid)
        {
            var error = Marshal.GetLastPInvokeError();
            // ERROR_INVALID_PARAMETER: no process has this id any more.
            if (error == 87) throw new ArgumentException($"Process {pid} is not running.", nameof(pid));
            throw new Win32Exception(error);
        }
        var bitness = 8;
        if (!Environment.Is64BitOperatingSystem) bitness = 4;
        else if (MemoryNative.IsWow64Process(h, out var wow)) bitness = wow ? 4 : 8;
        else
        {
            var err = Marshal.GetLastPInvokeError();
            h.Dispose();
            throw new Win32Exception(err);
        }
        return new GameMemory(h, bitness);
    }

    public int Bitness { get; }

    public unsafe bool TryRead(long address, Span<byte> buffer)
    {
        if (buffer.IsEmpty) return true;
        try
        {
            fixed (byte* p = buffer)
                return MemoryNative.ReadProcessMemory(_h, (nint)address, p, (nuint)buffer.Length, out var n) && n == (nuint)buffer.Length;
        }
        catch (ObjectDisposedException) { return false; }   // a timer tick racing the detach
    }

    public unsafe bool TryWrite(long address, ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty) return true;
        try
        {
            fixed (byte* p = data)
                return MemoryNative.WriteProcessMemory(_h, (nint)address, p, (nuint)data.Length, out var n) && n == (nuint)data.Length;
        }
        catch (ObjectDisposedException) { return false; }
    }

    public IReadOnlyList<MemoryRegion> Regions()
    {
        var list = new List<MemoryRegion>();
        long addr = 0;
        var size = (nuint)Marshal.SizeOf<MemoryNative.MEMORY_BASIC_INFORMATION>();
        while (MemoryNative.VirtualQueryEx(_h, (nint)addr, out var mbi, size) != 0)
        {
            long next = mbi.BaseAddress + (long)mbi.RegionSize;
            if (mbi.State == MemoryNative.MEM_COMMIT && mbi.Protect != 0 && (mbi.Protect & (MemoryNative.PAGE_NOACCESS | MemoryNative.PAGE_GUARD)) == 0)
                list.Add(new MemoryRegion(mbi.BaseAddress, (long)mbi.RegionSize, (mbi.Protect & MemoryNative.PAGE_WRITABLE) != 0));
            if (next <= addr) break;
            addr = next;
        }
        return list;
    }

    public IReadOnlyList<ModuleInfo> Modules()
    {
        var now = Environment.TickCount64;
        if (_modules is { } m && now - _modulesAt < ModuleCacheMs) return m;
        try { _modules = MemoryNative.ListModules(_h) ?? _modules ?? []; }
        catch (ObjectDisposedException) { return _modules ?? []; }
        _modulesAt = now;
        return _modules;
    }

    public void Dispose() => _h.Dispose();
}

public static class ProcessFinder
{
    /// <summary>Known anti-cheats: friendly name and the prefixes (lower case) of the module or process names that reveal it.</summary>
    static readonly (string Name, string[] Prefixes)[] AntiCheats =
    [
        ("EasyAntiCheat", ["easyanticheat"]),
        ("BattlEye", ["beclient", "beservice", "bedaisy"]),
        ("Riot Vanguard", ["vgc", "vgtray"]),
        ("nProtect GameGuard", ["gameguard", "gamemon", "npgg"]),
        ("XIGNCODE3", ["xigncode", "x3.xem", "xcorona", "xxd-0"]),
        ("PunkBuster", ["pnkbstr", "pbcl", "pbsv", "pbag"]),
        ("EA Javelin", ["eaanticheat"]),
        ("FACEIT", ["faceitclient", "faceitservice"]),
        ("Anti-Cheat Expert", ["ace-base", "sguard"]),
        ("Denuvo Anti-Cheat", ["denuvo-anti-cheat", "denuvoanticheat"]),
        ("Equ8", ["equ8"]),
        ("HoYoverse mhyprot", ["mhyprot"]),
    ];

    static readonly string[] AlwaysOnServices = ["vgc", "vgtray", "pnkbstr", "faceit"];

    public static void TryEnableDebugPrivilege()
    {
        if (!MemoryNative.OpenProcessToken(MemoryNative.GetCurrentProcess(), MemoryNative.TOKEN_ADJUST_PRIVILEGES | MemoryNative.TOKEN_QUERY, out var token)) return;
        try
        {
            if (!MemoryNative.LookupPrivilegeValueW(null, "SeDebugPrivilege", out var luid)) return;
            var tp = new MemoryNative.TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = MemoryNative.SE_PRIVILEGE_ENABLED };
            MemoryNative.AdjustTokenPrivileges(token, false, in tp, 0, 0, 0);
        }
        finally { MemoryNative.CloseHandle(token); }
    }

    public static bool IsElevated()
    {
        if (!MemoryNative.OpenProcessToken(MemoryNative.GetCurrentProcess(), MemoryNative.TOKEN_QUERY, out var token)) return false;
        try { return MemoryNative.GetTokenInformation(token, MemoryNative.TokenElevation, out var elevated, 4, out _) && elevated != 0; }
        finally { MemoryNative.CloseHandle(token); }
    }

    /// <summary>Friendly names of the anti-cheats found in <paramref name="proc"/> or running beside it; what could be read when the modules can't.</summary>
    public static List<string> DetectAntiCheat(Process proc)
    {
        TryDetectAntiCheat(proc, out var found);
        return found;
    }

    /// <summary>Like <see cref="DetectAntiCheat"/>; false when the process's modules can't be read.</summary>
    public static bool TryDetectAntiCheat(Process proc, out List<string> found)
    {
        IReadOnlyList<ModuleInfo>? modules = null;
        try
        {
            using var h = MemoryNative.OpenProcess(MemoryNative.PROCESS_QUERY_INFORMATION | MemoryNative.PROCESS_VM_READ, false, proc.Id);
            if (!h.IsInvalid) modules = MemoryNative.ListModules(h);
        }
        catch (InvalidOperationException) { }   // exited / no id
        var running = new List<string>();
        foreach (var p in Process.GetProcesses())
            using (p)
                try { running.Add(p.ProcessName); } catch (InvalidOperationException) { }
        // Services that stay up whether or not their game runs say nothing of this game: for them only its modules count.
        running.RemoveAll(n => AlwaysOnServices.Any(p => n.StartsWith(p, StringComparison.OrdinalIgnoreCase)));
        found = MatchAntiCheats((modules ?? []).Select(m => m.Name).Concat(running));
        return modules is not null;
    }

    /// <summary>The anti-cheats whose known module or process names appear in <paramref name="names"/>.</summary>
    internal static List<string> MatchAntiCheats(IEnumerable<string> names)
    {
        var lower = names.Select(n => n.ToLowerInvariant()).ToHashSet();
        return AntiCheats.Where(ac => lower.Any(n => ac.Prefixes.Any(p => n.StartsWith(p, StringComparison.Ordinal)))).Select(ac => ac.Name).ToList();
    }

    /// <summary>The running processes named <paramref name="processName"/> (with or without ".exe"); the caller disposes each.</summary>
    public static List<Process> Find(string processName)
    {
        var name = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName[..^4] : processName;
        return Process.GetProcessesByName(name).ToList();
    }
}

/// <summary>Applies a profile's tweaks to the attached game: resolution, the six operations, mirrors and auto-resolve.
/// Tweaks are keyed by name; the specs are the profile's own objects, read live at each write.</summary>
public sealed class PatchEngine : IDisposable
{
    sealed class Tweak(CheatSpec spec)
    {
        public CheatSpec Spec = spec;
        public long? Address;          // last resolved address (auto-resolve compares against it)
        public bool Seen;              // resolved at least once: a failing chain is then "stale"
        public long[] Mirrors = [];
        public bool On, AutoDone;
        public int Gen;                // bumped on each enable/disable so an old timer tick does nothing
        public Timer? Timer;
        public double? Original;
        public double Peak;
    }

    readonly IMemorySource _mem;
    readonly object _gate = new();
    readonly Dictionary<string, Tweak> _t = new(StringComparer.Ordinal);
    GameConfig? _config;
    Timer? _autoTimer;
    bool _disposed;

    public PatchEngine(GameMemory memory) : this((IMemorySource)memory) { }
    internal PatchEngine(IMemorySource memory) => _mem = memory;

    /// <summary>Chain recovered / lost messages from auto-resolve; raised on a timer thread.</summary>
    public event Action<string>? Status;
    /// <summary>The name of a tweak auto-resolve just enabled; raised on a timer thread.</summary>
    public event Action<string>? CheatAutoEnabled;

    /// <summary>Stops every tweak, then resolves every tweak of <paramref name="config"/> afresh; returns the resolved ones.</summary>
    public IReadOnlyDictionary<string, long> ResolveAll(GameConfig config)
    {
        lock (_gate)
        {
            StopAll();
            _t.Clear();
            _config = config;
            var result = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var spec in config.Cheats)
                if (Register(spec) is { Address: { } a }) result[spec.Name] = a;
            return result;
        }
    }

    /// <summary>Enables the resolved <see cref="CheatSpec.AutoEnable"/> tweaks (not the one-shot add/subtract); returns their names.</summary>
    public IReadOnlyList<string> EnableAuto(GameConfig config)
    {
        var names = new List<string>();
        lock (_gate)
        {
            _config ??= config;
            foreach (var spec in config.Cheats)
            {
                if (!spec.AutoEnable || IsPulse(spec) || Get(spec.Name) is not { } t) continue;
                if (EnableCore(t)) { t.AutoDone = true; names.Add(spec.Name); }
            }
        }
        return names;
    }

    /// <summary>Every <paramref name="intervalMs"/>, re-resolves the tweaks, reports chains lost and recovered, and enables
    /// the auto-enable tweaks not yet enabled once they resolve, while <paramref name="autoEnableAllowed"/> says yes.</summary>
    public void StartAutoResolve(GameConfig config, int intervalMs, Func<bool> autoEnableAllowed)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _config = config;
            _autoTimer?.Dispose();
            _autoTimer = new Timer(_ => AutoResolveTick(autoEnableAllowed), null, intervalMs, intervalMs);
        }
    }

    void AutoResolveTick(Func<bool> autoEnableAllowed)
    {
        var messages = new List<string>();
        var enabled = new List<string>();
        lock (_gate)
        {
            if (_disposed || _config is null) return;
            foreach (var spec in _config.Cheats.ToArray())
            {
                var t = Get(spec.Name)!;
                var now = Resolve(spec);
                if (now != t.Address)
                {
                    if (now is null)
                        messages.Add(Loc.Pick($"⚠ « {spec.Name} » : chaîne perdue, l'auto-résolution le cherche", $"⚠ \"{spec.Name}\": chain lost, auto-resolve is looking for it"));
                    else
                    {
                        messages.Add(Loc.Pick($"✓ « {spec.Name} » retrouvé", $"✓ \"{spec.Name}\" recovered"));
                        t.Mirrors = ResolveMirrors(spec, now.Value);
                        t.Seen = true;
                    }
                    t.Address = now;
                }
                if (now is not null && spec.AutoEnable && !IsPulse(spec) && !t.On && !t.AutoDone && autoEnableAllowed())
                {
                    t.AutoDone = true;
                    if (EnableCore(t)) enabled.Add(spec.Name);
                }
            }
        }
        foreach (var m in messages) Status?.Invoke(m);
        foreach (var n in enabled) CheatAutoEnabled?.Invoke(n);
    }

    public IReadOnlyDictionary<string, long> ResolvedAddresses()
    {
        lock (_gate)
            return _t.Where(kv => kv.Value.Address is not null).ToDictionary(kv => kv.Key, kv => kv.Value.Address!.Value);
    }

    /// <summary>Adds (or replaces) <paramref name="spec"/> in the engine and resolves it.</summary>
    public bool ResolveCheat(CheatSpec spec, out long address)
    {
        lock (_gate)
        {
            if (_t.TryGetValue(spec.Name, out var old)) Stop(old, restore: true);
            var t = Register(spec);
            address = t.Address ?? 0;
            return t.Address is not null;
        }
    }

    /// <summary>The tweak's current address (its chain walked now).</summary>
    public bool TryAddress(string cheatName, out long address)
    {
        lock (_gate)
        {
            address = 0;
            if (Get(cheatName) is not { } t || Resolve(t.Spec) is not { } a) return false;
            address = a;
            return true;
        }
    }

    public bool TryRead(string cheatName, out double value)
    {
        lock (_gate)
        {
            value = 0;
            return Get(cheatName) is { } t && Resolve(t.Spec) is { } a && _mem.TryReadValue(a, t.Spec.Type, out value);
        }
    }

    /// <summary>True when the tweak resolved before but its chain no longer does (the object was freed or moved).</summary>
    public bool IsStale(string cheatName)
    {
        lock (_gate)
            return Get(cheatName) is { Seen: true } t && Resolve(t.Spec) is null;
    }

    /// <summary>Applies the tweak's operation: set writes once, freeze/floor/ratchet start their loop, add/subtract write
    /// live ± delta once. False when the tweak doesn't resolve or the write fails.</summary>
    public bool Enable(string cheatName)
    {
        lock (_gate)
            return Get(cheatName) is { } t && EnableCore(t);
    }

    public bool Disable(string cheatName)
    {
        lock (_gate)
        {
            if (Get(cheatName) is not { } t) return false;
            Stop(t, restore: true);
            return true;
        }
    }

    /// <summary>Disables every active tweak; returns how many were on.</summary>
    public int DisableAll()
    {
        lock (_gate) return StopAll();
    }

    public int MirrorCount(string cheatName)
    {
        lock (_gate) return Get(cheatName)?.Mirrors.Length ?? 0;
    }

    /// <summary>Replaces the tweak's mirrors for this session (an empty list detaches them); returns how many are attached.</summary>
    public int AttachMirrors(string cheatName, IReadOnlyList<long> addresses)
    {
        lock (_gate)
        {
            if (Get(cheatName) is not { } t) return 0;
            t.Mirrors = addresses.Where(a => a != t.Address).Distinct().ToArray();
            return t.Mirrors.Length;
        }
    }

    public void Rename(string oldName, string newName)
    {
        lock (_gate)
            if (_t.Remove(oldName, out var t)) _t[newName] = t;
    }

    /// <summary>Stops every timer and writes back the originals of the <see cref="WriteSpec.RestoreOnExit"/> tweaks.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _autoTimer?.Dispose();
            _autoTimer = null;
            StopAll();
        }
    }

    static bool IsPulse(CheatSpec s) => s.Write.Operation is "add" or "subtract";

    /// <summary>The tweak of that name, registering it from the profile when it was added since.</summary>
    Tweak? Get(string name)
    {
        if (_t.TryGetValue(name, out var t)) return t;
        return _config?.Cheats.FirstOrDefault(c => c.Name == name) is { } spec ? Register(spec) : null;
    }

    Tweak Register(CheatSpec spec)
    {
        var t = new Tweak(spec) { Address = Resolve(spec) };
        if (t.Address is { } a) { t.Seen = true; t.Mirrors = ResolveMirrors(spec, a); }
        _t[spec.Name] = t;
        return t;
    }

    long? Resolve(CheatSpec spec) => spec.Resolve(_mem);

    long[] ResolveMirrors(CheatSpec spec, long main) =>
        spec.MirrorPointers.Select(c => c.Resolve(_mem)).OfType<long>().Where(a => a != main).Distinct().ToArray();

    bool EnableCore(Tweak t)
    {
        if (_disposed) return false;
        var s = t.Spec;
        var w = s.Write;
        if (Resolve(s) is not { } a) return false;
        if (IsPulse(s))
            return _mem.TryReadValue(a, s.Type, out var live) && Write(t, a, w.Operation == "add" ? live + w.Delta : live - w.Delta);
        if (w.Operation is not ("set" or "freeze" or "floor" or "ratchet")) return false;
        if (t.On) StopTimer(t);
        else t.Original = w.RestoreOnExit && _mem.TryReadValue(a, s.Type, out var orig) ? orig : null;
        t.Peak = double.NegativeInfinity;
        if (!Apply(t)) { t.On = false; t.Original = null; return false; }
        t.On = true;
        if (w.Operation != "set")
        {
            var gen = ++t.Gen;
            var period = Math.Max(1, w.PeriodMs);
            t.Timer = new Timer(_ => Tick(t, gen), null, period, period);
        }
        return true;
    }

    void Tick(Tweak t, int gen)
    {
        lock (_gate)
            if (!_disposed && t.On && t.Gen == gen) Apply(t);
    }

    /// <summary>One pass of the tweak's operation on its current address.</summary>
    bool Apply(Tweak t)
    {
        var s = t.Spec;
        var w = s.Write;
        if (Resolve(s) is not { } a) return false;
        if (w.Operation is "set" or "freeze") return Write(t, a, w.Value);
        if (!_mem.TryReadValue(a, s.Type, out var live)) return false;
        if (w.Operation == "floor") return live >= w.Value || Write(t, a, w.Value);
        // ratchet: the highest value seen since enabled is the floor
        if (live >= t.Peak) { t.Peak = live; return true; }
        return Write(t, a, t.Peak);
    }

    /// <summary>Writes the main address and its mirrors; the result is the main write's.</summary>
    bool Write(Tweak t, long address, double value)
    {
        var ok = _mem.TryWriteValue(address, t.Spec.Type, value);
        foreach (var m in t.Mirrors) _mem.TryWriteValue(m, t.Spec.Type, value);
        return ok;
    }

    void StopTimer(Tweak t)
    {
        t.Gen++;
        t.Timer?.Dispose();
        t.Timer = null;
    }

    void Stop(Tweak t, bool restore)
    {
        StopTimer(t);
        if (restore && t.On && t.Original is { } orig && Resolve(t.Spec) is { } a) Write(t, a, orig);
        t.On = false;
        t.Original = null;
    }

    int StopAll()
    {
        var n = 0;
        foreach (var t in _t.Values)
        {
            if (t.On) n++;
            Stop(t, restore: true);
        }
        return n;
    }
}

static unsafe partial class MemoryNative
{
    public const uint PROCESS_VM_OPERATION = 0x8, PROCESS_VM_READ = 0x10, PROCESS_VM_WRITE = 0x20, PROCESS_QUERY_INFORMATION = 0x400;
    public const uint MEM_COMMIT = 0x1000, PAGE_NOACCESS = 0x01, PAGE_GUARD = 0x100;
    public const uint PAGE_WRITABLE = 0x04 | 0x08 | 0x40 | 0x80;   // READWRITE, WRITECOPY, EXECUTE_READWRITE, EXECUTE_WRITECOPY
    public const uint TOKEN_ADJUST_PRIVILEGES = 0x20, TOKEN_QUERY = 0x8, SE_PRIVILEGE_ENABLED = 0x2;
    public const int TokenElevation = 20;
    const uint LIST_MODULES_ALL = 3;

    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORY_BASIC_INFORMATION
    {
        public nint BaseAddress, AllocationBase;
        public uint AllocationProtect;
        public nuint RegionSize;
        public uint State, Protect, Type;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct TOKEN_PRIVILEGES { public uint PrivilegeCount; public long Luid; public uint Attributes; }

    [StructLayout(LayoutKind.Sequential)]
    struct MODULEINFO { public nint BaseOfDll; public uint SizeOfImage; public nint EntryPoint; }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    public static partial SafeProcessHandle OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, int pid);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool IsWow64Process(SafeProcessHandle h, [MarshalAs(UnmanagedType.Bool)] out bool wow64);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ReadProcessMemory(SafeProcessHandle h, nint address, byte* buffer, nuint size, out nuint read);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool WriteProcessMemory(SafeProcessHandle h, nint address, byte* data, nuint size, out nuint written);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    public static partial nuint VirtualQueryEx(SafeProcessHandle h, nint address, out MEMORY_BASIC_INFORMATION info, nuint size);

    [LibraryImport("kernel32.dll")]
    public static partial nint GetCurrentProcess();

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CloseHandle(nint handle);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool OpenProcessToken(nint process, uint access, out nint token);

    [LibraryImport("advapi32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool LookupPrivilegeValueW(string? system, string name, out long luid);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool AdjustTokenPrivileges(nint token, [MarshalAs(UnmanagedType.Bool)] bool disableAll,
        in TOKEN_PRIVILEGES state, uint bufferLength, nint previous, nint returnLength);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetTokenInformation(nint token, int infoClass, out uint info, uint length, out uint returned);

    [LibraryImport("psapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool EnumProcessModulesEx(SafeProcessHandle h, nint* modules, uint cb, out uint needed, uint filter);

    [LibraryImport("psapi.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint GetModuleBaseNameW(SafeProcessHandle h, nint module, char* name, uint size);

    [LibraryImport("psapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetModuleInformation(SafeProcessHandle h, nint module, out MODULEINFO info, uint cb);

    /// <summary>The process's modules (32- and 64-bit), or null when they can't be listed.</summary>
    public static List<ModuleInfo>? ListModules(SafeProcessHandle h)
    {
        var handles = new nint[512];
        uint needed;
        while (true)
        {
            fixed (nint* p = handles)
                if (!EnumProcessModulesEx(h, p, (uint)(handles.Length * sizeof(nint)), out needed, LIST_MODULES_ALL)) return null;
            if (needed <= handles.Length * sizeof(nint)) break;
            handles = new nint[needed / sizeof(nint) + 16];
        }
        var list = new List<ModuleInfo>();
        var name = stackalloc char[260];
        foreach (var m in handles.AsSpan(0, (int)(needed / (uint)sizeof(nint))))
        {
            var len = GetModuleBaseNameW(h, m, name, 260);
            if (len == 0 || !GetModuleInformation(h, m, out var info, (uint)sizeof(MODULEINFO))) continue;
            list.Add(new ModuleInfo(new string(name, 0, (int)len), info.BaseOfDll, info.SizeOfImage));
        }
        return list;
    }
}
