/*
 * Checks MigrationOptions.Parse: the command and --name keys are matched case-insensitively,
 * values are trimmed, the report path is made absolute, and bad usage throws
 * MigrationUsageException.
 */
using Cyrilia.WhatsApp.Migration;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Migration;

public class MigrationOptionsTests
{
    [Fact]
    public void Command_and_pairs_are_read_case_insensitively()
    {
        var options = MigrationOptions.Parse(["APPLY", "--Legacy", " Server=a;Database=old ", "--product", "Server=a;Database=new", "--report", "plan.json", "--country-code", " +966 "]);

        Assert.Equal(new MigrationOptions("apply", "Server=a;Database=old", "Server=a;Database=new", Path.GetFullPath("plan.json"), "+966"), options);
    }

    [Theory]
    [InlineData]
    [InlineData("help")]
    [InlineData("sync")]
    [InlineData("plan", "legacy", "Server=a;Database=old")]
    [InlineData("plan", "--legacy")]
    [InlineData("plan", "--legacy", "Server=a;Database=Cyrilia", "--product", "Server=A ;Database=cyrilia;User ID=other")]
    public void Bad_usage_and_one_database_on_both_sides_are_refused(params string[] args)
        => Assert.Throws<MigrationUsageException>(() => MigrationOptions.Parse(args));
}
