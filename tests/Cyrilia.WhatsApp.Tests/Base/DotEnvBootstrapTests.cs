/*
 * Tests loading a .env file into process environment variables. Only keys with the CYRILIA_ prefix
 * are accepted, values already set in the process win over the file, and a bad file throws before
 * anything is imported. Each test writes a uniquely named temp file and uses unique variable
 * names, so runs do not see each other's values.
 */
using Cyrilia.WhatsApp.Configuration;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Base;

public class DotEnvBootstrapTests
{
    private static string WriteEnv(string text)
    {
        var path = Path.Combine(Path.GetTempPath(), "cyrilia-" + Guid.NewGuid().ToString("N") + ".env");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void Imports_new_cyrilia_keys_and_keeps_existing_values()
    {
        var fresh = "CYRILIA_TEST_" + Guid.NewGuid().ToString("N");
        var kept = "CYRILIA_TEST_" + Guid.NewGuid().ToString("N");
        Environment.SetEnvironmentVariable(kept, "process");
        var path = WriteEnv($"{fresh}=from-file\n{kept}=from-file\n");

        var result = DotEnvBootstrap.LoadFile(path, required: true);

        Assert.True(result.Loaded);
        // The new key counts as imported, and the key already set in the process counts as
        // skipped.
        Assert.Equal(1, result.ImportedCount);
        Assert.Equal(1, result.SkippedCount);
        Assert.Equal("from-file", Environment.GetEnvironmentVariable(fresh));
        Assert.Equal("process", Environment.GetEnvironmentVariable(kept));
    }

    [Theory]
    [InlineData("OTHER_KEY=1\n")]
    [InlineData("CYRILIA_DATA_ROOT=/tmp\n")]
    [InlineData("CYRILIA_X=1\ncyrilia_x=2\n")]
    public void Rejects_foreign_bootstrap_and_duplicate_keys_without_importing(string text)
    {
        var path = WriteEnv(text);
        Assert.Throws<DotEnvConfigurationException>(() => DotEnvBootstrap.LoadFile(path));
        // CYRILIA_X must still be unset, so the first line was not imported before the duplicate
        // was found.
        Assert.Null(Environment.GetEnvironmentVariable("CYRILIA_X"));
    }

    [Fact]
    public void Missing_file_fails_only_when_required()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".env");
        // Without required, a missing file reports Loaded as false. With required, it throws.
        Assert.False(DotEnvBootstrap.LoadFile(path).Loaded);
        Assert.Throws<DotEnvConfigurationException>(() => DotEnvBootstrap.LoadFile(path, required: true));
    }
}
