using System.Security.Cryptography;

namespace BelneVan.Adem.Agents.Updater;

/// <summary>
/// The <see cref="ChecksumSHA256Calculator"/> class provides a method to calculate the SHA256 checksum of a given file.
/// </summary>
public static class ChecksumSHA256Calculator
{
    internal static async Task<string> Calculate(Stream stream)
    {
        using var sha = SHA256.Create();
        var hashBytes = await sha.ComputeHashAsync(stream);
        return BitConverter.ToString(hashBytes).ToLowerInvariant().Replace("-", string.Empty);
    }

    public static async Task<string> CalculateFromContent(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        await using var contentFileStream = File.OpenRead(path);
        return await Calculate(contentFileStream);
    }
}
