using GameTrainer.Core;

namespace GameTrainer.Core.Tests;

[Collection("Process state")]
public sealed class CatalogTests
{
    sealed class Env(bool optIn = true, bool antiCheat = false, bool telemetry = true) : ICatalogEnvironment
    {
        public bool CatalogOptIn => optIn;
        public bool TelemetryConsent => telemetry;
        public bool AntiCheatActive => antiCheat;
    }

    static GameConfig Profile() => new()
    {
        Title = "Hero Quest",
        Game = "Hero Quest",
        ProcessName = @"C:\Users\bob\Games\hero.exe",
        Target = new GameTarget { ExeName = "hero.exe", FileVersion = "1.2", FileSize = 1000, Sha256 = "ab12", StoreGameId = "123" },
        Cheats =
        {
            new CheatSpec
            {
                Name = "Health", Write = new WriteSpec { Operation = "freeze", Value = 100 }, Hotkey = "F1", Address = 0x1234,
                Pointers = { new PointerChain { Module = "hero.exe", BaseOffset = 0x10, Offsets = { 0x8 } } },
            },
            new CheatSpec { Name = "Gold", Address = 0x5678 },
        },
        Launches = { "42:638000000000000000" },
    };

    static SharedTrainer Sign(InstallIdentity identity) => identity.SignTrainer(ShareEligibility.Evaluate(Profile(), false).Preview!, DateTimeOffset.UtcNow);

    static CatalogClient Client(StandInServer server, ICatalogEnvironment? env = null) => new(env ?? new Env(), server.Url + "/catalog");

    [Fact]
    public async Task Shared_profile_is_found_fetched_previewed_and_imported_for_its_game()
    {
        using var home = new TempHome();
        await using var server = await StandInServer.StartAsync();
        using var client = Client(server);
        Assert.True(InstallIdentity.TryLoadOrCreate(home.Dir, out var identity));
        using var _ = identity;
        var published = await client.PublishAsync(Sign(identity));
        Assert.True(published.IsOk, published.Reason);

        var live = Profile().Target!;
        var lookup = await client.LookupAsync(live, "123", CatalogTrigger.Manual, default);
        var best = CommunityLookupSummary.From(lookup.Value).Best;
        Assert.Equal(published.Value, best?.Id);
        Assert.True(best!.ExactBuild);
        var other = new GameTarget { ExeName = "other.exe" };
        Assert.Equal("wrong_game", (await client.GetForGameAsync(best.Id, other, null, default)).Reason);

        var fetched = await client.GetForGameAsync(best.Id, live, "123", default);
        var decision = CommunityImport.Decide(live, "123", fetched.Value!, antiCheatActive: false);
        Assert.Equal(CommunityImportVerdict.AddressCurrent, decision.Verdict);
        Assert.Equal(CommunityImportVerdict.WrongGame, CommunityImport.Decide(other, null, fetched.Value!, false).Verdict);

        var mem = new FakeMemory();
        mem.AddModule("hero.exe", 0x400000, 0x100);
        mem.AddRegion(0x900000, 0x100);
        mem.SetPointer(0x400010, 0x900000);
        mem.Set(0x900008, ScanValueType.Int32, 42);
        var store = new ConfigStore();
        var trainer = decision.Trainer!;
        var preview = CommunityPreview.MarkExisting(CommunityPreview.Resolve(mem, trainer, false), store.ImportDestination(decision, trainer));
        Assert.Equal(42.0, Assert.Single(preview.Cheats).Value);
        var result = store.ImportPreviewed(decision, trainer, preview);

        Assert.Equal(["Health"], result.Added);
        var saved = Assert.Single(store.ListAll()).Config;
        Assert.Equal(published.Value, saved.CatalogId);
        Assert.Equal("hero.exe", saved.ProcessName);
        Assert.Null(saved.Cheats[0].Address);
        // Importing the same entry again finds it already there: nothing left to pick.
        var again = CommunityPreview.MarkExisting(CommunityPreview.Resolve(mem, trainer, false), store.ImportDestination(decision, trainer));
        Assert.Equal(CommunityPreviewIssue.Existing, again.Cheats[0].Issue);
        Assert.Equal(0, again.SelectableCount);
    }

    [Fact]
    public async Task Server_refuses_tampered_signatures_and_every_reward_claim()
    {
        using var home = new TempHome();
        await using var server = await StandInServer.StartAsync();
        using var client = Client(server);
        Assert.True(InstallIdentity.TryLoadOrCreate(home.Dir, out var identity));
        using var _ = identity;
        var signed = Sign(identity);
        var tampered = new SharedTrainer { Payload = signed.Payload.Replace("freeze", "set"), PublicKey = signed.PublicKey, Signature = signed.Signature };

        var refused = await client.PublishAsync(tampered);
        Assert.Equal((CatalogStatus.ValidationFailed, "bad_signature"), (refused.Status, refused.Reason));
        var claim = await client.ClaimRewardAsync(identity.SignClaim(DateTimeOffset.UtcNow));
        Assert.False(claim.IsOk);
        Assert.Equal("reward_unavailable", claim.Reason);
    }

    [Fact]
    public async Task Votes_count_once_per_install_never_the_publishers_own()
    {
        using var home = new TempHome();
        await using var server = await StandInServer.StartAsync();
        using var client = Client(server);
        Assert.True(InstallIdentity.TryLoadOrCreate(Path.Combine(home.Dir, "a"), out var publisher));
        Assert.True(InstallIdentity.TryLoadOrCreate(Path.Combine(home.Dir, "b"), out var voter));
        using var _ = publisher;
        using var __ = voter;
        var id = (await client.PublishAsync(Sign(publisher))).Value!;
        CatalogOutcomeReport Vote(bool works) => new(true, works, "1m_5m", true);

        Assert.True((await client.SendActionAsync(voter.SignOutcome(id, Vote(false), DateTimeOffset.UtcNow), CatalogTrigger.Vote)).IsOk);
        Assert.True((await client.SendActionAsync(voter.SignOutcome(id, Vote(true), DateTimeOffset.UtcNow), CatalogTrigger.Vote)).IsOk);
        var own = await client.SendActionAsync(publisher.SignOutcome(id, Vote(true), DateTimeOffset.UtcNow), CatalogTrigger.Vote);
        Assert.Equal("own_trainer", own.Reason);

        var listing = Assert.Single((await client.LookupAsync(Profile().Target, null, CatalogTrigger.Manual, default)).Value!);
        Assert.Equal((1, 0), (listing.Works, listing.Broken));
    }

    [Theory]
    [InlineData(false, false, true, CatalogTrigger.Manual, CatalogStatus.NotConfigured, "opt_in_required")]
    [InlineData(true, true, true, CatalogTrigger.Manual, CatalogStatus.ValidationFailed, "anti_cheat")]
    [InlineData(true, false, false, CatalogTrigger.Background, CatalogStatus.NotConfigured, "consent_missing")]
    public async Task Refused_gates_send_nothing(bool optIn, bool antiCheat, bool telemetry, CatalogTrigger trigger, CatalogStatus status, string reason)
    {
        using var home = new TempHome();
        await using var server = await StandInServer.StartAsync();
        using var gated = Client(server, new Env(optIn, antiCheat, telemetry));
        using var open = Client(server);
        Assert.True(InstallIdentity.TryLoadOrCreate(home.Dir, out var identity));
        using var _ = identity;
        var id = (await open.PublishAsync(Sign(identity))).Value!;

        var lookup = await gated.LookupAsync(Profile().Target, null, trigger, default);
        var action = await gated.SendActionAsync(identity.SignOutcome(id, new(true, true, "1m_5m", true), DateTimeOffset.UtcNow), trigger);
        Assert.Equal((status, reason), (lookup.Status, lookup.Reason));
        Assert.Equal((status, reason), (action.Status, action.Reason));
        if (trigger == CatalogTrigger.Manual)
        {
            var publish = await gated.PublishAsync(Sign(identity));
            Assert.Equal((status, reason), (publish.Status, publish.Reason));
        }
        Assert.Single((await open.LookupAsync(Profile().Target, null, CatalogTrigger.Manual, default)).Value!);
        Assert.False(File.Exists(Path.Combine(server.DataDir, "catalog", "outcomes.log")));
    }

    [Fact]
    public async Task Failures_come_back_as_results()
    {
        Assert.Throws<ArgumentException>(() => new CatalogClient(new Env(), "http://catalog.example/api"));
        await using var server = await StandInServer.StartAsync();
        using var client = Client(server);
        var missing = await client.GetForGameAsync("0123456789abcdefghjkmnpqrs", Profile().Target, null, default);
        Assert.Equal(CatalogStatus.NotFound, missing.Status);
        using var down = new CatalogClient(new Env(), "http://127.0.0.1:1/catalog");
        var unreachable = await down.LookupAsync(Profile().Target, null, CatalogTrigger.Auto, default);
        Assert.Equal((CatalogStatus.NotFound, "unreachable"), (unreachable.Status, unreachable.Reason));
    }

    [Theory]
    [InlineData("http://127.0.0.1:5080/catalog", true, "http://127.0.0.1:5080/catalog")]
    [InlineData(null, false, CatalogEndpoint.Default)]
    [InlineData(" ", true, null)]
    public void Endpoint_override_wins_and_default_needs_the_default_home(string? env, bool customHome, string? expected)
        => Assert.Equal(expected, CatalogEndpoint.Resolve(env, customHome));

    [Theory]
    [InlineData("anti_cheat")]
    [InlineData("no_target")]
    [InlineData("no_pointer_chain")]
    [InlineData("no_launch")]
    public void Share_is_refused_without_what_it_needs(string reason)
    {
        var cfg = Profile();
        if (reason == "no_target") cfg.Target = null;
        if (reason == "no_pointer_chain") cfg.Cheats[0].Pointers[0].Module = null;
        if (reason == "no_launch") cfg.Launches.Clear();
        var result = ShareEligibility.Evaluate(cfg, antiCheatActive: reason == "anti_cheat");
        Assert.False(result.CanShare);
        Assert.Equal(reason, result.Reason);
    }

    [Fact]
    public void Share_preview_keeps_no_paths_or_machine_data_and_only_it_can_be_signed()
    {
        var cfg = Profile();
        cfg.CatalogId = "0123456789abcdefghjkmnpqrs";
        cfg.Title = @"C:\Users\bob\Hero Quest";
        var result = ShareEligibility.Evaluate(cfg, false);

        Assert.True(result.CanShare);
        var p = result.Preview!;
        Assert.Equal(("Hero Quest", "hero.exe"), (p.Title, p.ProcessName));
        Assert.Equal(["Health"], p.Cheats.Select(c => c.Name));
        Assert.Null(p.CatalogId);
        Assert.Null(p.Cheats[0].Address);
        Assert.Equal("", p.Cheats[0].Hotkey);
        Assert.Empty(p.Launches);
        Assert.DoesNotContain("bob", result.PreviewJson);
        Assert.DoesNotContain("42:", result.PreviewJson);
        using var home = new TempHome();
        Assert.True(InstallIdentity.TryLoadOrCreate(null, out var identity));
        using var _ = identity;
        Assert.Throws<FormatException>(() => identity.SignTrainer(cfg, DateTimeOffset.UtcNow));
    }

    [Fact]
    public void Launch_proof_is_kept_once_and_only_when_plausible()
    {
        var cfg = Profile();
        cfg.Launches.Clear();
        Assert.False(ShareEligibility.IsLaunchPlausible(cfg, _ => false));
        Assert.True(ShareEligibility.IsLaunchPlausible(cfg, n => n == "Health"));
        var key = ShareEligibility.LaunchKey(7, new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        Assert.False(ShareEligibility.RecordLaunch(cfg, key, false));
        Assert.True(ShareEligibility.RecordLaunch(cfg, key, true));
        Assert.False(ShareEligibility.RecordLaunch(cfg, key, true));
        Assert.Single(cfg.Launches);
    }

    [Fact]
    public void Preview_marks_unresolved_and_anti_cheat_blocked_tweaks_unselectable()
    {
        var trainer = Profile();
        var mem = new FakeMemory();
        var result = CommunityPreview.Resolve(mem, trainer, false);
        Assert.Equal([CommunityPreviewIssue.Unresolved, CommunityPreviewIssue.Unresolved], result.Cheats.Select(c => c.Issue));
        var blocked = CommunityPreview.Resolve(mem, trainer, true);
        Assert.True(blocked.IsBlocked);
        Assert.All(blocked.Cheats, c => Assert.Equal(CommunityPreviewIssue.Blocked, c.Issue));
        Assert.Equal(0, blocked.SelectableCount);
    }

    [Fact]
    public void Vote_entry_is_the_import_provenance_unless_this_install_published_it()
    {
        var cfg = Profile();
        cfg.CatalogId = "0123456789abcdefghjkmnpqrs";
        Assert.Equal(cfg.CatalogId, CommunityProvenance.VoteEntry(cfg, new()));
        var published = new List<string>();
        Assert.True(CommunityProvenance.RememberPublished(published, cfg.CatalogId));
        Assert.False(CommunityProvenance.RememberPublished(published, cfg.CatalogId));
        Assert.Null(CommunityProvenance.VoteEntry(cfg, published));
        Assert.Null(CommunityProvenance.VoteEntry(Profile(), new()));
    }
}
