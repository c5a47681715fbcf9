namespace GameTrainer.Core.Tests;

/// <summary>Points <c>SOLOTWEAK_HOME</c> at a fresh temporary folder for the test's lifetime.</summary>
internal sealed class TempHome : IDisposable
{
    readonly string? _previous = Environment.GetEnvironmentVariable("SOLOTWEAK_HOME");
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "solotweak-test-" + Guid.NewGuid().ToString("N"));

    public TempHome()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("SOLOTWEAK_HOME", Dir);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SOLOTWEAK_HOME", _previous);
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>Tests that change process-wide settings (environment variables, the language) run one at a time.</summary>
[CollectionDefinition("Process state", DisableParallelization = true)]
public sealed class ProcessStateCollection { }
