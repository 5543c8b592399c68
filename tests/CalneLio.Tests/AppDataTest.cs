using Xunit;

// Tests share process-wide environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalneLio.Tests;

/// <summary>
/// Points ApplicationData (XDG_CONFIG_HOME on Linux) and the temp folder at a fresh folder for
/// each test, so the app's files never touch the real profile.
/// </summary>
public abstract class AppDataTest : IDisposable
{
    readonly string? _tmpDir = Environment.GetEnvironmentVariable("TMPDIR");
    protected readonly string Root = Directory.CreateTempSubdirectory("taldadex-tests-").FullName;

    protected AppDataTest()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        Environment.SetEnvironmentVariable("TMPDIR", Root);
        Directory.CreateDirectory(SettingsStore.AppDataDir);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TMPDIR", _tmpDir);
        Directory.Delete(Root, recursive: true);
    }
}
