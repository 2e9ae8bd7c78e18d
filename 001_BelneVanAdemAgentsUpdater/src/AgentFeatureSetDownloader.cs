/*
 * Fetches or removes the self-service feature cab that goes with an agent install, depending on
 * whether the target feature set needs the UI. Prepare acts only when the UI is required. It
 * downloads the versioned cab with curl from the MSI's location into the download path, then
 * renames it to the unversioned Self_Service name. Cleanup acts only when the UI is not required,
 * deleting the unversioned file and any versioned leftovers. A failed or cancelled download runs
 * the same deletion before the error propagates.
 */
using Microsoft.Extensions.Logging;
using static BelneVan.Adem.Agents.Core.FileDownloader;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BelneVan.Adem.Agents.Updater;

internal static class AgentFeatureSetDownloader
{
    /// <summary>
    /// Does nothing when the target feature set does not require the UI, so no cab is fetched for
    /// such installs.
    /// </summary>
    public static async Task Prepare(ILogger logger, ExecutionEnvironment env, Uri msiUri, InstallationDetails targetInstallation, CancellationToken stoppingToken)
    {
        if (targetInstallation.FeatureSet.UIRequired)
        {
            await PrepareForUIRequired(logger, env, msiUri, targetInstallation.Version, stoppingToken);
        }
    }

    /// <summary>
    /// Counterpart of Prepare: files are removed only when the UI is not required. After a
    /// UI-required install, the Self_Service file is left in place.
    /// </summary>
    public static async Task Cleanup(ILogger logger, ExecutionEnvironment env, Uri msiUri, InstallationDetails targetInstallation, CancellationToken stoppingToken)
    {
        if (!targetInstallation.FeatureSet.UIRequired)
        {
            DeleteSelfServiceFiles(logger, env);
        }
    }

    private static async Task PrepareForUIRequired(ILogger logger, ExecutionEnvironment env, Uri msiUri, Version targetVersion, CancellationToken stoppingToken)
    {
        var parentDir = env.UpdaterConfig.DownloadPath;

        try
        {
            //
            // Download feature .cab file first to ensure Self_Service cob file
            // gets installed before adem-agent.msi is installed.
            //
            var autonomousDemCabFile = ToCABFilename(targetVersion);
            var outputPath = Path.Combine(parentDir, autonomousDemCabFile);

            // Removing a stale copy first means a leftover from an earlier run is never mistaken
            // for a fresh download.
            if (File.Exists(outputPath))
            {
                logger.LogInformation("Deleting old feature cab file at '{featurePath}'.", outputPath);
                File.Delete(outputPath);
            }

            var curlPath = Path.Join(env.BinDirectory, "curl.exe");
            // The relative cab name resolves against msiUri and replaces its last path segment, so
            // the cab is fetched from the same directory as the MSI.
            var uri = new Uri(msiUri, autonomousDemCabFile);
            logger.LogInformation("Downloading versioned feature cab file '{featurePath}' from '{uri}' now.", outputPath, uri);

            await Curl.Download(logger, uri.AbsoluteUri, outputPath, curlPath, BelneVan.Dem.Protobuf.AgentLogEventType.FDDownloadError, env.UpdaterConfig.InstallerDownloadTimeout, stoppingToken);

            logger.LogInformation("Successfully downloaded feature cab file to '{featurePath}'.", outputPath);

            //
            // For backward compatibility we must also place this cab file
            // under the DEMInstallFilesLocation/Self_Service.
            //
            var downloadedCabPath = Path.Join(parentDir, "Self_Service");
            // The rename overwrites any existing Self_Service file. The versioned file no longer
            // exists after this step.
            File.Move(outputPath, downloadedCabPath, true);

            logger.LogInformation("Successfully copied over downloaded cab file to '{cabPath}'.", downloadedCabPath);
        }
        catch (TaskCanceledException)
        {
            // Cancellation is rethrown unchanged so callers still see a TaskCanceledException.
            // Only other errors get wrapped.
            DeleteSelfServiceFiles(logger, env);
            throw;
        }
        catch (Exception ex)
        {
            DeleteSelfServiceFiles(logger, env);
            throw new Exception($"Failed to prepare self-service feature related file in {parentDir}.", ex);
        }
    }

    private static void DeleteSelfServiceFiles(ILogger logger, ExecutionEnvironment env)
    {
        DeleteFiles(logger, env.UpdaterConfig.DownloadPath
            //
            // Delete unversioned file for the backward compatibility.
            //
            , "Self_Service"

            //
            // Delete versioned file a crash may leave behind.
            //
            , "GlobalProtect_Autonomous_DEM_Self_Service*"
        );
    }

    private static void DeleteFiles(ILogger logger, string path, params string[] names)
    {
        // Each name is a wildcard pattern searched only in the top directory. A file that cannot
        // be deleted is logged and skipped, so the remaining files are still tried.
        foreach (var f in names.SelectMany(pattern => Directory.EnumerateFiles(path, pattern)))
        {
            try
            {
                File.Delete(f);
                logger.LogInformation("Temporary file '{file}' is deleted.", f);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to delete temporary file '{file}' - ignored.", f);
            }
        }
    }

    internal static string ToCABFilename(Version version) => $"GlobalProtect_Autonomous_DEM_Self_Service_x64_v{version.Major}.{version.Minor}.{version.Build}.cab";
}
