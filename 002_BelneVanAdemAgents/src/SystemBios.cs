/*
 * Reads this machine's BIOS serial number once, at construction, by running DEMBios.exe from the
 * working directory or its parent and taking the first non-blank line of its standard output. If
 * the output has no such line, the serial number is read from the DEM configuration in the
 * LocalMachine registry instead. A failure to locate or run the tool, or any text on its standard
 * error, is logged and leaves SerialNumber empty.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.Configuration;

namespace BelneVan.Adem.Agents;

/// <summary>
/// Gets system bios information.
/// </summary>
public class SystemBios
{
    private readonly ILogger Logger;

    public SystemBios(ILogger logger)
    {
        Logger = logger;
        // The tool runs synchronously, so constructing an instance blocks until the external
        // process exits.
        SerialNumber = RunCommand();
    }

    public string SerialNumber { get; private set; }

    private string ParseCmdOutput(string output)
    {
        Logger.LogInformation("Attempting to parse output: {output}", output);

        // Newlines are deleted and carriage returns split lines, so "\r\nABC123 \r\n" yields the
        // single entry "ABC123".
        var lines = output
            .Replace("\n", "")
            .Split("\r")
            .Select(line => line.Trim())
            .Where(line => !string.IsNullOrEmpty(line));

        if (lines.Any())
        {
            return lines.First();
        }

        Logger.LogWarning("No relevant lines from the bios command were found. The updater will attempt to read the BIOS serial number from the registry.");
        using RegistryStore store = new(Microsoft.Win32.RegistryHive.LocalMachine);
        // This registry fallback is reached only when the tool printed nothing but whitespace.
        string result = store.DemConfig.BiosSerialNumber;
        if (string.IsNullOrEmpty(result))
        {
            Logger.LogWarning("Did not find a non-empty value for the BIOS serial number in the registry. Either the BIOS serial number is actually empty, or something is interfering with DEMBios.exe or the updater.");
        }
        return result;
    }

    private string GetDEMBiosLocation()
    {
        string exeName = "DEMBios.exe";
        // In the working directory
        if (File.Exists(exeName))
        {
            return exeName;
        }
        // One directory up
        string dependencyDir = Path.Combine(Directory.GetCurrentDirectory(), "..", exeName);
        if (File.Exists(dependencyDir))
        {
            return dependencyDir;
        }
        // Not Found
        throw new FileNotFoundException($"Could not find {exeName}.");
    }
    private string RunCommand()
    {
        try
        {
            var processStartInfo = new ProcessStartInfo(Path.GetFullPath(GetDEMBiosLocation()))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Directory.GetCurrentDirectory()
            };

            using var process = new Process();
            process.StartInfo = processStartInfo;
            process.Start();

            process.WaitForExit();

            var error = process.StandardError.ReadToEnd();
            // Any standard error text discards the standard output, even if a serial number was
            // printed.
            if (error != string.Empty)
            {
                Logger.LogError("DEMBios failed with output: {error}.", error);
                return string.Empty;
            }

            var output = process.StandardOutput.ReadToEnd();
            string result = ParseCmdOutput(output);
            Logger.LogInformation("This machine's BIOS serial number is {serialNumber}.", result);
            return result;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed extracting the bios -- the agent may not be able to function correctly.");
            return string.Empty;
        }
    }
}
