/*
 * Checks how the licence code reports and handles an installed licence, using a private temporary
 * folder as the application data folder. The tests touch only the file system and LicenseManager's
 * static members, never a real licence. One forged licence document serves both bad cases: it is
 * refused on install, and it reads as invalid when copied straight into the installed location.
 */
using System;
using System.IO;
using System.Text.Json;
using BK3UpsEditor;
using Xunit;

namespace BK3UpsEditor.Tests;

// No private key exists here: every licence these tests make fails verification.
public sealed class LicenceTests
{
    /// <summary>
    /// Static field initializers run before the static constructor body, so the folder already
    /// exists when the environment variable is pointed at it.
    /// </summary>
    private static readonly string ConfigFolder = Directory.CreateTempSubdirectory("ups-licence").FullName;

    /// <summary>
    /// The tests check this exact path to tell whether a licence counts as installed.
    /// </summary>
    private static readonly string InstalledLicence =
        Path.Combine(ConfigFolder, "QuaviVia", "BK3UpsEditor", "QuaviVia_BK3_UPS_Editor.nslic");

    static LicenceTests()
    {
        // The application data folder must point here before LicenseManager is first touched.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigFolder);
    }

    /// <summary>
    /// The payload is complete, but the 384 signature bytes were never made by signing, so
    /// verification must reject it.
    /// </summary>
    private static string ForgedLicenceJson() => JsonSerializer.Serialize(new LicenceDocument
    {
        Payload = new LicencePayload
        {
            FormatVersion = 2,
            Product = "QuaviVia BK-3 UPS Editor",
            LicenceId = "TEST-1",
            CustomerName = "Test User",
            Email = "test@example.com",
            Edition = "PRO",
            IssuedUtc = "2026-01-01T00:00:00Z"
        },
        Signature = Convert.ToBase64String(new byte[384])
    }, JsonSettings.Canonical);

    [Fact]
    public void Without_a_licence_the_editor_is_free()
    {
        Assert.False(new LicensingService().IsLicensed());
        Assert.Equal("FREE Edition", LicenseManager.EditionName);
        Assert.Equal("No licence installed", LicenseManager.LicenceStatus);
    }

    [Fact]
    public void Installing_a_licence_whose_signature_fails_installs_nothing()
    {
        string source = Path.Combine(ConfigFolder, "forged.nslic");
        File.WriteAllText(source, ForgedLicenceJson());

        // InstallLicence verifies the file before copying it, so a false result must come with no
        // file at the installed path.
        bool installed = LicenseManager.InstallLicence(source, out string message);

        Assert.False(installed);
        Assert.StartsWith("This is not a genuine", message);
        Assert.False(File.Exists(InstalledLicence));
        Assert.False(new LicensingService().IsLicensed());
    }

    [Fact]
    public void An_altered_installed_licence_is_invalid_until_deactivated()
    {
        // The forged file is written straight into the installed location, which skips the check
        // that InstallLicence makes.
        LicenseManager.Refresh();
        Directory.CreateDirectory(Path.GetDirectoryName(InstalledLicence)!);
        File.WriteAllText(InstalledLicence, ForgedLicenceJson());

        Assert.False(new LicensingService().IsLicensed());
        Assert.Equal("Invalid licence", LicenseManager.LicenceStatus);

        // Removing the file brings the status back to the no-licence state that the first test
        // expects.
        LicenseManager.DeactivateLocal();

        Assert.False(File.Exists(InstalledLicence));
        Assert.Equal("No licence installed", LicenseManager.LicenceStatus);
    }
}
