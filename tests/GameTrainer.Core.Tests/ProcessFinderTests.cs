/*
 * Checks ProcessFinder.Find against the test's own process, with and without ".exe", and checks
 * how MatchAntiCheats names anti-cheat software from lists of module and process names.
 */
using System.Diagnostics;
using GameTrainer.Core;

namespace GameTrainer.Core.Tests;

public class ProcessFinderTests
{
    [Fact]
    public void FindsOwnProcessByNameWithOrWithoutExe()
    {
        using var self = Process.GetCurrentProcess();
        foreach (var name in new[] { self.ProcessName, self.ProcessName + ".exe" })
        {
            var found = ProcessFinder.Find(name);
            // Find returns live Process objects, and each one is disposed even when the assertion
            // fails.
            try { Assert.Contains(found, p => p.Id == self.Id); }
            finally { foreach (var p in found) p.Dispose(); }
        }
    }

    /// <summary>
    /// The names found are joined with commas, so the case with no match expects an empty string.
    /// </summary>
    [Theory]
    [InlineData("game.exe,BEClient_x64.dll,kernel32.dll", "BattlEye")]
    [InlineData("game.exe,EasyAntiCheat_EOS", "EasyAntiCheat")]
    [InlineData("game.exe,vgc,PnkBstrA", "Riot Vanguard,PunkBuster")]
    [InlineData("game.exe,kernel32.dll,steam", "")]
    public void AntiCheatsAreNamedFromModulesAndProcesses(string names, string expected)
        => Assert.Equal(expected, string.Join(",", ProcessFinder.MatchAntiCheats(names.Split(','))));
}
