/*
 * Calls AgentUpdater.Update once per test on a Stage portal and checks its result, the portal
 * requests, the download folder, the msiexec log and the application log. Tests that must get past
 * the signer check pass a verifier that accepts. Tests that leave the verifier out expect the
 * built-in check to refuse Stage.Msi. Whether the msiexec log exists is how the tests tell that a
 * launch happened. One test instead runs two SHA-256 checksum calculations at once.
 */
using System.Security.Cryptography;

namespace BelneVan.Adem.Agents.Updater.Tests;

/// <summary>
/// AgentUpdater.Update: the appcast, the installer download and its checks, and the launch behind the signer check.
/// </summary>
[Collection("Registry")]
public sealed class UpdateTests
{
    /// <summary>
    /// The file name Publish gives version 6.4.0.
    /// </summary>
    private const string Installer = "GlobalProtect_Autonomous_DEM_x64_v6.4.0.msi";

    [Theory]
    [InlineData("6.3.0", true)]
    [InlineData("6.4.0", false)]
    public async Task UpdateCheck_TakesTheNewestItem_AndDownloadsOnlyANewerOne_WhichTheSignerCheckRefuses(string current, bool newer)
    {
        await using var stage = await Stage.Create();
        // Published out of order, so downloading 6.4.0 shows that the newest version is chosen
        // rather than the first or the last item.
        stage.Publish(("6.3.5", Stage.Msi), ("6.4.0", Stage.Msi), ("6.2.0", Stage.Msi));

        // False either way: with 6.3.0 installed the signer check refuses the download, and with
        // 6.4.0 installed nothing is newer.
        Assert.False(await stage.Update(current));

        // The appcast query carries the subtenant, the host id and the installed version.
        Assert.Contains($"HTTP GET /appcast.xml?subtenant-id={Stage.Subtenant}&host-id={Stage.HostId}&version={current}", stage.Portal.Requests);
        Assert.Equal(newer ? [$"HTTP GET /{Installer}"] : [], stage.Portal.Requests.Where(r => r.EndsWith(".msi")));
        Assert.Equal(newer, File.Exists(Path.Join(stage.DownloadPath, Installer)));
        Assert.Equal(newer, stage.Log.Text.Contains("at BelneVan.Adem.Agents.Updater.AuthenticodeVerifier.Verify"));
        Assert.False(File.Exists(stage.MsiLog));
    }

    [Fact]
    public async Task UpdateCheck_DeletesAnInstallerWhoseChecksumDiffers_AndVerifiesAndLaunchesNothing()
    {
        await using var stage = await Stage.Create();
        stage.Publish(("6.4.0", Stage.Msi));
        // The served installer gets one extra byte, so its checksum no longer matches the one
        // Publish put in the appcast.
        File.WriteAllBytes(Path.Join(stage.PortalFolder, Installer), [.. Stage.Msi, 0]);
        var verified = false;

        Assert.False(await stage.Update(verifier: (_, _) => verified = true));

        Assert.Contains("does not match the checksum from the appcast item", stage.Log.Text);
        Assert.False(File.Exists(Path.Join(stage.DownloadPath, Installer)));
        Assert.False(verified);
        Assert.False(File.Exists(stage.MsiLog));
    }

    [Fact]
    public async Task Checksums_CalculatedAtOnce_EachMatchTheirContent()
    {
        // The byte cast wraps, so the first content repeats 0 to 255 over 10,000 bytes, far longer
        // than the second.
        byte[] first = [.. Enumerable.Range(0, 10_000).Select(i => (byte)i)], second = [.. Stage.Msi];
        var hold = new TaskCompletionSource();

        // Not awaited yet: the second calculation runs and finishes while this one is paused
        // partway, and each result must still match its own content.
        var firstChecksum = ChecksumSHA256Calculator.Calculate(new HeldStream(first, hold.Task)); // held after its first block
        var secondChecksum = await ChecksumSHA256Calculator.Calculate(new MemoryStream(second));
        hold.SetResult();

        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(second)), secondChecksum);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(first)), await firstChecksum);
    }

    /// <summary>
    /// Reads its first block at once and the rest only once the hold is released.
    /// </summary>
    private sealed class HeldStream(byte[] content, Task hold) : MemoryStream(content)
    {
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // Position is still 0 on the first call, so that read goes through at once, and every
            // later read waits for the hold task. Only this overload is held; other read methods
            // pass straight through.
            if (Position > 0)
                await hold;
            return await base.ReadAsync(buffer, cancellationToken);
        }
    }

    [Theory]
    [InlineData(false, Stage.Subtenant)]
    [InlineData(true, "")]
    public async Task UpdateCheck_StopsBeforeTheAppcast_WhenTheUpdaterIsDisabledOrNoSubtenantIsFound(bool updaterEnabled, string subtenantId)
    {
        await using var stage = await Stage.Create();
        stage.Publish(("6.4.0", Stage.Msi));

        Assert.False(await stage.Update(subtenantId: subtenantId, updaterEnabled: updaterEnabled));

        // Both cases stop before any request reaches the portal, including the appcast.
        Assert.Empty(stage.Portal.Requests);
    }

    [Theory]
    [InlineData(true, true, "MSI installer completed successfully.")]
    [InlineData(false, false, "MSI installation failed with exit code 84.")] // msiexec's 1620, not a package, in Unix's 8 bits
    public async Task Launch_RunsMsiexecOnTheVerifiedInstaller_AndFollowsItsExitCode(bool package, bool expected, string message)
    {
        await using var stage = await Stage.Create();
        // With package false, the served bytes are plain text instead of the header Stage.Msi
        // starts with.
        stage.Publish(("6.4.0", package ? Stage.Msi : "not a package"u8.ToArray()));
        var verified = new List<string>();

        Assert.Equal(expected, await stage.Update(verifier: (_, path) => verified.Add(path)));

        var installer = Path.Join(stage.DownloadPath, Installer);
        // The verifier runs exactly once, on the downloaded file.
        Assert.Equal([installer], verified);
        // The command line shows a quiet install of the downloaded file, with verbose logging to
        // MsiLog.
        Assert.Contains($"Command line: msiexec /i {installer} /quiet /qn /L*v {stage.MsiLog}", File.ReadAllText(stage.MsiLog));
        Assert.Contains(message, stage.Log.Text);
    }

    [Theory]
    [InlineData("2000-01-01T00:00:00.0000000Z", true)]
    [InlineData(null, false)]
    public async Task PendingReboot_HoldsTheLaunchUntilTheSystemHasBootedSinceTheFlagWasSet(string? since, bool launched)
    {
        await using var stage = await Stage.Create();
        stage.Set(Stage.ConfigArea, "PendingRebootForInstall", 1);
        // A fixed old timestamp is earlier than the last boot, so the launch goes ahead and the
        // flag is cleared. The current time is later than the last boot, so the launch waits, the
        // flag stays set and the wait is logged.
        stage.Set(Stage.ConfigArea, "RebootRequiredSince", since ?? DateTime.UtcNow.ToString("O"));
        stage.Publish(("6.4.0", Stage.Msi));

        // The verifier accepts, so only the reboot flag decides whether the launch happens.
        Assert.Equal(launched, await stage.Update(verifier: (_, _) => { }));
        Assert.Equal(launched, File.Exists(stage.MsiLog));
        Assert.Equal(!launched, stage.Config.PendingRebootForInstall);
        Assert.Equal(!launched, stage.Log.Text.Contains("Installation is pending system reboot"));
    }

    [Theory]
    [InlineData("2002:jdoe@example.com", "2002")]
    [InlineData("jdoe@example.com", Stage.Subtenant)]
    public async Task SubtenantId_ComesFromTheUserId_OrElseFromTheClientCertificate(string userId, string expected)
    {
        await using var stage = await Stage.Create();
        // A user id with a colon yields the part before the colon. Without a colon the subtenant
        // comes from the client certificate that Stage.Create registered for Subtenant.
        stage.Set(Stage.AgentArea, "user-id", userId);

        Assert.Equal(expected, stage.SubtenantIdProvider(out _, out _).GetSubtenantId());
    }
}
