using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace GameTrainer.Core;

/// <summary>The global hotkeys: action id (up, down, same, changed, undo, finish, reset, try_keep, overlay,
/// disable_all) to its key bindings, saved as JSON.</summary>
public sealed class HotkeyMap
{
    /// <summary>A virtual-key code with its modifiers; its text ("Ctrl+Alt+Shift+F5") is also how a tweak's hotkey is stored.</summary>
    public sealed record Binding(int Vk, bool Ctrl, bool Alt, bool Shift)
    {
        static readonly Dictionary<int, string> Names = BuildNames();
        static readonly Dictionary<string, int> Codes =
            Names.ToDictionary(kv => kv.Value, kv => kv.Key, StringComparer.OrdinalIgnoreCase);

        static Dictionary<int, string> BuildNames()
        {
            var n = new Dictionary<int, string>
            {
                [0x08] = "Back", [0x09] = "Tab", [0x0C] = "Clear", [0x0D] = "Return", [0x13] = "Pause",
                [0x14] = "CapsLock", [0x1B] = "Escape", [0x20] = "Space", [0x21] = "PageUp", [0x22] = "PageDown",
                [0x23] = "End", [0x24] = "Home", [0x25] = "Left", [0x26] = "Up", [0x27] = "Right", [0x28] = "Down",
                [0x2C] = "PrintScreen", [0x2D] = "Insert", [0x2E] = "Delete", [0x5B] = "LWin", [0x5C] = "RWin",
                [0x5D] = "Apps", [0x6A] = "Multiply", [0x6B] = "Add", [0x6C] = "Separator", [0x6D] = "Subtract",
                [0x6E] = "Decimal", [0x6F] = "Divide", [0x90] = "NumLock", [0x91] = "Scroll",
                [0xA0] = "LShift", [0xA1] = "RShift", [0xA2] = "LCtrl", [0xA3] = "RCtrl", [0xA4] = "LAlt", [0xA5] = "RAlt",
                [0xBA] = "Oem1", [0xBB] = "OemPlus", [0xBC] = "OemComma", [0xBD] = "OemMinus", [0xBE] = "OemPeriod",
                [0xBF] = "Oem2", [0xC0] = "Oem3", [0xDB] = "Oem4", [0xDC] = "Oem5", [0xDD] = "Oem6", [0xDE] = "Oem7",
                [0xDF] = "Oem8", [0xE2] = "Oem102",
            };
            for (int i = 0; i <= 9; i++) { n[0x30 + i] = i.ToString(CultureInfo.InvariantCulture); n[0x60 + i] = "NumPad" + i; }
            for (char c = 'A'; c <= 'Z'; c++) n[c] = c.ToString();
            for (int i = 1; i <= 24; i++) n[0x6F + i] = "F" + i;
            return n;
        }

        /// <summary>Parses the text of <see cref="ToString"/> (case-insensitive); null when empty or not a binding.</summary>
        public static Binding? TryParse(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var parts = text.Split('+');
            bool ctrl = false, alt = false, shift = false;
            foreach (var m in parts[..^1])
            {
                switch (m.Trim().ToLowerInvariant())
                {
                    case "ctrl": ctrl = true; break;
                    case "alt": alt = true; break;
                    case "shift": shift = true; break;
                    default: return null;
                }
            }
            var key = parts[^1].Trim();
            if (Codes.TryGetValue(key, out var vk)) return new Binding(vk, ctrl, alt, shift);
            // Codes without a name are written as hex ("0xA6").
            if (key.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(key.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out vk)
                && vk is > 0 and <= 0xFF)
                return new Binding(vk, ctrl, alt, shift);
            return null;
        }

        public override string ToString() =>
            (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "")
            + (Names.TryGetValue(Vk, out var name) ? name : "0x" + Vk.ToString("X2", CultureInfo.InvariantCulture));
    }

    public Dictionary<string, List<Binding>> Map { get; } = new();

    /// <summary>Matched keys are swallowed so the game does not also receive them.</summary>
    public bool SuppressAll { get; set; }

    sealed record Stored(bool SuppressAll, Dictionary<string, List<string>>? Map);

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Reads the map saved at <paramref name="path"/>; <see cref="Default"/> when the file is missing, unreadable or broken.</summary>
    public static HotkeyMap Load(string path)
    {
        try
        {
            var s = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path), Json);
            if (s?.Map is null) return Default();
            var map = new HotkeyMap { SuppressAll = s.SuppressAll };
            foreach (var (action, texts) in s.Map)
                map.Map[action] = (texts ?? new()).Select(Binding.TryParse).OfType<Binding>().ToList();
            return map;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return Default(); }
    }

    const int Add = 0x6B, Subtract = 0x6D, Multiply = 0x6A, OemPlus = 0xBB, OemMinus = 0xBD,
        Back = 0x08, Return = 0x0D, Delete = 0x2E, F9 = 0x78, F10 = 0x79;

    static Binding Ctrl(int vk) => new(vk, true, false, false);

    /// <summary>Desktop keys: Ctrl + / Ctrl − (numpad or main row) and "=" for the scan, Ctrl+F9 overlay, Ctrl+F10 disable all.</summary>
    public static HotkeyMap Default()
    {
        var m = new HotkeyMap();
        m.Map["up"] = [Ctrl(Add), Ctrl(OemPlus)];
        m.Map["down"] = [Ctrl(Subtract), Ctrl(OemMinus)];
        m.Map["same"] = [new(OemPlus, false, false, false)];
        m.Map["changed"] = [Ctrl(Multiply)];
        m.Map["undo"] = [Ctrl(Back)];
        m.Map["finish"] = [Ctrl(Return)];
        m.Map["reset"] = [Ctrl(Delete)];
        m.Map["try_keep"] = [new(Return, true, false, true)];
        m.Map["overlay"] = [Ctrl(F9)];
        m.Map["disable_all"] = [Ctrl(F10)];
        return m;
    }

    /// <summary>Scan keys for an AZERTY laptop without numpad: "=" / "+" share a key, "-" is on the 6 key, "!" (Oem8)
    /// marks changed. Overlay and disable-all are left out, so applying the preset keeps them.</summary>
    public static HotkeyMap LaptopAzerty()
    {
        var m = new HotkeyMap();
        m.Map["up"] = [Ctrl(OemPlus), new(OemPlus, true, false, true)];
        m.Map["down"] = [Ctrl(0x36)];
        m.Map["same"] = [new(OemPlus, false, false, false)];
        m.Map["changed"] = [Ctrl(0xDF)];
        m.Map["undo"] = [Ctrl(Back)];
        m.Map["finish"] = [Ctrl(Return)];
        m.Map["reset"] = [Ctrl(Delete)];
        m.Map["try_keep"] = [new(Return, true, false, true)];
        return m;
    }

    public HotkeyMap Clone()
    {
        var c = new HotkeyMap { SuppressAll = SuppressAll };
        foreach (var (action, bs) in Map) c.Map[action] = bs.ToList();
        return c;
    }

    /// <summary>The action's bindings for the editor ("Ctrl+Add / Ctrl+OemPlus"), "—" when none.</summary>
    public string Describe(string action) =>
        Map.TryGetValue(action, out var bs) && bs.Count > 0 ? string.Join(" / ", bs) : "—";

    /// <summary>Writes the map atomically; IO errors reach the caller.</summary>
    public void Save(string path) =>
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(
            new Stored(SuppressAll, Map.ToDictionary(kv => kv.Key, kv => kv.Value.Select(b => b.ToString()).ToList())), Json));
}

/// <summary>A global low-level keyboard hook (Windows) on its own thread: raises <see cref="Triggered"/> for a key of the
/// map, else <see cref="ExtraTriggered"/> with what <see cref="ExtraMatch"/> returns. Events are raised on the hook
/// thread; handlers must return quickly.</summary>
public sealed class HotkeyHook : IDisposable
{
    public enum Action { Up, Down, Same, Changed, Undo, Finish, Reset, TryKeep, ToggleOverlay, DisableAll }

    static readonly Dictionary<string, Action> Ids = new()
    {
        ["up"] = Action.Up, ["down"] = Action.Down, ["same"] = Action.Same, ["changed"] = Action.Changed,
        ["undo"] = Action.Undo, ["finish"] = Action.Finish, ["reset"] = Action.Reset, ["try_keep"] = Action.TryKeep,
        ["overlay"] = Action.ToggleOverlay, ["disable_all"] = Action.DisableAll,
    };

    readonly HotkeyMap _map;
    readonly LowLevelKeyboardProc _proc;   // kept alive: the hook calls it from native code
    readonly Thread _thread;
    uint _threadId;

    public HotkeyHook(HotkeyMap map)
    {
        _map = map.Clone();
        _proc = HookProc;
        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "HotkeyHook" };
        _thread.Start();
        ready.Wait();
    }

    /// <summary>Asked, on the hook thread, for a key the map does not bind: (vk, ctrl, alt, shift) to a name or null.</summary>
    public Func<int, bool, bool, bool, string?>? ExtraMatch { get; set; }
    public event System.Action<Action>? Triggered;
    public event System.Action<string>? ExtraTriggered;

    /// <summary>What a key-down means: the first map action bound to exactly this key and these modifiers, else
    /// the name <paramref name="extra"/> gives, else neither.</summary>
    internal static (Action? Action, string? Extra) Match(HotkeyMap map, Func<int, bool, bool, bool, string?>? extra,
        int vk, bool ctrl, bool alt, bool shift)
    {
        var pressed = new HotkeyMap.Binding(vk, ctrl, alt, shift);
        foreach (var (id, bs) in map.Map)
            if (Ids.TryGetValue(id, out var action) && bs.Contains(pressed)) return (action, null);
        return (null, extra?.Invoke(vk, ctrl, alt, shift));
    }

    void Run(ManualResetEventSlim ready)
    {
        _threadId = GetCurrentThreadId();
        PeekMessage(out _, 0, 0, 0, 0);   // creates the thread's message queue before Dispose may post to it
        var hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
        ready.Set();
        while (GetMessage(out _, 0, 0, 0) > 0) { }
        if (hook != 0) UnhookWindowsHookEx(hook);
    }

    nint HookProc(int code, nint wParam, nint lParam)
    {
        if (code < 0) return CallNextHookEx(0, code, wParam, lParam);
        int vk = Marshal.ReadInt32(lParam);
        int msg = (int)wParam;
        if (msg is not (WM_KEYDOWN or WM_SYSKEYDOWN)) return CallNextHookEx(0, code, wParam, lParam);

        var (action, extra) = Match(_map, ExtraMatch, vk, Down(VK_CONTROL), Down(VK_MENU), Down(VK_SHIFT));
        if (action is null && extra is null) return CallNextHookEx(0, code, wParam, lParam);
        if (action is { } a) Triggered?.Invoke(a);
        else ExtraTriggered?.Invoke(extra!);
        return _map.SuppressAll ? 1 : CallNextHookEx(0, code, wParam, lParam);
    }

    static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    public void Dispose()
    {
        PostThreadMessage(_threadId, WM_QUIT, 0, 0);
        _thread.Join();
    }

    const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104;
    const uint WM_QUIT = 0x12;
    const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;

    delegate nint LowLevelKeyboardProc(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    struct MSG { public nint Hwnd; public uint Message; public nint WParam, LParam; public uint Time; public int X, Y; }

    [DllImport("user32.dll", SetLastError = true)]
    static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc fn, nint hMod, uint threadId);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("user32.dll")] static extern int GetMessage(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] static extern bool PeekMessage(out MSG msg, nint hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")] static extern bool PostThreadMessage(uint threadId, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandle(string? name);
}

/// <summary>Short generated tones played through winmm (Windows); silent when <see cref="Enabled"/> is false, never throws.</summary>
public static class AudioCue
{
    public enum Cue { Tick, On, Off, Warn, Pulse, Error }
    public static bool Enabled { get; set; } = true;

    // (frequency Hz, ms) segments per cue, 0 Hz = silence.
    static readonly (int Hz, int Ms)[][] Tones =
    [
        [(1800, 18)],                      // Tick
        [(660, 45), (990, 70)],            // On: rising
        [(990, 45), (660, 70)],            // Off: falling
        [(520, 70), (0, 40), (520, 70)],   // Warn: double beep
        [(880, 35)],                       // Pulse
        [(300, 90), (180, 160)],           // Error: low
    ];

    static readonly byte[][] Wavs = Tones.Select(Wav).ToArray();

    public static void Play(Cue cue)
    {
        if (!Enabled) return;
        try
        {
            // The buffers are pinned and kept for good, so they outlive the asynchronous playback.
            PlaySound(Marshal.UnsafeAddrOfPinnedArrayElement(Wavs[(int)cue], 0), 0, SND_ASYNC | SND_NODEFAULT | SND_MEMORY);
        }
        catch { }
    }

    /// <summary>A 16-bit mono 22.05 kHz PCM WAV in a pinned array, each segment faded in and out against clicks.</summary>
    static byte[] Wav((int Hz, int Ms)[] segments)
    {
        const int rate = 22050, fade = rate / 200;
        var samples = new List<short>();
        foreach (var (hz, ms) in segments)
        {
            int n = rate * ms / 1000;
            for (int i = 0; i < n; i++)
            {
                double env = Math.Min(1, Math.Min(i, n - 1 - i) / (double)fade);
                samples.Add(hz == 0 ? (short)0 : (short)(8000 * env * Math.Sin(2 * Math.PI * hz * i / rate)));
            }
        }
        int data = samples.Count * 2;
        var wav = GC.AllocateArray<byte>(44 + data, pinned: true);
        using var w = new BinaryWriter(new MemoryStream(wav));
        w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(data);
        foreach (var s in samples) w.Write(s);
        return wav;
    }

    const uint SND_ASYNC = 0x1, SND_NODEFAULT = 0x2, SND_MEMORY = 0x4;

    [DllImport("winmm.dll")] static extern bool PlaySound(nint sound, nint hmod, uint flags);
}
