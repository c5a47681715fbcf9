using GameTrainer.Core;

namespace GameTrainer.Core.Tests;

public class PointerChainTests
{
    [Fact]
    public void TwoLevelChainFromModuleResolves()
    {
        var mem = new FakeMemory();
        var game = mem.AddModule("game.exe", 0x400000, 0x1000);
        var heap = mem.AddRegion(0x10000000, 0x1000);
        mem.SetPointer(game + 0x10, heap);
        mem.SetPointer(heap + 0x20, heap + 0x100);
        var chain = new PointerChain { Module = "GAME.EXE", BaseOffset = 0x10, Offsets = { 0x20, 0x8 } };
        Assert.Equal(heap + 0x108, chain.Resolve(mem));
        mem.SetPointer(heap + 0x20, 0);
        Assert.Null(chain.Resolve(mem));
    }
}
