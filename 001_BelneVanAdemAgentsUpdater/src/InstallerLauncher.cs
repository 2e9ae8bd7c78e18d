/*
 * Decides whether an agent update must run and, if so, runs Windows Installer silently on the
 * given package and turns its exit code into a result or an exception. Install first refuses equal
 * versions, then reads a registry flag left by an earlier reboot-required result, then builds the
 * msiexec arguments with a verbose log, launches the process and checks the code. Exit code 3010
 * writes the flag with a UTC timestamp, exit code 0 clears it, and the flag check clears it itself
 * once the boot time is later than the timestamp. Registry errors in these helpers are logged and
 * swallowed, so they do not end the install flow.
 */
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.Configuration;
using BelneVan.Adem.Agents.Core;
using Microsoft.Win32;

namespace BelneVan.Adem.Agents.Updater;

/// <summary>
/// Contract for moving an installation from one state to another by running an installer, reporting
/// whether the install counts as done.
/// </summary>
public interface IInstallerLauncher
{
    public Task<bool> Install(InstallationDetails installed, InstallationDetails target,
        string installerPath, CancellationToken cancellationToken);
}

// NOTE: MSI approach!
public sealed partial class InstallerLauncher : IInstallerLauncher
{
    private ILogger Logger { get; }
    private ExecutionEnvironment Env { get; }

    public InstallerLauncher(ILogger<InstallerLauncher> logger, ExecutionEnvironment environment)
    {
        Logger = logger;
        Env = environment;
    }

    /// <summary>
    /// Only the Version of the two details decides; any other content of InstallationDetails is
    /// ignored here.
    /// </summary>
    public bool IsInstallationRequired(InstallationDetails current, InstallationDetails target)
    {
        return VersionChanged(current, target);
    }

    public bool VersionChanged(InstallationDetails current, InstallationDetails target)
    {
        var installedVersion = current.Version;
        var targetVersion = target.Version;

        return CompareVersions(installedVersion, targetVersion) != 0;
    }

    /// <summary>
    /// Returns true after exit code 0 or 3010, returns false only when a pending reboot blocks the
    /// attempt, and throws for everything else.
    /// </summary>
    public async Task<bool> Install(InstallationDetails current, InstallationDetails target, 
        string installerPath, CancellationToken cancellationToken)
    {
        try
        {
            // technical safety check (theoretically, should not be reached as the checks are done before)
            if (!IsInstallationRequired(current, target)) {
                throw new Exception($"No installation is required for [{current}->{target}].");
            }

            // Check whether a previous attempt still waits for a system reboot before launching the installation
            if (this.IsPendingRebootForInstall()) {
                // Returning here, before the log roll and the launch, means a blocked attempt
                // starts no process.
                this.Logger.LogWarning("Installation is pending system reboot (exit code 3010 from previous attempt). " +
                    "Skipping installation attempt. System must be rebooted before further updates can proceed.");
                return false;  // Return false (installation not completed) but acknowledge the pending reboot condition
            }

            // roll the logs...
            var logPath = LogFilenameRoller.Roll(Env.DemDirectory,
                "belnevan_dem_update_service-msiexec", 4, ReportError);

            var arguments = BuildArguments(current, target, installerPath);
            this.Logger.LogInformation(
                "Launching installer at '{installerPathName}' with args[{arguments}] to move from current[{current}]->target[{target}]" +
                " with log at '{logPath}'...",
                installerPath, string.Join(",", arguments), current, target, logPath
            );

            const string msiExecCommand = "msiexec";
            // The result's ReturnCode, Output and ErrorOutput drive everything below; the codes
            // are checked in a fixed order and any code without its own branch falls through to
            // the generic failure at the end.
            var launchResult = await ShellExecutor.Execute(
                msiExecCommand, cancellationToken, killIfCanceled: false, ReportError, arguments);
            
            // MSI Exit Code Interpretation:
            // * 0 = Success
            // * 1641 = Reboot initiated by msiexec (typically when AutoReboot="1")
            // * 3010 = Reboot suppressed - installation succeeded but machine needs reboot (AutoReboot="0")
            // * 1602 = Installation cancelled / blocked (typically AV/EDR blocking VCRT)
            // * 1603 = Fatal error during installation
            // * Other codes = Installation failed
            
            if (launchResult.ReturnCode == 0)
            {
                // success! installation completed and no reboot needed
                this.Logger.LogInformation("MSI installer completed successfully.");
                // After a clean run, any flag from an earlier 3010 no longer pauses later updates;
                // a failed clear is only logged and does not change the true result.
                this.ClearPendingRebootForInstall(); // clear any stale reboot flag
                return true;
            }
            
            // 3010 counts as success for the return value, but the flag written below makes later
            // calls return false from the pending-reboot check until a boot newer than its
            // timestamp is seen.
            if (launchResult.ReturnCode == 3010)
            {
                // success but requires system reboot (AutoReboot="0" suppressed the automatic reboot)
                this.Logger.LogWarning(
                    "MSI installer requires system reboot (exit code 3010). " +
                    "VCRT or system files are locked by running processes: " +
                    "This typically occurs when Visual C++ Runtime DLLs are in use by system services " +
                    "(WMI Provider Host, SCCM Client, antivirus software, etc.). " +
                    "Setting flag to prevent further installation attempts until system is rebooted.");
                
                // Set flag to pause further installation attempts - client must reboot to proceed
                this.SetPendingRebootForInstall(); // mark that reboot is needed before proceeding with further updates
                return true; // return true so caller acknowledges installation is in progress (pending reboot)
            }
            
            if (launchResult.ReturnCode == 1602)
            {
                // The captured standard output and error are logged before throwing, because the
                // exception message carries neither.
                this.Logger.LogError(
                    "MSI installer was cancelled (exit code 1602). " +
                    "This typically indicates the installation was blocked by antivirus/EDR software " +
                    "(e.g., CrowdStrike Falcon, Trellix, Windows Defender). " +
                    "Check antivirus logs for blocked processes. " +
                    "Output: {output}, Error: {error}",
                    launchResult.Output,
                    launchResult.ErrorOutput);
                
                throw new Exception("Installation blocked by external process (exit code 1602). " +
                                    "Check antivirus/EDR logs.");
            }
            
            if (launchResult.ReturnCode == 1603)
            {
                // Unlike the 1602 branch, the log path appears in both the message and the
                // exception, pointing to the installer's verbose log for the cause.
                this.Logger.LogError(
                    "MSI installer failed with fatal error (exit code 1603). " +
                    "This indicates a general installation failure. " +
                    "Check the MSI log for details. " +
                    "Log: {logPath}, Output: {output}, Error: {error}",
                    logPath,
                    launchResult.Output,
                    launchResult.ErrorOutput);
                
                throw new Exception("MSI installation failed with fatal error (exit code 1603). " +
                                    $"Check log: {logPath}");
            }
            
            // Every other nonzero code ends here, 1641 included, because no branch above handles
            // it; it is logged and thrown as a failure.
            this.Logger.LogError(
                "MSI installer failed with exit code {exitCode}. " +
                "Log: {logPath}, Output: {output}, Error: {error}",
                launchResult.ReturnCode,
                logPath,
                launchResult.Output,
                launchResult.ErrorOutput);

            throw new Exception($"MSI installation failed with exit code {launchResult.ReturnCode}. Check log: {logPath}");
        }
        catch (Exception e)
        {
            // Wraps every exception from the try block, the deliberate ones above included, so
            // callers always get this message with the specific cause as InnerException.
            throw new Exception($"Failed to launch installer at '{installerPath}'.", e); 
        }
    }

    // Method used as Action<Exception> in execution-related calls for error reporting without failing...
    private void ReportError(Exception error) {
        // Passed as the error callback to log rolling and process execution; it only logs, so
        // errors reported through it do not abort the install.
        this.Logger.LogError(error, "Error caught from preparing log file before launching the install - ignored.");
    }

    // NOTE: internal just for testing purposes...
    internal static int CompareVersions(Version a, Version b) =>
        a.Major < b.Major ? -1 :
            a.Major > b.Major ? 1 :
            a.Minor < b.Minor ? -1 :
            a.Minor > b.Minor ? 1 :
            a.Build < b.Build ? -1 :
            a.Build > b.Build ? 1 : 
                0;

    // NOTE: internal just for testing purposes...
    internal string[] BuildArguments(InstallationDetails current, InstallationDetails target, string installerPath) {
        // roll the logs...
        var logPath = LogFilenameRoller.Roll(Env.DemDirectory,
            "belnevan_dem_update_service-msiexec", 4, ReportError);
        
        // The list holds switches and their values in msiexec order: /i with the package path, two
        // no-UI switches, then /L*v with the log file, where * logs all message kinds and v adds
        // verbose output.
        var argsList = new List<string>();

        // Required Arguments
        argsList.Add("/i");
        argsList.Add(installerPath);
        
        // slient installation 
        argsList.Add("/quiet");
        argsList.Add("/qn");

        // MSI logging - Log to the DemDirectory
        argsList.Add("/L*v");
        argsList.Add(logPath);

        // and return our optimized args...
        return argsList.ToArray();
    }

    /// <summary>
    /// Checks whether the PendingRebootForInstall flag is set in the registry.
    /// This flag is set when a previous installation attempt failed with exit code 3010 (reboot required).
    /// The flag prevents repeated installation attempts until the machine is rebooted.
    /// </summary>
    private bool IsPendingRebootForInstall() {
        // An exception from the registry read or the boot time lookup lands in the catch below,
        // which allows the install.
        try {
            // The store is opened on HKEY_LOCAL_MACHINE and disposed when the block ends, early
            // returns included.
            using (var reg = new RegistryStore(RegistryHive.LocalMachine)) {
                // A cleared flag ends the check at once, without reading the timestamp or the boot
                // time.
                if (!reg.DemConfig.PendingRebootForInstall)
                    return false;
                
                // Check if a reboot has occurred since flag was set by comparing timestamps
                var flagTimestamp = reg.DemConfig.RebootRequiredSince;
                if (string.IsNullOrEmpty(flagTimestamp)) {
                    // If no timestamp recorded, conservatively block installation
                    this.Logger.LogWarning(
                        "PendingRebootForInstall flag is set but no timestamp found. " +
                        "Flag will remain until manually cleared or successful install.");
                    // Without a timestamp no boot comparison is possible, so the pause stays in
                    // force on every call.
                    return true;
                }
                
                // Parse the recorded timestamp
                if (!DateTime.TryParse(flagTimestamp, out var flagSetTime)) {
                    this.Logger.LogWarning(
                        "Failed to parse RebootRequiredSince '{timestamp}'. " +
                        "Flag will remain until manually cleared or successful install.",
                        flagTimestamp);
                    // An unreadable timestamp is handled like a missing one and keeps installs
                    // blocked.
                    return true;
                }
                
                // Get current system boot time
                var systemBootTime = this.GetSystemBootTime();
                
                // Check if a reboot has occurred since the flag was set
                if (systemBootTime > flagSetTime) {
                    // Example: flag written at 09:00 and machine booted at 10:00, so boot time is
                    // later, the flag is cleared and this attempt proceeds; a boot at 08:00 keeps
                    // it blocked.
                    this.Logger.LogInformation(
                        "System reboot detected (boot time {bootTime} > flag set time {flagTime}). " +
                        "Clearing PendingRebootForInstall flag. Installation will be retried.",
                        systemBootTime, flagSetTime);
                    // The clear happens inside the check, so the same call returns false and
                    // Install continues in this attempt.
                    this.ClearPendingRebootForInstall();
                    return false;
                }
                
                // No reboot has occurred yet since flag was set, block installation
                this.Logger.LogWarning(
                    "PendingRebootForInstall flag is set (since {flagTime}). " +
                    "System boot time is {bootTime}. No reboot detected. " +
                    "Skipping installation attempt until system is rebooted.",
                    flagSetTime, systemBootTime);
                
                return true;
            }
        } catch (Exception ex) {
            this.Logger.LogError(ex, "Failed to check PendingRebootForInstall registry flag.");
            // Failing open here means a broken registry or boot time lookup does not stop updates.
            return false; // conservatively allow installation attempt if flag check fails
        }
    }
    
    /// <summary>
    /// Sets the PendingRebootForInstall flag in the registry to prevent repeated installation attempts
    /// until the machine is rebooted. Called when MSI returns exit code 3010.
    /// </summary>
    private void SetPendingRebootForInstall() {
        try {
            // The round-trip "O" format on a UTC time ends with a Z marker, a form that
            // DateTime.TryParse in the check reads back.
            var currentTimestamp = DateTime.UtcNow.ToString("O");
            using (var reg = new RegistryStore(RegistryHive.LocalMachine)) {
                // Flag and timestamp are written together, the pair the check expects; if this
                // fails it is only logged, and Install still returns true for 3010 without any
                // pause.
                reg.DemConfig.PendingRebootForInstall = true;
                reg.DemConfig.RebootRequiredSince = currentTimestamp;
            }
            this.Logger.LogInformation("Set PendingRebootForInstall flag in registry with timestamp {timestamp}. " +
                "Further installation attempts will be blocked until system reboot is detected.", currentTimestamp);
        } catch (Exception ex) {
            this.Logger.LogError(ex, "Failed to set PendingRebootForInstall registry flag.");
        }
    }
    
    /// <summary>
    /// Clears the PendingRebootForInstall flag and reboot timestamp from the registry after successful installation or reboot.
    /// </summary>
    private void ClearPendingRebootForInstall() {
        // Called after exit code 0 and from the reboot check; a failure is only logged, so a flag
        // left set is checked against the boot time again on the next call.
        try {
            using (var reg = new RegistryStore(RegistryHive.LocalMachine)) {
                reg.DemConfig.PendingRebootForInstall = false;
                reg.DemConfig.RebootRequiredSince = null;
            }
            this.Logger.LogInformation("Cleared PendingRebootForInstall flag and timestamp in registry.");
        } catch (Exception ex) {
            this.Logger.LogError(ex, "Failed to clear PendingRebootForInstall registry flag.");
        }
    }
}
