namespace GameTrainer.Core;

public sealed class HotkeyMap
{
    public sealed record Binding(int Vk, bool Ctrl, bool Alt, bool Shift)
    {
        public static Binding? TryParse(string? text) => throw new NotImplementedException();
        public override string ToString() => throw new NotImplementedException();
    }

    public Dictionary<string, List<Binding>> Map { get; } = new();
    public bool SuppressAll { get; set; }
    public static HotkeyMap Load(string path) => throw new NotImplementedException();
    public static HotkeyMap Default() => throw new NotImplementedException();
    public static HotkeyMap LaptopAzerty() => throw new NotImplementedException();
    public HotkeyMap Clone() => throw new NotImplementedException();
    public string Describe(string action) => throw new NotImplementedException();
    public void Save(string path) => throw new NotImplementedException();
}

public sealed class HotkeyHook : IDisposable
{
    public enum Action { Up, Down, Same, Changed, Undo, Finish, Reset, TryKeep, ToggleOverlay, DisableAll }

    public HotkeyHook(HotkeyMap map) => throw new NotImplementedException();
    public Func<int, bool, bool, bool, string?>? ExtraMatch { get; set; }
    public event System.Action<Action>? Triggered;
    public event System.Action<string>? ExtraTriggered;
    public void Dispose() => throw new NotImplementedException();
}

public static class AudioCue
{
    public enum Cue { Tick, On, Off, Warn, Pulse, Error }
    public static bool Enabled { get; set; } = true;
    public static void Play(Cue cue) => throw new NotImplementedException();
}
