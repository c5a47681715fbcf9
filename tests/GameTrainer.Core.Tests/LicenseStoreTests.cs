namespace GameTrainer.Core.Tests;

[Collection("Process state")]
public class LicenseStoreTests
{
    static async Task WithStandInLicenseServer(Func<TempHome, Task> test)
    {
        var previous = Environment.GetEnvironmentVariable("JALRITIA_LICENSE_ENDPOINT");
        // The using declarations dispose in reverse order, home before server. The finally block
        // restores the variable before either is disposed.
        await using var server = await StandInServer.StartAsync();
        using var home = new TempHome();
        Environment.SetEnvironmentVariable("JALRITIA_LICENSE_ENDPOINT", server.Url + "/license");
        try { await test(home); }
        finally { Environment.SetEnvironmentVariable("JALRITIA_LICENSE_ENDPOINT", previous); }
    }

    static void AssertFree(LicenseStore store)
    {
        Assert.False(store.IsPro);
        Assert.Null(store.Status.Payload);
        // Every ProFeature has to be denied.
        Assert.All(Enum.GetValues<ProFeature>(), f => Assert.False(store.HasAccess(f)));
    }

    [Fact]
    public Task ActivationRefusedByServerStaysFree() => WithStandInLicenseServer(async _ =>
    {
        var store = new LicenseStore(AppPaths.License);
        int changed = 0;
        store.Changed += () => changed++;
        // A refused activation raises no Changed event and writes no license file.
        Assert.False(await store.ActivateAsync("SOLO-PRO-0000-0000"));
        AssertFree(store);
        Assert.Equal(0, changed);
        Assert.False(File.Exists(AppPaths.License));
    });

    [Fact]
    public Task HandEditedLicenseFileClaimingProStaysFree() => WithStandInLicenseServer(async _ =>
    {
        // The file's own isPro and valid fields do not grant Pro, even after the startup check has
        // finished.
        File.WriteAllText(AppPaths.License,
            """{"key":"SOLO-PRO-0000-0000","tier":"pro","isPro":true,"valid":true,"updatesUntilUtc":"2099-01-01T00:00:00Z"}""");
        var store = new LicenseStore(AppPaths.License);
        await store.StartupCheck;
        AssertFree(store);
    });

    [Fact]
    public async Task CustomHomeWithoutOverrideHasNoLicenseServer()
    {
        var previous = Environment.GetEnvironmentVariable("JALRITIA_LICENSE_ENDPOINT");
        // With the variable cleared and a custom home in place, activation fails and the store
        // stays free.
        Environment.SetEnvironmentVariable("JALRITIA_LICENSE_ENDPOINT", null);
        try
        {
            using var home = new TempHome();
            var store = new LicenseStore(AppPaths.License);
            Assert.False(await store.ActivateAsync("SOLO-PRO-0000-0000"));
            AssertFree(store);
        }
        finally { Environment.SetEnvironmentVariable("JALRITIA_LICENSE_ENDPOINT", previous); }
    }
}
