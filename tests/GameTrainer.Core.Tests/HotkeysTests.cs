/*
 * Tests the hotkey map and key matching: saving and loading with fallback to the defaults, the
 * default and AZERTY presets, and binding text parsed in both directions over every key and
 * modifier combination. It also checks how HotkeyHook.Match resolves a key against the map before
 * falling back to a caller's extra matcher. A Binding is built as (virtual key, ctrl, alt, shift).
 */
using GameTrainer.Core;
using Binding = GameTrainer.Core.HotkeyMap.Binding;

namespace GameTrainer.Core.Tests;

public class HotkeysTests
{
    /// <summary>
    /// The actions every loaded map is checked against.
    /// </summary>
    static readonly string[] Actions = ["up", "down", "same", "changed", "undo", "finish", "reset", "try_keep", "overlay", "disable_all"];

    /// <summary>
    /// Each call returns a path in a fresh folder, which the tests delete in finally.
    /// </summary>
    static string TempFile() => Path.Combine(Path.GetTempPath(), "solotweak-hk-" + Guid.NewGuid().ToString("N"), "hotkeys.json");

    [Fact]
    public void SavedMapLoadsWithEveryBinding()
    {
        var path = TempFile();
        try
        {
            var map = HotkeyMap.Default();
            // An action may hold several bindings. "up" gets three here, one of them with all
            // modifiers held.
            map.Map["up"] = [new(0xBB, true, true, true), new(0xE2, false, false, false), new(0xA7, false, true, false)];
            // An empty list is saved as well, and describes as "—".
            map.Map["reset"] = [];
            map.SuppressAll = true;
            map.Save(path);

            var back = HotkeyMap.Load(path);
            Assert.True(back.SuppressAll);
            foreach (var a in Actions)
                Assert.Equal(map.Map[a], back.Map[a]);
            Assert.Equal("—", back.Describe("reset"));
        }
        finally { Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"SuppressAll\": true, \"Map\": ")]
    [InlineData("[1, 2]")]
    [InlineData("null")]
    public void MissingOrBrokenFileLoadsDefault(string? content)
    {
        var path = TempFile();
        try
        {
            if (content is not null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, content);
            }
            var map = HotkeyMap.Load(path);
            Assert.False(map.SuppressAll);
            foreach (var a in Actions)
                Assert.Equal(HotkeyMap.Default().Describe(a), map.Describe(a));
        }
        finally { if (Directory.Exists(Path.GetDirectoryName(path))) Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }

    [Fact]
    public void DefaultUsesTheKeysTheTourNames()
    {
        var map = HotkeyMap.Default();
        // Several bindings are joined with " / ".
        Assert.Equal("Ctrl+Add / Ctrl+OemPlus", map.Describe("up"));
        Assert.Equal("Ctrl+Subtract / Ctrl+OemMinus", map.Describe("down"));
        Assert.Equal("OemPlus", map.Describe("same"));
        Assert.Equal("Ctrl+F9", map.Describe("overlay"));
        Assert.Equal("Ctrl+F10", map.Describe("disable_all"));
        // The AZERTY preset leaves overlay and disable-all to the user's current keys.
        Assert.False(HotkeyMap.LaptopAzerty().Map.ContainsKey("overlay"));
    }

    [Fact]
    public void EveryKeyAndModifierSetRoundTripsThroughText()
    {
        // Covers virtual keys 1 to 255 with all eight modifier sets. Bit 1 is ctrl, bit 2 is alt
        // and bit 4 is shift.
        for (int vk = 1; vk <= 0xFF; vk++)
            for (int m = 0; m < 8; m++)
            {
                var b = new Binding(vk, (m & 1) != 0, (m & 2) != 0, (m & 4) != 0);
                Assert.Equal(b, Binding.TryParse(b.ToString()));
            }
    }

    [Theory]
    [InlineData("F6", 0x75, false, false, false)]
    [InlineData("Ctrl+Alt+Shift+F24", 0x87, true, true, true)]
    [InlineData("ctrl + shift + a", 0x41, true, false, true)]
    [InlineData("Alt+7", 0x37, false, true, false)]
    [InlineData("NumPad3", 0x63, false, false, false)]
    [InlineData("Shift+Oem102", 0xE2, false, false, true)]
    [InlineData("0xA6", 0xA6, false, false, false)]
    public void TextParsesToKeyAndModifiers(string text, int vk, bool ctrl, bool alt, bool shift)
    {
        Assert.Equal(new Binding(vk, ctrl, alt, shift), Binding.TryParse(text));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("Ctrl+")]
    [InlineData("Win+F5")]
    [InlineData("F25")]
    [InlineData("0x100")]
    public void InvalidTextGivesNoBinding(string? text) => Assert.Null(Binding.TryParse(text));

    [Fact]
    public void KeyMatchesOnlyWithItsModifiersElseGoesToExtraMatch()
    {
        var map = HotkeyMap.Default();
        var asked = new List<string>();
        // The extra matcher logs every query and claims only F6 (0x75) with no modifiers.
        Func<int, bool, bool, bool, string?> extra = (vk, c, a, s) =>
        {
            asked.Add($"{vk}|{c}|{a}|{s}");
            return vk == 0x75 && !c && !a && !s ? "cheat:Gold" : null;
        };

        // Map hits: Ctrl+Add (0x6B) is Up, plain OemPlus (0xBB) is Same, Ctrl+Shift+Enter (0x0D)
        // is TryKeep, Ctrl+F9 (0x78) toggles the overlay and Ctrl+F10 (0x79) disables all. None of
        // them reaches the extra matcher.
        Assert.Equal((HotkeyHook.Action.Up, null), HotkeyHook.Match(map, extra, 0x6B, true, false, false));
        Assert.Equal((HotkeyHook.Action.Same, null), HotkeyHook.Match(map, extra, 0xBB, false, false, false));
        Assert.Equal((HotkeyHook.Action.TryKeep, null), HotkeyHook.Match(map, extra, 0x0D, true, false, true));
        Assert.Equal((HotkeyHook.Action.ToggleOverlay, null), HotkeyHook.Match(map, extra, 0x78, true, false, false));
        Assert.Equal((HotkeyHook.Action.DisableAll, null), HotkeyHook.Match(map, extra, 0x79, true, false, false));
        Assert.Empty(asked);

        // An added Alt, or a missing Ctrl, stops the map from matching, so the query passes to the
        // extra matcher. The log shows the keys in decimal: 107 is 0x6B, 120 is 0x78 and 117 is
        // 0x75.
        Assert.Equal((null, null), HotkeyHook.Match(map, extra, 0x6B, true, true, false));
        Assert.Equal((null, null), HotkeyHook.Match(map, extra, 0x78, false, false, false));
        Assert.Equal((null, "cheat:Gold"), HotkeyHook.Match(map, extra, 0x75, false, false, false));
        Assert.Equal(["107|True|True|False", "120|False|False|False", "117|False|False|False"], asked);
        // Without an extra matcher, an unmapped key matches nothing.
        Assert.Equal((null, null), HotkeyHook.Match(map, null, 0x75, false, false, false));
    }
}
