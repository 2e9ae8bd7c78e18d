/*
 * Makes room for a fresh log file by moving numbered files of the form prefix.N.log up by one
 * index and deleting those that would pass the file limit. Roll lists the matching files, turns
 * each path into an Entry with ToEntry and sorts them by index. It then renames from the highest
 * index down and passes any failure for a single file to the caller's handler. It returns the path
 * of the unnumbered file, which is free afterwards when rolling succeeded.
 */
namespace BelneVan.Adem.Agents.Core;


/// <summary>
/// This is inspired by the log file rolling implemented by Serilog.FileLogger.RollingFileSink
/// </summary>
/// <seealso href="https://github.com/serilog/serilog-sinks-file/blob/dev/src/Serilog.Sinks.File/RollingFileSink.cs"/>
public static class LogFilenameRoller
{
    /// <summary>
    /// FileNameNoExt is the name without index or extension: agent.2.log gives agent and 2, and
    /// agent.log gives agent and 0.
    /// </summary>
    private sealed record Entry(
        string Directory,
        string FullName,
        string FileNameNoExt,
        int FileIndex)
    {
        /// <summary>
        /// Targets the same directory and name one index higher, so agent.log rolls to agent.1.log
        /// and agent.2.log to agent.3.log.
        /// </summary>
        public string RolledFileName => Path.Join(
            Directory,
            $"{FileNameNoExt}.{FileIndex + 1}{LogFileExtension}"
        );
    }

    private const string LogFileExtension = ".log";

    /// <summary>
    /// Rolls all existing log files at this prefix to the next index, deleting any that would exceed the file count.
    /// </summary>
    /// <param name="directory">The directory of the log files to roll.</param>
    /// <param name="commonPrefix">The common prefix of the log files</param>
    /// <param name="fileCount">The maximum number of files after rolling (including the file indexed at zero) </param>
    /// <returns> path to living version of the filename </returns>
    public static string Roll(
        string directory,
        string commonPrefix,
        int fileCount,
        Action<Exception> errorHandler)
    {
        // Pattern: (prefix).(index).log
        var logFiles = Directory
            .EnumerateFiles(directory, $"{commonPrefix}*{LogFileExtension}", SearchOption.TopDirectoryOnly)
            .Select(f => ToEntry(f))
            .NotNull()
            .Where(entry => entry.FileNameNoExt == commonPrefix)
            .DistinctBy(entry => (entry.FileNameNoExt, entry.FileIndex))
            .OrderBy(entry => entry.FileIndex);

        // Only the first group is rolled, and only when it begins at index 0; without an
        // unnumbered file nothing is renamed or deleted.
        var logFileGroups = logFiles
            .BufferInLongestConsecutiveSequence(entry => entry.FileIndex)
            .ToArray();

        if (logFileGroups.Length > 0)
        {
            var mostRecentFiles = logFileGroups[0];
            if (mostRecentFiles.Length > 0 && mostRecentFiles[0].FileIndex == 0)
            {
                // Works from the highest index down so every rename targets a name already
                // vacated; File.Move throws if the target exists. With indexes 0, 1 and 2 and
                // fileCount 3, file 2 is deleted, 1 becomes 2 and 0 becomes 1.
                foreach (var entry in mostRecentFiles.Reverse())
                {
                    var nextIndex = entry.FileIndex + 1;
                    try
                    {
                        // A fileCount of 1 or less deletes even the unnumbered file.
                        if (nextIndex < fileCount)
                        {
                            try
                            {
                                File.Move(entry.FullName, entry.RolledFileName);
                            }
                            catch (Exception error)
                            {
                                throw new Exception($"Failed to rename file from \"{entry.FullName}\" to \"{entry.RolledFileName}\".", error);
                            }
                        }
                        else
                        {
                            try
                            {
                                File.Delete(entry.FullName);
                            }
                            catch (Exception error)
                            {
                                throw new Exception($"Failed to delete \"{entry.FullName}\" while rolling log files.", error);
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        // Each file's failure goes to errorHandler and the loop carries on, so one
                        // file that cannot be moved does not stop the rest.
                        errorHandler(error);
                    }
                }
            }
        }

        return Path.Join(directory, $"{commonPrefix}{LogFileExtension}");
    }

    static Entry? ToEntry(string pathName)
    {
        var directory = Path.GetDirectoryName(pathName);
        if (directory is null)
        {
            return null;
        }
        var noExt = Path.GetFileNameWithoutExtension(pathName);
        if (noExt is null)
        {
            return null;
        }
        // No dot means an unnumbered file at index 0. Otherwise the text after the last dot must
        // be an integer, so agent.old.log is skipped.
        var indexSeparatorAt = noExt.LastIndexOf('.');
        if (indexSeparatorAt is -1)
        {
            return new Entry(directory, pathName, noExt, 0);
        }

        var indexString = noExt[(indexSeparatorAt + 1)..];
        if (!int.TryParse(indexString, out var index))
        {
            // not a valid log file
            return null;
        }

        // Strips the dot and the index, turning agent.3 into agent.
        noExt = noExt[..^(indexString.Length + 1)];

        return new Entry(
            directory,
            pathName,
            noExt,
            index)
        ;
    }
}
