using System.Diagnostics;

namespace GameTrainer.Core;

/// <summary>An attached game's memory, opened with the Win32 process calls.</summary>
public sealed class GameMemory : IMemorySource, IDisposable
{
    public static GameMemory Open(int pid) => throw new NotImplementedException();
    public int Bitness => throw new NotImplementedException();
    public bool TryRead(long address, Span<byte> buffer) => throw new NotImplementedException();
    public bool TryWrite(long address, ReadOnlySpan<byte> data) => throw new NotImplementedException();
    public IReadOnlyList<MemoryRegion> Regions() => throw new NotImplementedException();
    public IReadOnlyList<ModuleInfo> Modules() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}

public static class ProcessFinder
{
    public static void TryEnableDebugPrivilege() => throw new NotImplementedException();
    public static bool IsElevated() => throw new NotImplementedException();
    public static List<string> DetectAntiCheat(Process proc) => throw new NotImplementedException();
    public static bool TryDetectAntiCheat(Process proc, out List<string> found) => throw new NotImplementedException();
    public static List<Process> Find(string processName) => throw new NotImplementedException();
}


public sealed class PatchEngine : IDisposable
{
    public PatchEngine(GameMemory memory) => throw new NotImplementedException();
    public event Action<string>? Status;
    public event Action<string>? CheatAutoEnabled;
    public IReadOnlyDictionary<string, long> ResolveAll(GameConfig config) => throw new NotImplementedException();
    public IReadOnlyList<string> EnableAuto(GameConfig config) => throw new NotImplementedException();
    public void StartAutoResolve(GameConfig config, int intervalMs, Func<bool> autoEnableAllowed) => throw new NotImplementedException();
    public IReadOnlyDictionary<string, long> ResolvedAddresses() => throw new NotImplementedException();
    public bool ResolveCheat(CheatSpec spec, out long address) => throw new NotImplementedException();
    public bool TryAddress(string cheatName, out long address) => throw new NotImplementedException();
    public bool TryRead(string cheatName, out double value) => throw new NotImplementedException();
    public bool IsStale(string cheatName) => throw new NotImplementedException();
    public bool Enable(string cheatName) => throw new NotImplementedException();
    public bool Disable(string cheatName) => throw new NotImplementedException();
    public int DisableAll() => throw new NotImplementedException();
    public int MirrorCount(string cheatName) => throw new NotImplementedException();
    public int AttachMirrors(string cheatName, IReadOnlyList<long> addresses) => throw new NotImplementedException();
    public void Rename(string oldName, string newName) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
