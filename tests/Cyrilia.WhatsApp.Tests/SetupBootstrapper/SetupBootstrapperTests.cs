/*
 * Checks the setup bootstrapper's decisions before it launches the installer: which MSI beside it
 * to run, which install root to use, and the msiexec arguments. The arguments depend on whether
 * the product state calls for a repair. Each test works in its own temporary folder, which is
 * deleted on dispose.
 */
using Cyrilia.WhatsApp.SetupBootstrapper;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.SetupBootstrapper;

public sealed class SetupBootstrapperTests : IDisposable
{
    /// <summary>
    /// A new instance runs for each test case, so every case starts from an empty folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("cyrilia-setup-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public void Exactly_one_msi_beside_the_installer_is_accepted(int count)
    {
        // A non-product MSI is always present, so FindMsi must skip it. Zero or two product MSIs
        // throw.
        File.WriteAllText(Path.Combine(_root, "other.msi"), "");
        for (var i = 0; i < count; i++) File.WriteAllText(Path.Combine(_root, $"EvreVex.Cyrilia.WhatsApp.{i}.msi"), "");

        if (count == 1) Assert.Equal(Path.Combine(_root, "EvreVex.Cyrilia.WhatsApp.0.msi"), Program.FindMsi(_root));
        else Assert.Throws<InvalidOperationException>(() => Program.FindMsi(_root));
    }

    [Theory]
    [InlineData(null, "CyriliaWhatsApp")]
    [InlineData("Cyrilia WhatsApp", "Cyrilia WhatsApp")]
    [InlineData("CyriliaWhatsApp", "CyriliaWhatsApp")]
    public void Install_root_follows_the_existing_current_folder(string? installed, string expected)
    {
        // With no existing install, the root falls back to the CyriliaWhatsApp folder name.
        if (installed is not null) Directory.CreateDirectory(Path.Combine(_root, "EvreVex", installed, "current"));

        Assert.Equal(Path.Combine(_root, "EvreVex", expected), Program.ChooseInstallRoot(_root));
    }

    [Theory]
    [InlineData(5, true)]
    [InlineData(2, false)]
    [InlineData(-1, false)]
    public void Reinstall_adds_repair_of_all_features(int state, bool repair)
    {
        // State 5 adds the full-reinstall properties, states 2 and -1 add none, and state 0
        // throws.
        var arguments = MsiInstallation.CreateArguments("a.msi", "root", MsiInstallation.ShouldRepair(state));

        Assert.StartsWith("/i \"a.msi\" /passive /norestart", arguments);
        Assert.Equal(repair, arguments.EndsWith(" REINSTALL=ALL REINSTALLMODE=amus"));
    }

    [Fact]
    public void Unknown_product_state_aborts()
        => Assert.Throws<InvalidOperationException>(() => MsiInstallation.ShouldRepair(0));
}
